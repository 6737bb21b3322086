/*
 * Prepares and applies a rewrite of one JSON config file. Create reads the current bytes, parses
 * them, merges in settings for the chosen target, and keeps both the old and the new bytes. Apply
 * writes the new bytes to a uniquely named temp file, checks again that the file on disk still
 * matches what was read, and swaps the temp file in. When an older file existed, Apply returns the
 * path of a timestamped backup, which Rollback can later restore if the file still holds exactly
 * the written bytes.
 */
#pragma warning disable CA1416 // 这是只在 Windows 上运行的桌面工具
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradeNia.AgentSetup;

enum Target
{
    Claude,
    ZCodeCli,
    CcSwitch,
    ZCodeDesktop,
    WorkBuddy,
    CodeBuddy,
    DeepSeekHarness,
    CcSwitchCodex,
    CcSwitchClaude,
}

internal sealed class ConfigPlan
{
    /// <summary>
    /// The 8 MiB cap also keeps the (int) cast of the stream length in Read within range.
    /// </summary>
    private const int MaxConfigBytes = 8 * 1024 * 1024;
    private readonly byte[]? previous;
    private readonly byte[] updated;

    public string FilePath { get; }
    public bool HasBackup => previous is not null;
    /// <summary>
    /// A file that did not exist counts as changed, whatever the new content is.
    /// </summary>
    public bool IsUnchanged => previous is not null && previous.AsSpan().SequenceEqual(updated);

    private ConfigPlan(string path, byte[]? previous, byte[] updated)
    {
        FilePath = path;
        this.previous = previous;
        this.updated = updated;
    }

    internal static string ReadText(byte[]? content)
    {
        if (content is null) return "";
        // Drops a leading 3-byte UTF-8 BOM before decoding; invalid bytes throw because Utf8 is
        // strict.
        return Utf8.GetString(content.AsSpan().StartsWith(Encoding.UTF8.GetPreamble())
            ? content.AsSpan(3) : content);
    }
    internal static ConfigPlan FromText(string path, byte[]? previous, string updated) => new(path, previous, Utf8.GetBytes(updated));

    public static ConfigPlan Create(string path, Target target, Access access, string model) =>
        Create(path, target, access, ModelSelection.Single(model));

    public static ConfigPlan Create(string path, Target target, Access access, ModelSelection selection)
    {
        var previous = Read(path);
        try
        {
            JsonNode? root = null;
            // An empty or whitespace-only WorkBuddy file is merged as if absent, instead of
            // failing as bad JSON.
            if (previous is not null && !(target == Target.WorkBuddy && string.IsNullOrWhiteSpace(ReadText(previous))))
            {
                var span = previous.AsSpan();
                if (span.StartsWith(Encoding.UTF8.GetPreamble())) span = span[3..];
                using var document = JsonDocument.Parse(Utf8.GetString(span));
                // Duplicate keys are checked on the parsed document before it becomes a mutable
                // node, so an ambiguous file is refused rather than silently collapsed.
                CheckDuplicates(document.RootElement);
                root = JsonNode.Parse(document.RootElement.GetRawText()) ?? throw new SetupException("现有配置为 JSON null；为避免覆盖，未修改文件。");
            }
            JsonNode updated;
            // Only a ZCodeDesktop file named config.json goes through DesktopSetup; other
            // ZCodeDesktop paths use the generic merge.
            if (target == Target.ZCodeDesktop && Path.GetFileName(path) == "config.json")
            {
                if ((root ?? new JsonObject()) is not JsonObject desktop)
                    throw new SetupException("ZCode 桌面配置不是 JSON 对象；未修改文件。");
                DesktopSetup.MergeZCode(desktop, access, selection, false, false);
                updated = desktop;
            }
            else
                updated = Setup.MergeDocument(root, target, access, selection);
            return new ConfigPlan(path, previous, Utf8.GetBytes(Setup.Format(updated) + "\n"));
        }
        catch (Exception ex) when (ex is JsonException or DecoderFallbackException)
        {
            throw new SetupException("现有配置不是有效的 UTF-8 JSON；为避免覆盖，未修改文件。");
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively; names are compared ordinally, so keys differing only
    /// in case are both kept.
    /// </summary>
    internal static void CheckDuplicates(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name)) throw new SetupException("现有配置含重复字段；为避免覆盖，未修改文件。");
                CheckDuplicates(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) CheckDuplicates(item);
    }

    internal static byte[]? Read(string path)
    {
        try
        {
            // A missing file makes GetAttributes throw FileNotFoundException, which the catch
            // below turns into null.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new SetupException("配置文件是链接，未写入。请在目标应用中手动配置。");
            using var input = File.OpenRead(path);
            if (input.Length > MaxConfigBytes) throw new SetupException("现有配置文件过大，未写入。");
            var content = new byte[(int)input.Length];
            input.ReadExactly(content);
            return content;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    internal void Rollback(string? backup)
    {
        if (IsUnchanged) return;
        var current = Read(FilePath);
        // The file is restored only when it still holds exactly the bytes Apply wrote, so later
        // edits by someone else are never overwritten.
        if (current is null || !current.AsSpan().SequenceEqual(updated))
            throw new SetupException("目标文件已改变，不能自动恢复。");
        // A file that was newly created is deleted; otherwise the backup is swapped back into
        // place.
        if (previous is null) File.Delete(FilePath);
        else if (backup is not null) File.Replace(backup, FilePath, null);
        else throw new SetupException("未找到原始备份。");
    }

    public string? Apply()
    {
        // Even when nothing changes, the file is reread so that a concurrent edit is still
        // reported; null means no backup was made.
        if (IsUnchanged)
        {
            var current = Read(FilePath);
            if (current is not null && current.AsSpan().SequenceEqual(previous)) return null;
            throw new SetupException("配置文件在读取后发生变化，未写入。请关闭目标应用并重试。");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var token = Guid.NewGuid().ToString("N");
        var temp = FilePath + ".bradenia-" + token + ".tmp";
        try
        {
            // CreateNew fails on a name collision instead of truncating, and Flush(true) puts the
            // data on disk before the swap.
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(updated);
                output.Flush(true);
            }
            var current = Read(FilePath);
            // Both presence and content must match the earlier read, for example a file that
            // appeared after a preview of a new file.
            if ((current is null) != (previous is null) ||
                current is not null && !current.AsSpan().SequenceEqual(previous))
                throw new SetupException("预览后配置文件发生变化，未写入。请关闭目标应用并重新预览。");
            if (previous is null)
            {
                // Move does not overwrite, so a file created after the check makes this throw
                // instead of being replaced.
                File.Move(temp, FilePath);
                return null;
            }
            var backup = FilePath + $".bradenia-{DateTime.Now:yyyyMMdd-HHmmss}-{token[..8]}.bak";
            File.Replace(temp, FilePath, backup);
            return backup;
        }
        finally
        {
            // After a successful Move or Replace the temp file is gone; this only cleans up after
            // a failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
    /// <summary>
    /// throwOnInvalidBytes is true, so bad UTF-8 raises DecoderFallbackException, which Create
    /// catches.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}
