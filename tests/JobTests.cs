/*
 * Runs each job through the same setup calls the window makes, with HomeTest's temporary folder as
 * the user's home, then checks the files written or the values returned.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace BradeNia.AgentSetup.Tests;

/// <summary>
/// One test for each job of the window (jobs 2 to 16), through the calls the window makes.
/// </summary>
public sealed class JobTests : HomeTest
{
    [Fact]
    public void Job02_AccessIsCheckedAndNormalised()
    {
        // Spaces around both values, capitals in the host and a trailing /v1/ are removed, so the
        // result equals Acme and prints as the bare lower-case origin.
        var access = Access.From(" https://API.Acme.bradenia.com/v1/ ", " " + Acme.Key + " ");
        Assert.Equal(Acme, access);
        Assert.Equal("https://api.acme.bradenia.com", access.ToString());
        // The default origin does not match an acme key, so Access.From refuses the pair.
        var error = Assert.Throws<SetupException>(() => Access.From(Access.DefaultOrigin, Acme.Key));
        Assert.Contains("不匹配", error.Message);
    }

    [Fact]
    public async Task Job03_ModelsLoadDeepSeekFirst()
    {
        // The body holds a second glm-4.6, an ID containing a space and an entry without id; the
        // expected result drops all three and puts DeepSeek models first. deepseek-a, whose
        // display name differs from its ID only in case, shows no name.
        var reply = new Reply(HttpStatusCode.OK, """
            {"data":[{"id":"glm-4.6","display_name":"GLM"},{"id":"deepseek-chat","display_name":"DeepSeek V3"},
            {"id":"glm-4.6"},{"id":"bad id"},{"object":"model"},{"id":"deepseek-a","display_name":"DEEPSEEK-A"}]}
            """);
        var models = await Catalog.LoadAsync(new HttpClient(reply), Acme, CancellationToken.None);

        // The request goes to the origin plus /v1/models and sends the key as a bearer token.
        Assert.Equal("https://api.acme.bradenia.com/v1/models", reply.Request!.RequestUri!.ToString());
        Assert.Equal("Bearer " + Acme.Key, reply.Request.Headers.Authorization!.ToString());
        Assert.Equal(["deepseek-a", "deepseek-chat  ·  DeepSeek V3", "glm-4.6  ·  GLM"], models.Select(model => model.ToString()));
    }

    [Fact]
    public void Job04_FilterNarrowsByKindAndEveryTerm()
    {
        CatalogModel[] models = [new("deepseek-chat", "DeepSeek V3"), new("deepseek-reasoner", "DeepSeek R1"), new("glm-4.6", "")];

        // A search of only spaces keeps all three models. Each term must match case-insensitively,
        // so "SEEK r1" finds only "DeepSeek R1". The DeepSeek switch and the search both apply, so
        // "glm" with the switch on matches nothing.
        Assert.Equal(3, Catalog.Filter(models, false, "  ").Length);
        Assert.Equal(["deepseek-chat", "deepseek-reasoner"], Catalog.Filter(models, true, "").Select(model => model.Id));
        Assert.Equal("deepseek-reasoner", Assert.Single(Catalog.Filter(models, false, "SEEK r1")).Id);
        Assert.Empty(Catalog.Filter(models, true, "glm"));
    }

    [Fact]
    public void Job05_SelectionPutsTheDefaultFirst()
    {
        // The default moves to the front, a padded ID is trimmed, a default that was not ticked is
        // refused, and an empty choice is refused.
        Assert.Equal(["glm-4.6", "deepseek-chat"], Two.Ids);
        Assert.Equal(["kimi-k2"], new ModelSelection([" kimi-k2 "], "kimi-k2").Ids);
        Assert.Contains("已勾选", Assert.Throws<SetupException>(() => new ModelSelection(["a"], "b")).Message);
        Assert.Contains("请选择模型", Assert.Throws<SetupException>(() => new ModelSelection([""], "")).Message);
    }

    [Fact]
    public void Job06_PreviewIsMaskedAndWritesNothing()
    {
        // The preview for every Target hides the key behind Setup.Mask. Creating a plan for a file
        // that does not exist records no backup and writes nothing.
        foreach (var target in Enum.GetValues(typeof(Target)).Cast<Target>())
        {
            var text = Setup.Preview(target, Acme, Two);
            Assert.DoesNotContain(Acme.Key, text);
            Assert.Contains(Setup.Mask, text);
        }
        var path = Setup.ConfigPath(Target.CodeBuddy, Home)!;
        Assert.False(ConfigPlan.Create(path, Target.CodeBuddy, Acme, Two).HasBackup);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Job07_ClaudeCodeKeepsOtherSettingsAndBacksUp()
    {
        var path = Write(Setup.ConfigPath(Target.Claude, Home, PathOf("claude"))!,
            """{"theme":"dark","env":{"ANTHROPIC_API_KEY":"old","KEEP":"1"}}""");
        // The merge removes the old ANTHROPIC_API_KEY and keeps theme and KEEP. It sets the key as
        // ANTHROPIC_AUTH_TOKEN, the default as ANTHROPIC_MODEL and the other ticked model as the
        // opus model, and gives the picker two options.
        var plan = ConfigPlan.Create(path, Target.Claude, Acme, Two);
        var backup = plan.Apply();

        Assert.Contains("\"ANTHROPIC_API_KEY\":\"old\"", File.ReadAllText(backup!));
        var settings = ReadJson(path);
        Assert.Equal("dark", (string?)settings["theme"]);
        Assert.Null(settings["env"]!["ANTHROPIC_API_KEY"]);
        Assert.Equal("1", (string?)settings["env"]!["KEEP"]);
        Assert.Equal(Acme.Key, (string?)settings["env"]!["ANTHROPIC_AUTH_TOKEN"]);
        Assert.Equal("glm-4.6", (string?)settings["env"]!["ANTHROPIC_MODEL"]);
        Assert.Equal("deepseek-chat", (string?)settings["env"]!["ANTHROPIC_DEFAULT_OPUS_MODEL"]);
        Assert.Equal(2, settings["modelPicker"]!["options"]!.AsArray().Count);
        // A second plan on the file just written is unchanged, and its Apply writes no backup and
        // returns null.
        var again = ConfigPlan.Create(path, Target.Claude, Acme, Two);
        Assert.True(again.IsUnchanged);
        Assert.Null(again.Apply());
    }

    [Fact]
    public void Job08_ZCodeCli()
    {
        var path = Setup.ConfigPath(Target.ZCodeCli, Home)!;
        // The file did not exist, so Apply makes no backup and returns null.
        Assert.Null(ConfigPlan.Create(path, Target.ZCodeCli, Acme, Two).Apply());

        var config = ReadJson(path);
        // The provider key is "bradenia", the base URL ends in /v1, and the main model is prefixed
        // with that provider key.
        Assert.Equal(Acme.Key, (string?)config["provider"]!["bradenia"]!["options"]!["apiKey"]);
        Assert.Equal("https://api.acme.bradenia.com/v1", (string?)config["provider"]!["bradenia"]!["options"]!["baseURL"]);
        Assert.Equal("bradenia/glm-4.6", (string?)config["model"]!["main"]);
    }

    [Fact]
    public void Job09_ZCodeDesktopProviderConfigOrLegacyConfig()
    {
        // With no file present, provider_config.json is the target.
        var path = Setup.ConfigPath(Target.ZCodeDesktop, Home)!;
        Assert.Equal(PathOf(".zcode", "v2", "provider_config.json"), path);
        ConfigPlan.Create(path, Target.ZCodeDesktop, Acme, Two).Apply();
        var rule = ReadJson(path)["config"]!["providerConfigRules"]!["providerRules"]![0]!["config"]!;
        Assert.Equal(Acme.Key, (string?)rule["access"]!["apiKey"]);
        // personalModelIds keep the selection's order, with the default first.
        Assert.Equal("glm-4.6,deepseek-chat", string.Join(",", rule["personalModelIds"]!.AsArray()));

        // An existing legacy config.json, with no provider_config.json, takes the provider layout.
        File.Delete(path);
        var legacy = Write(PathOf(".zcode", "v2", "config.json"), "{}");
        Assert.Equal(legacy, Setup.ConfigPath(Target.ZCodeDesktop, Home));
        ConfigPlan.Create(legacy, Target.ZCodeDesktop, Acme, Two).Apply();
        // The legacy file takes a provider keyed bradenia-agent-setup, whose models object starts
        // with the default.
        var provider = ReadJson(legacy)["provider"]!["bradenia-agent-setup"]!;
        Assert.Equal(Acme.Key, (string?)provider["options"]!["apiKey"]);
        Assert.Equal("glm-4.6", provider["models"]!.AsObject().First().Key);
    }

    [Fact]
    public void Job10_WorkBuddy()
    {
        // A blank WORKBUDDY_HOME gives the default path; the file written is a JSON array with one
        // entry per model, in selection order.
        var path = DesktopSetup.BuddyPath(Home, "");
        ConfigPlan.Create(path, Target.WorkBuddy, Acme, Two).Apply();

        var models = ReadJson(path).AsArray();
        Assert.Equal(["glm-4.6", "deepseek-chat"], models.Select(model => (string?)model!["id"]));
        Assert.All(models, model => Assert.Equal("https://api.acme.bradenia.com/v1", (string?)model!["url"]));
        // A WORKBUDDY_HOME that is given gets models.json directly inside it.
        Assert.Equal(PathOf("wb", "models.json"), DesktopSetup.BuddyPath(Home, PathOf("wb")));
    }

    [Fact]
    public void Job11_CodeBuddy()
    {
        var path = Write(Setup.ConfigPath(Target.CodeBuddy, Home)!, """{"models":[],"availableModels":["other"]}""");
        // The file existed, so Apply returns a backup path.
        Assert.NotNull(ConfigPlan.Create(path, Target.CodeBuddy, Acme, Two).Apply());

        var config = ReadJson(path);
        // Each model's url is the full chat/completions endpoint, and availableModels keeps
        // "other" and then appends the selection.
        Assert.Equal("https://api.acme.bradenia.com/v1/chat/completions", (string?)config["models"]![0]!["url"]);
        Assert.Equal(Acme.Key, (string?)config["models"]![1]!["apiKey"]);
        Assert.Equal(true, (bool?)config["models"]![1]!["supportsToolCall"]);
        Assert.Equal("other,glm-4.6,deepseek-chat", string.Join(",", config["availableModels"]!.AsArray()));
    }

    [Fact]
    public void Job12_DeepSeekHarness()
    {
        var dshHome = DesktopSetup.DshHome(Home, "");
        // The first run writes fresh files, so nothing is backed up. The profile gets the base
        // URL, and the key goes into a separate .credentials.yaml.
        var (unchanged, backups) = DesktopSetup.ApplyDsh(dshHome, Acme, Two);

        Assert.False(unchanged);
        Assert.Empty(backups);
        Assert.Contains("baseURL: https://api.acme.bradenia.com/v1", File.ReadAllText(DesktopSetup.DshProfile(dshHome)));
        Assert.Contains("BRADENIA_AGENT_SETUP_API_KEY: " + Acme.Key, File.ReadAllText(Path.Combine(dshHome, ".credentials.yaml")));
        // A second run finds nothing to change, and no .lock file is left behind afterwards.
        Assert.True(DesktopSetup.ApplyDsh(dshHome, Acme, Two).Unchanged);
        Assert.Empty(Directory.GetFiles(dshHome, "*.lock", SearchOption.AllDirectories));
    }

    [Fact]
    public void Job13_CcSwitchCodex()
    {
        var db = CcSwitchDb();
        // The database is found under .cc-switch in the home even when the given AppData folder is
        // empty.
        Assert.Equal(db, CcSwitchSetup.DatabasePath(Home, PathOf("appdata")));
        // Apply writes the Codex config.toml, returns one backup path, and makes the provider
        // current both in settings.json and in the providers table.
        var (unchanged, target, backups) = CcSwitchSetup.Apply(Target.CcSwitchCodex, Acme, Two, Home, PathOf("appdata"), null);

        Assert.False(unchanged);
        Assert.Equal(PathOf(".codex", "config.toml"), target);
        Assert.Single(backups);
        var toml = File.ReadAllText(target);
        Assert.Contains("model_provider = \"bradenia-agent-setup\"", toml);
        Assert.Contains("experimental_bearer_token = \"" + Acme.Key + "\"", toml);
        Assert.Equal("bradenia-agent-setup", (string?)ReadJson(PathOf(".cc-switch", "settings.json"))["currentProviderCodex"]);
        // SQLite returns INTEGER values as long, hence 1L.
        Assert.Equal(1L, Sql("SELECT is_current FROM providers WHERE id = $p0 AND app_type = $p1", "bradenia-agent-setup", "codex"));
        Assert.True(CcSwitchSetup.Apply(Target.CcSwitchCodex, Acme, Two, Home, PathOf("appdata"), null).Unchanged);
    }

    [Fact]
    public void Job14_CcSwitchClaudeCode()
    {
        CcSwitchDb();
        // Another Claude provider starts as current before the apply.
        Sql("INSERT INTO providers (id, app_type, name, settings_config, is_current) VALUES ($p0, $p1, $p2, $p3, 1)", "other", "claude", "Other", "{}");
        var (unchanged, target, _) = CcSwitchSetup.Apply(Target.CcSwitchClaude, Acme, Two, Home, "", PathOf("claude"));

        Assert.False(unchanged);
        Assert.Equal(PathOf("claude", "settings.json"), target);
        Assert.Equal(Acme.Key, (string?)ReadJson(target)["env"]!["ANTHROPIC_AUTH_TOKEN"]);
        // The scalar query returns the first current row, which must now be the one Apply added.
        Assert.Equal("bradenia-agent-setup", Sql("SELECT id FROM providers WHERE app_type = $p0 AND is_current = 1", "claude"));
        Assert.True(CcSwitchSetup.Apply(Target.CcSwitchClaude, Acme, Two, Home, "", PathOf("claude")).Unchanged);
    }

    [Fact]
    public void Job15_ImportLinkCarriesTheProvider()
    {
        var link = Setup.CcSwitchUri(Acme, Two);
        Assert.StartsWith("ccswitch://v1/import?", link);
        // Splits the query at '&' and each part at its first '=', then unescapes the values.
        var query = link.Substring(link.IndexOf('?') + 1).Split('&')
            .Select(part => part.Split('=')).ToDictionary(part => part[0], part => Uri.UnescapeDataString(part[1]));

        Assert.Equal(Acme.Origin, query["endpoint"]);
        Assert.Equal(Acme.Key, query["apiKey"]);
        // model, sonnetModel and haikuModel take the default and opusModel takes the other ticked
        // model, matching CcAliases for Two.
        Assert.Equal(("glm-4.6", "glm-4.6", "deepseek-chat", "glm-4.6"),
            (query["model"], query["sonnetModel"], query["opusModel"], query["haikuModel"]));
        // The config parameter is base64-encoded UTF-8 JSON carrying an env block.
        Assert.Equal("1", (string?)JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(query["config"])))!["env"]!["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"]);
        var four = new ModelSelection(["a", "b", "c", "d"], "a");
        // The link carries at most three models, so four are refused.
        Assert.Contains("最多支持 3 个模型", Assert.Throws<SetupException>(() => Setup.CcSwitchUri(Acme, four)).Message);
    }

    [Fact]
    public void Job16_RememberAndForget()
    {
        var store = new CredentialStore(PathOf("store", "credentials.dat"));
        // Load gives null until something is saved.
        Assert.Null(store.Load());
        store.Save(Acme);
        // The stored bytes do not contain the key as UTF-8 text, yet a second store on the same
        // file reads the access back.
        Assert.DoesNotContain(Acme.Key, Encoding.UTF8.GetString(File.ReadAllBytes(PathOf("store", "credentials.dat"))));
        Assert.Equal(Acme, new CredentialStore(PathOf("store", "credentials.dat")).Load());
        store.Clear();
        Assert.Null(store.Load());
    }
}
