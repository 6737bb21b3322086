/*
 * Checks, part by part, the inputs each setup step refuses and the message it gives; most tests
 * are theories in which each row pairs an input with a fragment of the expected message. Several
 * also check that a refused run leaves the files on disk as they were.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Xunit;

namespace BradeNia.AgentSetup.Tests;

/// <summary>
/// The rules and error paths the jobs rest on, grouped by part.
/// </summary>
public sealed class RuleTests : HomeTest
{
    private static readonly string Tail = new('x', 32);

    [Theory]
    [InlineData("https://api.bradenia.com", "ek-bradenia-", 43, null)]
    [InlineData("https://api.bradenia.com/", "sk-bradenia-", 32, null)]
    [InlineData("https://api.globex.bradenia.com/v1", "sk-globex-", 32, null)]
    [InlineData("https://api.acme.bradenia.com", "ek-bradenia-", 43, "不匹配")]
    [InlineData("https://api.console.bradenia.com", "sk-console-", 32, "请填写控制台显示的 API 地址")]
    [InlineData("http://api.bradenia.com", "sk-bradenia-", 32, "官方地址")]
    [InlineData("https://api.bradenia.com.evil.com", "sk-bradenia-", 32, "官方地址")]
    [InlineData("https://api.bradenia.com/v2", "sk-bradenia-", 32, "官方地址")]
    [InlineData("https://api.bradenia.com", "sk-bradenia-", 31, "完整")]
    [InlineData("https://api.bradenia.com", "sk-bradenia-****", 28, "完整")]
    public void AccessAdmitsOnlyItsOwnSitesAndWholeKeys(string address, string prefix, int length, string? error)
    {
        // Each key is the prefix plus length copies of x. A null error means the key must be
        // accepted unchanged. Legacy ek-bradenia- keys take a 43-character tail here and sk- keys
        // 32, so 31 characters and a tail containing **** are refused as incomplete.
        var key = prefix + new string('x', length);
        if (error is null) Assert.Equal(key, Access.From(address, key).Key);
        else Assert.Contains(error, Assert.Throws<SetupException>(() => Access.From(address, key)).Message);
    }

    [Fact]
    public void CcAliasesFillSonnetOpusHaikuInOrder()
    {
        // The triple is (sonnet, opus, haiku). Single("a") fills all three with a. ["b","a"] with
        // default a gives Ids a, b, so (a, b, a). ["a","b","c","a"] with default c gives Ids
        // starting c, a, b, so (c, a, b).
        Assert.Equal(("a", "a", "a"), ModelSelection.Single("a").CcAliases());
        Assert.Equal(("a", "b", "a"), new ModelSelection(["b", "a"], "a").CcAliases());
        Assert.Equal(("c", "a", "b"), new ModelSelection(["a", "b", "c", "a"], "c").CcAliases());
        // The import-link target takes at most three models, so even its preview refuses four.
        Assert.Contains("CC Switch", Assert.Throws<SetupException>(() => Setup.Preview(Target.CcSwitch, Acme, new ModelSelection(["a", "b", "c", "d"], "a"))).Message);
    }

    [Theory]
    [InlineData(401, "鉴权失败（401）")]
    [InlineData(403, "访问被拒绝（403）")]
    [InlineData(402, "（402）")]
    [InlineData(429, "（429）")]
    [InlineData(302, "重定向")]
    [InlineData(500, "HTTP 500")]
    public async Task CatalogStatusMessages(int status, string message)
    {
        // Every listed status throws, even though the body is a valid empty list.
        var http = new HttpClient(new Reply((HttpStatusCode)status, """{"data":[]}"""));
        var error = await Assert.ThrowsAsync<SetupException>(() => Catalog.LoadAsync(http, Acme, CancellationToken.None));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("""{"data":{}}""")]
    [InlineData("[]")]
    public async Task CatalogRefusesWhatIsNotAModelList(string body)
    {
        // Bodies that are not JSON, have data as an object, or are a top-level array are all
        // refused.
        var http = new HttpClient(new Reply(HttpStatusCode.OK, body));
        var error = await Assert.ThrowsAsync<SetupException>(() => Catalog.LoadAsync(http, Acme, CancellationToken.None));
        Assert.Contains("有效的模型列表", error.Message);
    }

    [Theory]
    [InlineData("""{"env":{},"env":{}}""", "重复字段")]
    [InlineData("null", "JSON null")]
    [InlineData("{", "有效的 UTF-8 JSON")]
    [InlineData("""{"env":[]}""", "env 不是 JSON 对象")]
    public void ConfigPlanRefusesExistingFilesItCannotMergeSafely(string content, string message)
    {
        var path = Write(PathOf("settings.json"), content);
        // Duplicate keys, a null root, broken JSON and an env that is not an object are refused
        // rather than overwritten.
        Assert.Contains(message, Assert.Throws<SetupException>(() => ConfigPlan.Create(path, Target.Claude, Acme, Two)).Message);
    }

    [Fact]
    public void ConfigPlanRefusesAFileChangedAfterPreview()
    {
        var path = PathOf("settings.json");
        // A plan made while the file is missing refuses to apply once the file appears.
        var missing = ConfigPlan.Create(path, Target.Claude, Acme, Two);
        Write(path, "{}");
        Assert.Contains("预览后配置文件发生变化", Assert.Throws<SetupException>(() => missing.Apply()).Message);

        var plan = ConfigPlan.Create(path, Target.Claude, Acme, Two);
        File.WriteAllText(path, """{"changed":true}""");
        // After a refused Apply the changed content stays, and no .tmp file is left in the home
        // folder.
        Assert.Throws<SetupException>(() => plan.Apply());
        Assert.Equal("""{"changed":true}""", File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(Home, "*.tmp"));
    }

    [Fact]
    public void UnchangedPlanStillChecksTheFile()
    {
        var path = PathOf("models.json");
        ConfigPlan.Create(path, Target.CodeBuddy, Acme, Two).Apply();
        var unchanged = ConfigPlan.Create(path, Target.CodeBuddy, Acme, Two);
        // Even a plan with nothing to write compares the file on Apply, so one appended space
        // makes it refuse.
        File.AppendAllText(path, " ");
        Assert.Contains("读取后发生变化", Assert.Throws<SetupException>(() => unchanged.Apply()).Message);
    }

    [Theory]
    [InlineData(Target.WorkBuddy, """[{"id":"glm-4.6","vendor":"Other"}]""", "非 BradeNia")]
    [InlineData(Target.WorkBuddy, """[{"name":"no id"}]""", "无效条目")]
    [InlineData(Target.WorkBuddy, """{"models":[],"availableModels":[1]}""", "availableModels")]
    [InlineData(Target.CodeBuddy, """{"models":[{"id":"glm-4.6","vendor":"BradeNia"},{"id":"glm-4.6","vendor":"BradeNia"}]}""", "重复模型")]
    [InlineData(Target.CodeBuddy, """{"models":{}}""", "不是 JSON 数组")]
    [InlineData(Target.ZCodeDesktop, """{"schemaVersion":2}""", "不兼容")]
    [InlineData(Target.ZCodeDesktop, """{"config":{"providerConfigRules":{"providerRules":[{"providerId":"bradenia-agent-setup","templateId":"t"}]}}}""", "不兼容")]
    internal void MergesRefuseForeignEntries(Target target, string content, string message)
    {
        // Every row uses the name models.json, so the layout comes from the Target argument, not
        // from the file name.
        var path = Write(PathOf("models.json"), content);
        Assert.Contains(message, Assert.Throws<SetupException>(() => ConfigPlan.Create(path, target, Acme, Two)).Message);
    }

    [Fact]
    public void ClientDirectoriesMustBeAbsolute()
    {
        // A relative client directory is refused, while a blank one falls back to
        // .claude/settings.json under the home.
        Assert.Throws<SetupException>(() => Setup.ConfigPath(Target.Claude, Home, "relative/claude"));
        Assert.Throws<SetupException>(() => DesktopSetup.BuddyPath(Home, "relative"));
        Assert.Equal(PathOf(".claude", "settings.json"), Setup.ConfigPath(Target.Claude, Home, " "));
    }

    [Theory]
    [InlineData("cordis.patch.yml", "- id: llm-pi-ai\n  config: {}\n", "全局配置")]
    [InlineData("profiles/desktop/cordis.patch.yml", "- id: llm-pi-ai\n  disabled: true\n", "已禁用")]
    [InlineData("profiles/desktop/cordis.patch.yml", "- id: llm-pi-ai\n  config:\n    providers:\n      bradenia-agent-setup:\n        apiKeyEnv: OTHER\n", "同名供应商")]
    [InlineData("profiles/desktop/cordis.patch.yml", "- &a id: llm-pi-ai\n", "格式不受支持")]
    [InlineData(".credentials.yaml", "version: 2\n", "格式不受支持")]
    [InlineData("profiles/desktop/cordis.patch.yml.lock", "1", "正在写入配置")]
    public void DeepSeekHarnessRefusals(string file, string content, string message)
    {
        var dshHome = DesktopSetup.DshHome(Home, "");
        // Each row writes one file into the DSH home first. After the refusal, no file under that
        // folder contains the key.
        Write(Path.Combine(dshHome, file), content);
        Assert.Contains(message, Assert.Throws<SetupException>(() => DesktopSetup.ApplyDsh(dshHome, Acme, Two)).Message);
        Assert.DoesNotContain(Directory.GetFiles(dshHome, "*", SearchOption.AllDirectories), written => File.ReadAllText(written).Contains(Acme.Key));
    }

    [Theory]
    [InlineData("PRAGMA user_version = 23", "版本尚未验证")]
    [InlineData("INSERT INTO proxy_config (app_type, live_takeover_active) VALUES ($p0, 1)", "正在接管")]
    [InlineData("INSERT INTO proxy_live_backup (app_type) VALUES ($p0)", "正在接管")]
    [InlineData("INSERT INTO providers (id, app_type, name, settings_config, category) VALUES ('bradenia-agent-setup', $p0, 'Mine', '{}', 'custom')", "冲突")]
    public void CcSwitchDatabaseRefusals(string sql, string message)
    {
        CcSwitchDb();
        // Each statement is bound with $p0 = "codex": a schema version 23, an active proxy
        // takeover, or a provider with the same id created by the user.
        Sql(sql, "codex");
        Assert.Contains(message, Assert.Throws<SetupException>(() => CcSwitchSetup.Apply(Target.CcSwitchCodex, Acme, Two, Home, "", null)).Message);
        // After the refusal the Codex config.toml still does not exist.
        Assert.False(File.Exists(PathOf(".codex", "config.toml")));
    }

    [Theory]
    [InlineData("settings.json", """{"enableStackMode":true}""", "直连模式")]
    [InlineData("settings.json", """{"codexConfigDir":"relative"}""", "绝对路径")]
    [InlineData("live-state.json", """{"version":1,"apps":{"codex":{"mode":"proxy"}}}""", "正在接管")]
    [InlineData("live-state.json", """{"version":2}""", "版本")]
    [InlineData("../.codex/config.toml", "model_provider = \"local\"\n[model_providers.local]\nbase_url = \"http://127.0.0.1:15721/v1\"\n", "正在接管")]
    [InlineData("../.codex/config.toml", "[model_providers.bradenia-agent-setup]\nname = \"Other\"\n", "冲突")]
    [InlineData("../.codex/config.toml", "model = [", "格式无效")]
    public void CcSwitchSettingsAndClientRefusals(string file, string content, string message)
    {
        var db = CcSwitchDb();
        var before = File.ReadAllBytes(db);
        // The "../.codex" rows resolve to .codex in the home folder, giving Codex configs that
        // point at a local proxy, reuse the provider id, or fail to parse.
        Write(PathOf(".cc-switch", file), content);
        Assert.Contains(message, Assert.Throws<SetupException>(() => CcSwitchSetup.Apply(Target.CcSwitchCodex, Acme, Two, Home, "", null)).Message);
        // Every refusal leaves the database byte for byte as it was.
        Assert.Equal(before, File.ReadAllBytes(db));
    }

    [Fact]
    public void CcSwitchNeedsItsDatabaseAndOneClientDirectory()
    {
        // Without the database the run stops at once; with it, a claudeConfigDir in settings.json
        // that differs from the given directory is refused.
        Assert.Contains("未找到 CC Switch", Assert.Throws<SetupException>(() => CcSwitchSetup.Apply(Target.CcSwitchClaude, Acme, Two, Home, "", null)).Message);
        CcSwitchDb();
        Write(PathOf(".cc-switch", "settings.json"), "{\"claudeConfigDir\":" + System.Text.Json.JsonSerializer.Serialize(PathOf("a")) + "}");
        Assert.Contains("不同的配置目录", Assert.Throws<SetupException>(() => CcSwitchSetup.Apply(Target.CcSwitchClaude, Acme, Two, Home, "", PathOf("b"))).Message);
    }

    [Fact]
    public void UnreadableCredentialStoreThrowsWhatTheWindowCatches()
    {
        // Which of the three types is thrown may depend on the platform's data protection, so the
        // test accepts any type the window catches.
        var path = Write(PathOf("credentials.dat"), "not protected data");
        var error = Record.Exception(() => new CredentialStore(path).Load());
        Assert.True(error is CryptographicException or SetupException or IOException, error?.ToString());
        // A 17 KiB file of zeros is refused with IOException.
        File.WriteAllBytes(path, new byte[17 * 1024]);
        Assert.IsType<IOException>(Record.Exception(() => new CredentialStore(path).Load()));
    }
}
