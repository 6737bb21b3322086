/*
 * Points the CC Switch desktop app and one of its clients, Codex or Claude Code, at the BradeNia
 * provider. Apply finds CC Switch's SQLite database and reads live-state.json and settings.json,
 * refusing to continue while any proxy, stack or takeover mode is active. It then builds
 * ConfigPlans for the client's own config file (plus a model catalog for Codex) and for CC
 * Switch's settings. The provider row is upserted inside a transaction, the file plans are applied
 * before the commit, and a failure rolls the applied files back while the uncommitted transaction
 * is discarded. A database backup is made only when the stored row must change.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;

namespace BradeNia.AgentSetup;

internal static class CcSwitchSetup
{
	/// <summary>
	/// Serves three roles: the row id in the providers table, the key under Codex's
	/// model_providers, and the value written to currentProviderCodex or currentProviderClaude.
	/// </summary>
	internal const string ProviderId = "bradenia-agent-setup";
	internal const string CatalogName = "cc-switch-model-catalog.json";

	/// <summary>
	/// Only the two CC Switch targets map to a name; any other Target throws.
	/// </summary>
	internal static string Tool(Target target) => target switch
	{
		Target.CcSwitchCodex => "Codex",
		Target.CcSwitchClaude => "Claude Code",
		_ => throw new ArgumentOutOfRangeException(nameof(target)),
	};

	/// <summary>
	/// Codex shows the OpenAI Responses base, and every other target shows the Anthropic origin;
	/// the key is always shown as Setup.Mask, never its real value.
	/// </summary>
	internal static string Preview(Target target, Access access, ModelSelection selection) =>
		$"CC Switch → {Tool(target)}\r\n供应商：BradeNia\r\n协议：{(target != Target.CcSwitchCodex ? "Anthropic Messages\r\nBase URL：" + access.Origin : "OpenAI Responses\r\nBase URL：" + access.OpenAiBase)}\r\nKey：{Setup.Mask}\r\n默认模型：{selection.Default}\r\n写入所勾选的模型：\r\n{string.Join("\r\n", selection.Ids)}";

	internal static string DatabasePath(string home, string appData)
	{
		var path = string.IsNullOrEmpty(appData) ? null : Path.Combine(appData, "com.ccswitch.desktop", "app_paths.json");
		var dir = AbsoluteOr(OptionalString(path == null ? new() : ReadObject(ConfigPlan.Read(path)), "app_config_dir_override"), Path.Combine(home, ".cc-switch"));
		return Path.Combine(dir, "cc-switch.db");
	}

	internal static (bool Unchanged, string Target, string[] Backups) Apply(Target target, Access access, ModelSelection selection, string home, string appData, string? clientHomeOverride)
	{
		var codex = target == Target.CcSwitchCodex;
		var app = codex ? "codex" : "claude";
		var dbPath = DatabasePath(home, appData);
		// The database must already exist, and a reparse point such as a symlink or junction is
		// refused rather than followed.
		if (!File.Exists(dbPath)) throw new SetupException("未找到 CC Switch 的配置库。请先安装并打开一次 CC Switch，完全退出后重试。");
		if ((File.GetAttributes(dbPath) & FileAttributes.ReparsePoint) != 0)
			throw new SetupException("CC Switch 的配置库是链接，未写入。");
		// settings.json and live-state.json are always read from home\.cc-switch, even when the
		// database directory is overridden.
		var switchDir = Path.Combine(home, ".cc-switch");
		var settingsPath = Path.Combine(switchDir, "settings.json");
		CheckLiveMode(Path.Combine(switchDir, "live-state.json"), app);
		var settingsBytes = ConfigPlan.Read(settingsPath);
		var settings = ReadObject(settingsBytes);
		// Only a JSON true blocks; an absent or non-boolean enableStackMode passes.
		if (settings["enableStackMode"] is JsonValue stack && stack.TryGetValue<bool>(out var enableStackMode) && enableStackMode)
			throw new SetupException("请在 CC Switch 切回直连模式、完全退出后重试；不会覆盖现有代理配置。");
		// Precedence is CC Switch's configured directory, then clientHomeOverride, then
		// home\.codex or home\.claude. When both are set they must normalize to the same path,
		// ignoring case, so "D:\Codex\" and "d:\codex" agree.
		var configured = OptionalString(settings, codex ? "codexConfigDir" : "claudeConfigDir");
		var defaultDir = Path.Combine(home, codex ? ".codex" : ".claude");
		var clientDir = AbsoluteOr(configured, AbsoluteOr(clientHomeOverride, defaultDir));
		if (!string.IsNullOrWhiteSpace(configured) && !string.IsNullOrWhiteSpace(clientHomeOverride) && !string.Equals(clientDir, AbsoluteOr(clientHomeOverride, defaultDir), StringComparison.OrdinalIgnoreCase))
			throw new SetupException("CC Switch 和客户端使用不同的配置目录。请统一后再应用，未修改配置。");
		var targetPath = Path.Combine(clientDir, codex ? "config.toml" : "settings.json");
		var current = codex ? "currentProviderCodex" : "currentProviderClaude";
		// This only changes the in-memory copy; settingsPlan writes it later alongside the other
		// files.
		settings[current] = ProviderId;
		var settingsPlan = ConfigPlan.FromText(settingsPath, settingsBytes, Setup.Format(settings) + "\n");
		var plans = new List<ConfigPlan>();
		JsonObject provider;
		if (codex)
		{
			var catalogPath = Path.Combine(clientDir, CatalogName);
			// The catalog is regenerated entirely from the selection; the existing bytes serve
			// only as the plan's baseline.
			var catalogPlan = ConfigPlan.FromText(catalogPath, ConfigPlan.Read(catalogPath), Setup.Format(ModelCatalog(selection)) + "\n");
			var targetBytes = ConfigPlan.Read(targetPath);
			// The live config.toml keeps its other keys and points model_catalog_json at the
			// catalog file. The copy stored in the database is built from empty TOML with no
			// catalog path.
			var codexConfig = CodexConfiguration(ConfigPlan.ReadText(targetBytes), access, selection.Default, catalogPath);
			plans.Add(catalogPlan);
			plans.Add(ConfigPlan.FromText(targetPath, targetBytes, codexConfig));
			// This JSON is the provider snapshot CC Switch stores; its serialized text is later
			// compared byte for byte by DbMatches.
			provider = new() { ["auth"] = new JsonObject { ["OPENAI_API_KEY"] = access.Key }, ["config"] = CodexConfiguration("", access, selection.Default, null), ["modelCatalog"] = new JsonObject { ["models"] = new JsonArray(selection.Ids.Select(id => new JsonObject { ["model"] = id, ["displayName"] = id, ["contextWindow"] = 128000, ["inputModalities"] = new JsonArray("text"), ["supportsParallelToolCalls"] = false, ["defaultReasoningLevel"] = "none" }).ToArray()) } };
		}
		else
		{
			var targetBytes = ConfigPlan.Read(targetPath);
			var targetSettings = ReadObject(targetBytes);
			// A loopback ANTHROPIC_BASE_URL means CC Switch is already routing Claude Code through
			// a local proxy.
			if (targetSettings["env"] is JsonObject env && IsLoopback(OptionalString(env, "ANTHROPIC_BASE_URL"))) throw ProxyMode();
			Setup.Merge(targetSettings, Target.Claude, access, selection, false);
			plans.Add(ConfigPlan.FromText(targetPath, targetBytes, Setup.Format(targetSettings) + "\n"));
			provider = (JsonObject)Setup.MergeDocument(null, Target.Claude, access, selection, false)!;
		}
		// The plan order is catalog then config.toml, or Claude's settings.json, with CC Switch's
		// settings always last.
		plans.Add(settingsPlan);
		try
		{
			using var db = Open(dbPath, SqliteOpenMode.ReadWrite);
			EnsureCompatible(db, null, app);
			var config = Setup.Format(provider);
			var restore = "";
			// This first check runs outside the transaction, so a backup is copied only when a
			// write is actually needed.
			if (!DbMatches(db, null, app, config)) restore = Backup(db, dbPath);
			using var transaction = db.BeginTransaction();
			// The checks are repeated inside the transaction in case CC Switch changed the
			// database in between. If it now differs but no backup was taken, writing is refused.
			EnsureCompatible(db, transaction, app);
			var databaseChanged = !DbMatches(db, transaction, app, config);
			if (databaseChanged && restore.Length == 0) throw new SetupException("CC Switch 配置发生变化，请完全退出后重试。");
			if (databaseChanged)
			{
				// Clearing other current rows keeps exactly one current provider per app, which
				// DbMatches requires.
				using (var clear = Command(db, transaction, "UPDATE providers SET is_current = 0 WHERE app_type = $app AND id <> $id AND is_current <> 0", app))
					clear.ExecuteNonQuery();
				// On conflict only settings_config and is_current change, so the original name,
				// created_at and meta survive. EnsureCompatible has already confirmed that any
				// existing row is BradeNia/custom.
				using var upsert = Command(db, transaction, "INSERT INTO providers (id, app_type, name, settings_config, category, created_at, meta, is_current)\nVALUES ($id, $app, 'BradeNia', $config, 'custom', $time, '{\"commonConfigEnabled\":false}', 1)\nON CONFLICT (id, app_type) DO UPDATE SET\n  settings_config = excluded.settings_config, is_current = 1", app);
				upsert.Parameters.AddWithValue("$config", config);
				upsert.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
				upsert.ExecuteNonQuery();
			}
			// A stack makes the rollback loop visit plans in reverse order of application.
			var applied = new Stack<(ConfigPlan Plan, string Backup)>();
			try
			{
				// Files are written before Commit, so a failed write leaves the database change
				// uncommitted, and a failed Commit undoes every written file.
				foreach (var plan in plans) applied.Push((plan, plan.Apply()));
				transaction.Commit();
			}
			catch (Exception e) when (e is SetupException or IOException or UnauthorizedAccessException or SqliteException)
			{
				var failedRestore = false;
				// Every applied plan gets a rollback attempt even after an earlier one fails;
				// failures only set the flag.
				foreach (var item in applied)
				{
					try { item.Plan.Rollback(item.Backup); } catch (Exception restoreError) when (restoreError is SetupException or IOException or UnauthorizedAccessException) { failedRestore = true; }
				}
				if (failedRestore) throw new SetupException("配置未完成，部分文件未能恢复。请保留 BradeNia 备份并联系支持。");
				// A rethrown SqliteException is turned into a SetupException by the outer catch.
				throw;
			}
			// File backups come first in reverse application order, and the database backup path
			// is appended only when one was made.
			var backups = applied.Select(x => x.Backup).Append(restore.Length == 0 ? null : restore).OfType<string>().ToArray();
			// The result is reported unchanged only when the database already matched and every
			// plan reports IsUnchanged.
			return (!databaseChanged && plans.All(plan => plan.IsUnchanged), targetPath, backups);
		}
		catch (SqliteException)
		{
			throw new SetupException("CC Switch 配置库无法读取或被占用。请完全退出 CC Switch 后重试；不支持的版本不会改写。");
		}
	}

	/// <summary>
	/// The name combines local time with a GUID, and CreateNew refuses an existing file, so nothing
	/// is overwritten. The empty file is then filled through SQLite's online backup, and a partial
	/// copy is deleted if that fails.
	/// </summary>
	private static string Backup(SqliteConnection db, string path)
	{
		var backup = path + $".bradenia-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.bak";
		using (File.Open(backup, FileMode.CreateNew)) { }
		try { using var target = Open(backup, SqliteOpenMode.ReadWrite); db.BackupDatabase(target); }
		catch { File.Delete(backup); throw; }
		return backup;
	}
	private static SqliteConnection Open(string path, SqliteOpenMode mode)
	{
		// With pooling off, disposing the connection releases the file, and each command waits at
		// most 2 seconds.
		var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false, DefaultTimeout = 2 }.ToString());
		try { db.Open(); return db; } catch { db.Dispose(); throw; }
	}
	private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, string app)
	{
		// Every command binds both $app and $id, whether or not its SQL uses them.
		var command = db.CreateCommand(); command.Transaction = tx; command.CommandText = sql;
		command.Parameters.AddWithValue("$app", app); command.Parameters.AddWithValue("$id", ProviderId); return command;
	}
	private static SetupException ProxyMode() => new("CC Switch 正在接管客户端请求。请切回直连并完全退出后再配置。");
	/// <summary>
	/// A missing file reads as an empty object and passes. When present, version must be exactly 1,
	/// and the app's entry must have mode absent or "direct", no non-null pending and attached not
	/// true. For example, {"apps":{"codex":{"mode":"direct"}}} passes, while adding "attached":true
	/// throws.
	/// </summary>
	private static void CheckLiveMode(string path, string app)
	{
		var state = ReadObject(ConfigPlan.Read(path));
		if (state["version"] is JsonNode version && !JsonNode.DeepEquals(version, JsonValue.Create(1))) throw new SetupException("无法识别 CC Switch 运行状态版本，未修改配置。");
		if (state["apps"] == null) return;
		if (state["apps"] is not JsonObject apps) throw new SetupException("无法识别 CC Switch 运行状态，未修改配置。");
		if (apps[app] == null) return;
		if (apps[app] is not JsonObject entry) throw new SetupException("无法识别 CC Switch 运行状态，未修改配置。");
		var direct = OptionalString(entry, "mode") is null or "direct";
		if (!direct || entry["pending"] != null || JsonNode.DeepEquals(entry["attached"], JsonValue.Create(true)))
			throw ProxyMode();
	}
	private static void EnsureCompatible(SqliteConnection db, SqliteTransaction? tx, string app)
	{
		// The schema version must equal 24; any other value, or a non-integer result, stops before
		// writing.
		using (var version = Command(db, tx, "PRAGMA user_version", app))
			if (version.ExecuteScalar() is not long value || value != 24) throw new SetupException("此 CC Switch 配置库版本尚未验证，未写入。请使用兼容的 CC Switch 4.0.25。");
		// Any proxy_live_backup row, or an active live takeover for this app, counts as proxy
		// mode.
		using (var live = Command(db, tx, "SELECT (SELECT count(*) FROM proxy_live_backup WHERE app_type = $app) +\n  (SELECT count(*) FROM proxy_config WHERE app_type = $app AND live_takeover_active <> 0)", app))
			if (live.ExecuteScalar() is long count && count > 0) throw ProxyMode();
		using var existing = Command(db, tx, "SELECT name, category FROM providers WHERE app_type = $app AND id = $id", app);
		using var reader = existing.ExecuteReader();
		// A row with this id is reused only if it is named BradeNia with category custom. A missing
		// row passes.
		if (reader.Read() && (reader.GetString(0) != "BradeNia" || reader.IsDBNull(1) || reader.GetString(1) != "custom")) throw new SetupException("CC Switch 中存在与 BradeNia 冲突的供应商；未修改配置。");
	}
	private static bool DbMatches(SqliteConnection db, SqliteTransaction? tx, string app, string config)
	{
		// The result is true only when exactly one provider is current for the app and it is this
		// id with identical settings_config text.
		using var command = Command(db, tx, "SELECT (SELECT count(*) FROM providers WHERE app_type = $app AND is_current <> 0) = 1\n  AND EXISTS (SELECT 1 FROM providers WHERE app_type = $app AND id = $id AND is_current = 1 AND settings_config = $config)", app);
		command.Parameters.AddWithValue("$config", config);
		return command.ExecuteScalar() is long value && value == 1;
	}
	/// <summary>
	/// Null bytes give an empty object. Duplicate keys are checked on the JsonDocument before
	/// conversion, and a non-object root throws.
	/// </summary>
	private static JsonObject ReadObject(byte[]? bytes)
	{
		if (bytes == null) return new();
		try
		{
			using var document = JsonDocument.Parse(ConfigPlan.ReadText(bytes));
			ConfigPlan.CheckDuplicates(document.RootElement);
			return JsonNode.Parse(document.RootElement.GetRawText()) as JsonObject ?? throw new SetupException("配置不是 JSON 对象，未写入。");
		}
		catch (Exception e) when (e is JsonException or DecoderFallbackException) { throw new SetupException("配置不是有效的 UTF-8 JSON，未写入。"); }
	}
	/// <summary>
	/// A string value is returned, an absent key or JSON null gives null, and any other type
	/// throws.
	/// </summary>
	private static string? OptionalString(JsonObject obj, string key) => obj[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : (obj[key] == null ? null : throw new SetupException("检测到不兼容的客户端配置字段，未写入。"));
	/// <summary>
	/// Null, relative or unparsable URLs count as not loopback.
	/// </summary>
	private static bool IsLoopback(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback;
	/// <summary>
	/// A blank value gives the fallback, and a relative value throws. An absolute value is
	/// normalized with its trailing separator trimmed, so "C:\a\..\b\" becomes "C:\b".
	/// </summary>
	private static string AbsoluteOr(string? configured, string fallback)
	{
		if (!string.IsNullOrWhiteSpace(configured))
			if (!Path.IsPathFullyQualified(configured)) throw new SetupException("配置目录不是绝对路径，未写入。");
			else return Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured));
		return fallback;
	}
	private static string CodexConfiguration(string existing, Access access, string primary, string? catalog)
	{
		var parsed = Toml.Parse(existing);
		if (parsed.HasErrors) throw new SetupException("Codex 的 config.toml 格式无效，未写入。");
		TomlTable table;
		try { table = Toml.ToModel(parsed); }
		catch (Exception e) when (e is InvalidOperationException or ArgumentException) { throw new SetupException("Codex 的 config.toml 含不兼容的字段，未写入。"); }
		// model_providers may be absent, but if present it must be a table.
		if (table.TryGetValue("model_providers", out var raw) && raw is not TomlTable) throw new SetupException("Codex 的 model_providers 格式不兼容，未写入。");
		var providers = raw as TomlTable ?? new TomlTable();
		// If the currently selected provider's base_url is loopback, Codex is being proxied and
		// nothing is written.
		if (table.TryGetValue("model_provider", out var selected) && selected is string name &&
			providers.TryGetValue(name, out var existingProvider) && existingProvider is TomlTable existingTable &&
			existingTable.TryGetValue("base_url", out var url) && IsLoopback(url as string)) throw ProxyMode();
		// An existing entry under this id is overwritten only if it is a table whose name is
		// exactly "BradeNia".
		if (providers.TryGetValue(ProviderId, out var existingBradeNia))
		{
			if (existingBradeNia is not TomlTable provider || !provider.TryGetValue("name", out var providerName) || !object.Equals(providerName, "BradeNia"))
				throw new SetupException("Codex 配置中存在与 BradeNia 冲突的供应商，未写入。");
		}
		providers[ProviderId] = new TomlTable { ["name"] = "BradeNia", ["base_url"] = access.OpenAiBase, ["wire_api"] = "responses", ["requires_openai_auth"] = false, ["experimental_bearer_token"] = access.Key };
		table["model_providers"] = providers; table["model_provider"] = ProviderId; table["model"] = primary;
		table["model_reasoning_effort"] = "none"; table["web_search"] = "disabled";
		if (catalog != null) table["model_catalog_json"] = catalog;
		// Keys other than those set above are kept as parsed; catalog is non-null only for the
		// file written to disk.
		return Toml.FromModel(table);
	}
	/// <summary>
	/// Each entry's priority is its index in the selection, so the first selected model gets 0.
	/// Every entry uses a 128000-token context window with 95 percent effective.
	/// </summary>
	private static JsonObject ModelCatalog(ModelSelection selection) => new() { ["models"] = new JsonArray(selection.Ids.Select((id, index) => new JsonObject {
		["slug"] = id, ["display_name"] = id, ["description"] = "BradeNia · " + id, ["base_instructions"] = "You are Codex, an assistant that helps the user with software development.", ["default_reasoning_level"] = "none",
		["supported_reasoning_levels"] = new JsonArray(new JsonObject { ["effort"] = "none", ["description"] = "Default" }),
		["shell_type"] = "shell_command", ["visibility"] = "list", ["supported_in_api"] = true, ["priority"] = index,
		["supports_reasoning_summaries"] = false, ["default_reasoning_summary"] = "none", ["support_verbosity"] = false,
		["supports_parallel_tool_calls"] = false, ["supports_image_detail_original"] = false, ["supports_search_tool"] = false,
		["context_window"] = 128000, ["max_context_window"] = 128000, ["effective_context_window_percent"] = 95,
		["truncation_policy"] = new JsonObject { ["mode"] = "bytes", ["limit"] = 10000 }, ["input_modalities"] = new JsonArray("text"),
		["experimental_supported_tools"] = new JsonArray() }).ToArray()) };
}
