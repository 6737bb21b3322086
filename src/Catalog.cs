/*
 * Fetches the model list from an OpenAI-style /models endpoint using a bearer key and turns it
 * into CatalogModel entries for a text-filtered picker. CreateClient builds the HttpClient meant
 * for LoadAsync. LoadAsync turns error statuses and malformed JSON into SetupException, and Filter
 * then works on the returned array offline.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BradeNia.AgentSetup;

internal sealed record CatalogModel(string Id, string DisplayName)
{
    /// <summary>
    /// Id "m1" with DisplayName "M1" shows just "m1". With "Fast" it shows "m1  ·  Fast".
    /// </summary>
    public override string ToString() => DisplayName.Length == 0
        || DisplayName.Equals(Id, StringComparison.OrdinalIgnoreCase)
            ? Id : Id + "  ·  " + DisplayName;
}

internal static class Catalog
{
    /// <summary>
    /// The prefix match ignores case, so "DeepSeek-V3" also counts.
    /// </summary>
    public static bool IsDeepSeek(string id) => id.StartsWith("deepseek-", StringComparison.OrdinalIgnoreCase);

    public static CatalogModel[] Filter(IEnumerable<CatalogModel> models, bool deepSeekOnly, string query)
    {
        // A null separator splits on whitespace. An empty query yields no terms, so every model
        // passes the text test.
        var terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // A model passes only when every term appears in its Id or DisplayName. For example, the
        // query "deep chat" keeps "deepseek-chat" because both terms occur in the Id.
        return models.Where(model => (!deepSeekOnly || IsDeepSeek(model.Id)) &&
                terms.All(term => model.Id.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    model.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    public static async Task<CatalogModel[]> LoadAsync(HttpClient http, Access access, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, access.OpenAiBase + "/models");
        request.Headers.Authorization = new("Bearer", access.Key);
        using var response = await http.SendAsync(request, cancellationToken);
        // With the client from CreateClient, a 3xx arrives here as a response because redirects
        // are not followed, so the Authorization header is never resent to another host.
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => "鉴权失败（401）。请确认粘贴的是完整、有效的 Key。",
                HttpStatusCode.Forbidden => "访问被拒绝（403）。请检查 Key 状态和 IP 白名单。",
                HttpStatusCode.PaymentRequired => "无法读取模型（402）。请检查 Key 的额度限制。",
                (HttpStatusCode)429 => "请求过于频繁（429），请稍后再试。",
                var status when (int)status is >= 300 and < 400 =>
                    "API 地址返回了重定向。为保护 Key，本工具未跟随跳转。",
                _ => $"获取模型失败（HTTP {(int)response.StatusCode}）。"
            };
            throw new SetupException(message);
        }
        try
        {
            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            using var document = JsonDocument.Parse(content);
            // A root that is not an object, or that lacks an array "data", raises JsonException so
            // it shares the parse-error message below.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                throw new JsonException();
            // Rows that are not objects or lack a string id are skipped silently. DistinctBy keeps
            // the first row for each id. Ordering by the negated check puts deepseek ids first,
            // because false sorts before true, then ordinal by id.
            return data.EnumerateArray().Where(row =>
                    row.ValueKind == JsonValueKind.Object &&
                    row.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                .Select(row => new CatalogModel(row.GetProperty("id").GetString()!, DisplayName(row)))
                .Where(model => Setup.IsModel(model.Id))
                .DistinctBy(model => model.Id, StringComparer.Ordinal)
                .OrderBy(model => !IsDeepSeek(model.Id)).ThenBy(model => model.Id, StringComparer.Ordinal)
                .ToArray();
        }
        catch (JsonException)
        {
            throw new SetupException("API 没有返回有效的模型列表，请核对控制台地址。");
        }
    }

    // 只接受显示文本；模型 ID 仍是唯一可写入配置的值。
    private static string DisplayName(JsonElement row)
    {
        // Control characters are dropped and the text is capped at 120 characters before trimming.
        // A missing or non-string name gives "", which ToString shows as the bare Id.
        return row.TryGetProperty("display_name", out var name) &&
            name.ValueKind == JsonValueKind.String
                ? new string((name.GetString() ?? "")
                    .Where(ch => !char.IsControl(ch)).Take(120).ToArray()).Trim()
                : "";
    }

    public static HttpClient CreateClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        // Exceeding the timeout or the 4 MiB buffer throws from the HTTP call. LoadAsync's
        // JsonException handler does not catch these.
        Timeout = TimeSpan.FromSeconds(15),
        MaxResponseContentBufferSize = 4 * 1024 * 1024
    };
}
