/*
 * Each test class derives from this, so every test runs with a new folder under the temp path as
 * its home. xUnit disposes the instance after the test, which deletes that folder with everything
 * in it. The static access and selection match what the window passes to the setup calls, and the
 * SQL helpers work on the CC Switch database inside that home.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace BradeNia.AgentSetup.Tests;

/// <summary>
/// A temporary home folder for each test, the inputs the window builds, and the CC Switch database
/// made from stubs/cc-switch.sql.
/// </summary>
public abstract class HomeTest : IDisposable
{
    /// <summary>
    /// A key of brand acme with a 32-character tail, matching the acme host.
    /// </summary>
    internal static readonly Access Acme = Access.From("https://api.acme.bradenia.com", "sk-acme-" + new string('k', 32));
    /// <summary>
    /// Ticks deepseek-chat and glm-4.6 with glm-4.6 as the default, so its Ids put glm-4.6 first.
    /// </summary>
    internal static readonly ModelSelection Two = new(["deepseek-chat", "glm-4.6"], "glm-4.6");

    /// <summary>
    /// A new GUID for each instance keeps tests that run in parallel in separate folders.
    /// </summary>
    protected readonly string Home =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-setup-" + Guid.NewGuid().ToString("N"))).FullName;

    protected string PathOf(params string[] parts) => Path.Combine([Home, .. parts]);

    /// <summary>
    /// Creates the parent folders first and returns the path, so callers can pass the call on as an
    /// argument.
    /// </summary>
    protected string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    protected static JsonNode ReadJson(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    protected string CcSwitchDb()
    {
        Directory.CreateDirectory(PathOf(".cc-switch"));
        // Running the script through Sql creates .cc-switch/cc-switch.db in this home.
        Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cc-switch.sql")));
        return PathOf(".cc-switch", "cc-switch.db");
    }

    /// <summary>
    /// The values are bound in order as $p0, $p1 and so on; the result is the first column of the
    /// first row, or null. Pooling is off so that disposing the connection releases the file,
    /// letting the code under test open it and Dispose delete it.
    /// </summary>
    protected object? Sql(string sql, params object[] values)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = PathOf(".cc-switch", "cc-switch.db"), Pooling = false
        }.ToString());
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$p" + i, values[i]);
        return command.ExecuteScalar();
    }

    public void Dispose() => Directory.Delete(Home, true);
}

/// <summary>
/// Answers every request with one status and body, and keeps the request.
/// </summary>
internal sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
{
    public HttpRequestMessage? Request { get; private set; }

    /// <summary>
    /// Records the request and returns the fixed status and body whatever was asked.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        Request = request;
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
