/*
 * Validates a BradeNia API address and key, normalises the chosen models, and writes the endpoint,
 * key and models into each client's JSON config. It can also render a masked preview or a ccswitch
 * import link. Callers build an Access and a ModelSelection first; MergeDocument then dispatches
 * on the target. It creates missing containers and throws SetupException instead of replacing a
 * node whose JSON shape is unexpected. Merges change the given root in place. With masked set,
 * Mask is written in place of the key, and Preview merges into a null document that way.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;

namespace BradeNia.AgentSetup;

/// <summary>
/// Thrown with a user-facing message for bad input or an existing config of the wrong shape, so
/// callers can tell these apart from the InvalidOperationException raised for an unsupported merge
/// target.
/// </summary>
internal sealed class SetupException(string message) : Exception(message);

/// <summary>最小声明的 API 边界。</summary>
internal sealed record Access(string Origin, string Key)
{
    public const string DefaultOrigin = "https://api.bradenia.com";
    /// <summary>
    /// A DNS label of 1 to 63 lowercase letters, digits or hyphens that neither starts nor ends
    /// with a hyphen; it is shared by the merchant subdomain and the key's brand tag.
    /// </summary>
    private const string Slug = @"[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?";

    public static Access From(string address, string key)
    {
        // 源头只有两个白名单；第三级商户子域名是唯一可变输入。
        var match = Regex.Match(
            address.Trim(),
            @"\Ahttps://(?<host>api(?:\.(?<slug>" + Slug + @"))?\.bradenia\.com)(?:/v1)?/?\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
            throw new SetupException("API 地址须为 BradeNia 官方地址，或控制台显示的 https://api.<商户>.bradenia.com 地址。");

        // The host matched case-insensitively, so the slug is lowered before the reserved-name and
        // brand checks. It is empty for api.bradenia.com.
        var slug = match.Groups["slug"].Value.ToLowerInvariant();
        // A reserved slug fails, so api.admin.bradenia.com is refused. The empty slug of the
        // default host is not in the set and passes.
        if (Reserved.Contains(slug))
            throw new SetupException("请填写控制台显示的 API 地址。");

        key = key.Trim();
        // Key matching is case-sensitive, so the brand must already be lowercase to equal the
        // lowered slug. A tagged key has exactly 32 URL-safe characters after the brand, and a
        // legacy key has exactly 43; a shortened or masked key fails both patterns.
        var tagged = Regex.Match(key, @"\Ask-(?<brand>" + Slug + @")-[A-Za-z0-9_-]{32}\z",
            RegexOptions.CultureInvariant);
        var legacy = Regex.IsMatch(key, @"\Aek-bradenia-[A-Za-z0-9_-]{43}\z", RegexOptions.CultureInvariant);
        if (!tagged.Success && !legacy)
            throw new SetupException("请粘贴创建时显示的完整 BradeNia API Key，不要使用已遮挡的 Key。");
        // Legacy ek-bradenia keys are accepted only on the default host (empty slug). Tagged keys
        // must name the same site: on api.acme.bradenia.com only sk-acme-… passes, and on
        // api.bradenia.com only sk-bradenia-… passes.
        if (legacy ? slug.Length > 0 : tagged.Groups["brand"].Value != (slug.Length == 0 ? "bradenia" : slug))
            throw new SetupException("此 Key 和 API 域名不匹配，请使用创建 Key 的站点显示的 API 地址。");
        // The origin has no trailing slash, so OpenAiBase and ChatCompletions can append paths
        // directly; the key is kept trimmed but otherwise as typed.
        return new Access("https://" + match.Groups["host"].Value.ToLowerInvariant(), key);
    }

    public string OpenAiBase => Origin + "/v1";
    public string ChatCompletions => OpenAiBase + "/chat/completions";
    public override string ToString() => Origin;

    private static readonly HashSet<string> Reserved =
        new(StringComparer.Ordinal) { "www", "portal", "api", "admin", "console", "platform" };
}

/// <summary>写入客户端的完整模型集合。</summary>
internal sealed class ModelSelection
{
    public string Default { get; }

    public IReadOnlyList<string> Ids { get; }

    /// <summary>
    /// Trims and validates every id, drops ordinal duplicates, requires the primary to be among
    /// them, then moves the primary to the front. Example: ids [" b", "a", "b"] with primary "a"
    /// gives Ids [a, b] and Default a. An empty id list always throws, because the primary cannot
    /// be found.
    /// </summary>
    public ModelSelection(IEnumerable<string> ids, string primary)
    {
        var unique = ids.Select(Setup.ValidateModel).Distinct(StringComparer.Ordinal).ToArray();
        Default = Setup.ValidateModel(primary);
        if (!unique.Contains(Default, StringComparer.Ordinal))
            throw new SetupException("默认模型必须是已勾选的模型。");
        Ids = Array.AsReadOnly(unique.Prepend(Default).Distinct(StringComparer.Ordinal).ToArray());
    }

    public static ModelSelection Single(string id) => new([id], id);

    /// <summary>
    /// Maps in order: Default to Sonnet, the second id to Opus and the third to Haiku, repeating
    /// Default when fewer exist. Example: Ids [a, b] gives (a, b, a).
    /// </summary>
    public (string Sonnet, string Opus, string Haiku) CcAliases()
    {
        // CC Switch 的多模型契约只有一组 Sonnet/Opus/Haiku 映射；不要把余项伪装成可切换列表。
        if (Ids.Count > 3)
            throw new SetupException("CC Switch 导入最多支持 3 个模型（Sonnet、Opus、Haiku 映射）。请减少勾选，再导入。");
        return (Default, Ids.Count > 1 ? Ids[1] : Default, Ids.Count > 2 ? Ids[2] : Default);
    }
}

internal static class Setup
{
    public const string Mask = "<API Key 已隐藏>";
    private static readonly JsonSerializerOptions Pretty = new()
    {
        WriteIndented = true,
        MaxDepth = 64,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly string[] AlternateClaudeEnv =
    {
        "ANTHROPIC_API_KEY", "CLAUDE_CODE_USE_BEDROCK", "CLAUDE_CODE_USE_VERTEX", "CLAUDE_CODE_USE_FOUNDRY"
    };

    /// <summary>
    /// Allows 1 to 64 letters, digits, dots, underscores, colons, at signs or hyphens, with nothing
    /// else; ValidateModel trims first, so " m-1 " passes and returns "m-1".
    /// </summary>
    public static bool IsModel(string id) =>
        Regex.IsMatch(id, @"\A[A-Za-z0-9._:@-]{1,64}\z", RegexOptions.CultureInvariant);

    public static string ValidateModel(string id)
    {
        id = id.Trim();
        if (!IsModel(id)) throw new SetupException("请选择模型，或填写 BradeNia 控制台显示的完整模型 ID。");
        return id;
    }

    /// <summary>
    /// Returns the file a file-based target edits under home, or null for other targets. For
    /// Claude, a non-blank CLAUDE_CONFIG_DIR replaces ~/.claude but must be fully qualified,
    /// otherwise this throws instead of resolving it against the current directory.
    /// </summary>
    public static string? ConfigPath(Target target, string home, string? claudeConfigDir = null) => target switch
    {
        Target.Claude => Path.Combine(!string.IsNullOrWhiteSpace(claudeConfigDir)
            ? (Path.IsPathFullyQualified(claudeConfigDir) ? claudeConfigDir! : throw new SetupException("CLAUDE_CONFIG_DIR 不是绝对路径，请修正后再应用。"))
            : Path.Combine(home, ".claude"), "settings.json"),
        Target.ZCodeCli => Path.Combine(home, ".zcode", "cli", "config.json"),
        Target.ZCodeDesktop => DesktopSetup.ZCodePath(home),
        Target.WorkBuddy => Path.Combine(home, ".workbuddy", "models.json"),
        Target.CodeBuddy => Path.Combine(home, ".codebuddy", "models.json"),
        _ => null
    };

    public static string Format(JsonNode node) => node.ToJsonString(Pretty);

    /// <summary>
    /// Creates an empty object only when the key is absent. A present key holding null, an array or
    /// a scalar throws, so an existing value of another type is never replaced.
    /// </summary>
    private static JsonObject GetObject(JsonObject parent, string name)
    {
        if (!parent.ContainsKey(name)) parent[name] = new JsonObject();
        return parent[name] as JsonObject
            ?? throw new SetupException("现有配置的 " + name + " 不是 JSON 对象；为避免覆盖，未修改文件。");
    }

    /// <summary>
    /// Builds a new object on each call with all four model variables set to the one model; callers
    /// with more models overwrite the Opus and Haiku entries afterwards.
    /// </summary>
    public static JsonObject ClaudeEnv(Access access, string model, bool masked = false) => new()
    {
        ["ANTHROPIC_BASE_URL"] = access.Origin,
        ["ANTHROPIC_AUTH_TOKEN"] = masked ? Mask : access.Key,
        ["ANTHROPIC_MODEL"] = model,
        ["ANTHROPIC_DEFAULT_SONNET_MODEL"] = model,
        ["ANTHROPIC_DEFAULT_OPUS_MODEL"] = model,
        ["ANTHROPIC_DEFAULT_HAIKU_MODEL"] = model,
        // 仅关闭与推理无关的遥测/更新类流量，不禁用完整的 Claude Code。
        ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1"
    };

    public static void Merge(JsonObject root, Target target, Access access, string model, bool masked = false) =>
        Merge(root, target, access, ModelSelection.Single(model), masked);

    /// <summary>
    /// Changes root in place. WorkBuddy and any unlisted target reach the default branch and throw,
    /// so WorkBuddy must go through MergeDocument.
    /// </summary>
    public static void Merge(JsonObject root, Target target, Access access, ModelSelection selection, bool masked = false)
    {
        var model = selection.Default;
        switch (target)
        {
            case Target.Claude:
                var env = GetObject(root, "env");
                // Bedrock/Vertex/Foundry 会让 ANTHROPIC_BASE_URL 失效；API Key 不能与 OAuth 并存。
                foreach (var alternate in AlternateClaudeEnv) env.Remove(alternate);
                // 始终替换这些键。
                foreach (var (key, value) in ClaudeEnv(access, model, masked))
                    env[key] = value?.DeepClone();
                // Opus and Haiku take the second and third selected ids, falling back to the
                // default, in the same order CcAliases uses. Unlike CcAliases, more than three ids
                // are allowed here, and the extra ones appear only in the picker.
                env["ANTHROPIC_DEFAULT_OPUS_MODEL"] = selection.Ids.Count > 1 ? selection.Ids[1] : model;
                env["ANTHROPIC_DEFAULT_HAIKU_MODEL"] = selection.Ids.Count > 2 ? selection.Ids[2] : model;
                // 用这个 allowlist 替换内置选项，仅向 /model 暴露已选 BradeNia 模型。
                var picker = GetObject(root, "modelPicker");
                picker["replaceBuiltInOptions"] = true;
                // The options array is rebuilt from Ids with the default first, discarding any
                // options already in the file.
                picker["options"] = new JsonArray(selection.Ids.Select(id => new JsonObject
                {
                    // 显示标签只来自受控模型 ID；不要写入 Base URL 或 Key 等可能敏感的值。
                    ["model"] = id,
                    ["label"] = id
                }).ToArray());
                break;
            case Target.ZCodeCli:
                // An existing provider.bradenia object is reused, so fields other than those set
                // below survive.
                var zprovider = GetObject(GetObject(root, "provider"), "bradenia");
                zprovider["kind"] = "openai-compatible";
                zprovider["name"] = "BradeNia";
                var zoptions = GetObject(zprovider, "options");
                zoptions["baseURL"] = access.OpenAiBase;
                zoptions["apiKey"] = masked ? Mask : access.Key;
                zoptions["apiKeyRequired"] = true;
                zoptions["includeUsage"] = true;
                var zmodels = GetObject(zprovider, "models");
                foreach (var id in selection.Ids)
                {
                    var zmodel = GetObject(zmodels, id);
                    // An existing model entry keeps its custom name; a new entry is named after
                    // its id.
                    if (!zmodel.ContainsKey("name")) zmodel["name"] = id;
                }
                var zapplication = GetObject(root, "model");
                // Both main and lite point at the default model, prefixed with the provider key
                // created above.
                zapplication["main"] = "bradenia/" + model;
                zapplication["lite"] = "bradenia/" + model;
                break;
            case Target.ZCodeDesktop:
                DesktopSetup.MergeZCode(root, access, selection, masked, true);
                break;
            case Target.CodeBuddy:
                foreach (var selected in selection.Ids) MergeCodeBuddy(root, access, selected, masked);
                break;
            default:
                throw new InvalidOperationException();
        }
    }

    private static void MergeCodeBuddy(JsonObject root, Access access, string model, bool masked)
    {
        // CodeBuddy 的 apiKey 直接位于每个模型对象上，而不是独立的 provider/options.apiKey。
        if (!root.ContainsKey("models")) root["models"] = new JsonArray();
        if (root["models"] is not JsonArray catalog)
            throw new SetupException("现有配置的 models 不是 JSON 数组；为避免覆盖，未修改文件。");
        // When present, availableModels must be an array whose every element is a JSON string; a
        // null or numeric element makes the merge throw.
        if (root.ContainsKey("availableModels") &&
            (root["availableModels"] is not JsonArray existingAvailability
                || existingAvailability.Any(node => ReadString(node) == null)))
            throw new SetupException("现有配置的 availableModels 不是字符串数组；未修改文件。");

        var target = GetBuddyModel(catalog, model, "CodeBuddy");
        target["url"] = access.ChatCompletions;
        target["apiKey"] = masked ? Mask : access.Key;
        target.Remove("api");

        // DeepSeek models get supportsToolCall only when the entry lacks the field, so an explicit
        // false already in the file is kept.
        if (Catalog.IsDeepSeek(model) && !target.ContainsKey("supportsToolCall"))
            target["supportsToolCall"] = true;

        // 只追加；不折叠、排序或删除其他模型。
        if (root["availableModels"] is JsonArray availability && availability.Count > 0 &&
            !availability.Any(node => ReadString(node) == model)) availability.Add(model);
    }

    private static void MergeWorkBuddy(JsonArray catalog, Access access, ModelSelection selection, bool masked)
    {
        // Every entry is checked before anything changes, so one entry that is not an object with
        // a non-blank string id aborts with the catalog untouched.
        if (catalog.Any(node => node is not JsonObject item || string.IsNullOrWhiteSpace(ReadString(item["id"]))))
            throw new SetupException("WorkBuddy 模型列表中有无效条目；为避免覆盖，未修改文件。");

        foreach (var id in selection.Ids)
        {
            var item = GetBuddyModel(catalog, id, "WorkBuddy");
            // WorkBuddy receives the /v1 base URL, whereas CodeBuddy receives the full
            // chat/completions URL.
            item["url"] = access.OpenAiBase;
            item["useCustomProtocol"] = false;
            item["apiKey"] = masked ? Mask : access.Key;
            // Capability flags are written only as defaults; values already in the entry survive.
            if (!item.ContainsKey("supportsToolCall")) item["supportsToolCall"] = Catalog.IsDeepSeek(id);
            if (!item.ContainsKey("supportsImages")) item["supportsImages"] = false;
            if (!item.ContainsKey("supportsReasoning")) item["supportsReasoning"] = false;
        }
    }

    private static JsonObject GetBuddyModel(JsonArray catalog, string id, string client)
    {
        // Only object entries whose string id equals the given id exactly are considered. With no
        // match, a new BradeNia entry named "id (BradeNia)" is appended; one BradeNia match is
        // reused; a match from another vendor, or two or more matches, throws. Example: an
        // existing {id:"x", vendor:"Other"} makes merging "x" throw.
        var matches = catalog.OfType<JsonObject>()
            .Where(entry => string.Equals(ReadString(entry["id"]), id, StringComparison.Ordinal))
            .ToArray();
        // 严格按当前文件 ID 匹配，但绝不覆盖非 BradeNia 模型或多个重复条目。
        if (matches.Length > 1 || (matches.Length == 1 && ReadString(matches[0]["vendor"]) != "BradeNia"))
            throw new SetupException(client + " 已有同 ID 的非 BradeNia 模型或重复模型（" + id + "）；未修改配置。");
        if (matches.Length == 1) return matches[0];
        var entry = new JsonObject
        {
            ["id"] = id, ["name"] = id + " (BradeNia)", ["vendor"] = "BradeNia"
        };
        catalog.Add(entry);
        return entry;
    }

    /// <summary>
    /// A WorkBuddy file may be a bare model array or an object with models and an optional
    /// availableModels; a null root starts a new array. Other targets need an object, and null
    /// starts an empty one. Returns root itself, or the new node when root was null.
    /// </summary>
    public static JsonNode? MergeDocument(JsonNode? root, Target target, Access access, ModelSelection selection, bool masked = false)
    {
        if (target == Target.WorkBuddy)
        {
            if (root is JsonObject wrapped)
            {
                // ??= also replaces an explicit null models value with an empty array.
                wrapped["models"] ??= new JsonArray();
                if (wrapped["models"] is not JsonArray wrappedCatalog)
                    throw new SetupException("WorkBuddy 的 models 不是数组；未修改文件。");
                if (wrapped["availableModels"] is JsonNode availableNode &&
                    (availableNode is not JsonArray availabilityCatalog ||
                        availabilityCatalog.Any(node => ReadString(node) == null)))
                    throw new SetupException("WorkBuddy 的 availableModels 不是字符串数组；未修改文件。");
                MergeWorkBuddy(wrappedCatalog, access, selection, masked);
                // As with CodeBuddy, availableModels is extended only when it is already
                // non-empty, appending missing ids in selection order with the default first.
                if (wrapped["availableModels"] is JsonArray availability && availability.Count > 0)
                    foreach (var id in selection.Ids)
                        if (!availability.Any(node => ReadString(node) == id)) availability.Add(id);
                return wrapped;
            }
            if ((root ?? new JsonArray()) is not JsonArray catalog)
                throw new SetupException("WorkBuddy 配置不是模型数组；为避免覆盖，未修改文件。");
            MergeWorkBuddy(catalog, access, selection, masked);
            return catalog;
        }
        if ((root ?? new JsonObject()) is not JsonObject obj) throw new SetupException("现有配置不是 JSON 对象；为避免覆盖，未修改文件。");
        Merge(obj, target, access, selection, masked);
        return obj;
    }

    /// <summary>
    /// Returns text only for JSON string values; numbers, booleans, objects, arrays and null give
    /// null, which the shape checks above treat as invalid.
    /// </summary>
    private static string? ReadString(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    public static string CcSwitchUri(Access access, string model) => CcSwitchUri(access, ModelSelection.Single(model));

    /// <summary>
    /// The link carries the unmasked key in its query, each value percent-encoded. config is base64
    /// of the compact JSON env object built above, and more than three models throws through
    /// CcAliases.
    /// </summary>
    public static string CcSwitchUri(Access access, ModelSelection selection)
    {
        var (sonnet, opus, haiku) = selection.CcAliases();
        var settings = new JsonObject
        {
            ["env"] = new JsonObject { ["CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"] = "1" }
        };
        var parameters = new[]
        {
            ("resource", "provider"), ("app", "claude"), ("name", "BradeNia"),
            ("endpoint", access.Origin), ("apiKey", access.Key), ("apiFormat", "anthropic"),
            ("enabled", "false"), ("model", selection.Default), ("sonnetModel", sonnet), ("opusModel", opus),
            ("haikuModel", haiku), ("config", Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.ToJsonString())))
        };
        return "ccswitch://v1/import?" + string.Join("&", parameters.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
    }

    public static string Preview(Target target, Access access, string model) => Preview(target, access, ModelSelection.Single(model));

    public static string Preview(Target target, Access access, ModelSelection selection)
    {
        // Mirrors the import link's model mapping as env variables with the key masked, and throws
        // just as the link does for more than three models.
        if (target == Target.CcSwitch)
        {
            var (sonnet, opus, haiku) = selection.CcAliases();
            var env = ClaudeEnv(access, selection.Default, true);
            env["ANTHROPIC_DEFAULT_SONNET_MODEL"] = sonnet;
            env["ANTHROPIC_DEFAULT_OPUS_MODEL"] = opus;
            env["ANTHROPIC_DEFAULT_HAIKU_MODEL"] = haiku;
            return Format(new JsonObject { ["env"] = env });
        }
        if (target is Target.CcSwitchCodex or Target.CcSwitchClaude) return CcSwitchSetup.Preview(target, access, selection);
        if (target is Target.ZCodeDesktop or Target.DeepSeekHarness) return DesktopSetup.Preview(access, selection);
        // Merging into null produces a document holding only the BradeNia entries; the ! holds
        // because MergeDocument returns a non-null node for every target it completes.
        return Format(MergeDocument(null, target, access, selection, masked: true)!);
    }

}
