// Stand-in for the BradeNia API, for trying the tool on this machine; not the real service.
// An HTTP CONNECT proxy on 127.0.0.1 that answers the tunnelled TLS itself, on a self-signed
// certificate for the hosts of the keys in api.json, and serves GET /v1/models from that file.
// Usage: dotnet run --project stubs/BradeNiaApi -- <port>
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var api = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "api.json")))!;
var keys = api["keys"]!.AsArray().Select(key => (string)key!).ToArray();
var hosts = keys.Select(HostOf).Distinct().ToArray();

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=BradeNia API stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
foreach (var host in hosts) names.AddDnsName(host);
request.CertificateExtensions.Add(names.Build());
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var pem = Path.Combine(Path.GetTempPath(), "bradenia-api-stand-in.pem");
File.WriteAllText(pem, certificate.ExportCertificatePem());

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Certificate: {pem}");
Console.WriteLine($"Proxy for {string.Join(", ", hosts)} on http://127.0.0.1:{port}");
while (true) _ = Serve(await listener.AcceptTcpClientAsync());

// sk-<brand>-<32 characters> belongs to api.<brand>.bradenia.com, or to api.bradenia.com for the
// brand bradenia; legacy ek-bradenia-… keys belong to api.bradenia.com.
static string HostOf(string key)
{
    var brand = key.StartsWith("sk-") && key.Length > 36 ? key[3..^33] : "bradenia";
    return brand == "bradenia" ? "api.bradenia.com" : $"api.{brand}.bradenia.com";
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        var connect = (await ReadHead(stream))[0].Split(' ');
        var host = connect is ["CONNECT", var target, _] && target.EndsWith(":443") ? target[..^4].ToLowerInvariant() : "";
        if (!hosts.Contains(host))
        {
            await Write(stream, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return;
        }
        await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(certificate);
        var head = await ReadHead(tls);
        var key = head.Skip(1).Select(line => line.Split(':', 2))
            .Where(field => field.Length == 2 && field[0].Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            .Select(field => field[1].Trim()).FirstOrDefault() is { } value && value.StartsWith("Bearer ") ? value[7..].Trim() : "";
        var (status, body) = head[0].Split(' ') is not ["GET", "/v1/models", _]
            ? ("404 Not Found", new JsonObject { ["error"] = "not found" })
            : !keys.Contains(key) || HostOf(key) != host
                ? ("401 Unauthorized", new JsonObject { ["error"] = "invalid api key" })
                : ("200 OK", new JsonObject { ["data"] = api["models"]!.DeepClone() });
        Console.WriteLine($"{host} {head[0]} -> {status}");
        var content = Encoding.UTF8.GetBytes(body.ToJsonString());
        await Write(tls, $"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
        await tls.WriteAsync(content);
    }
    catch (Exception e) when (e is IOException or AuthenticationException)
    {
        Console.WriteLine($"Connection dropped: {e.Message}");
    }
}

// Reads a request head up to its blank line, at most 16 KiB, as lines.
static async Task<string[]> ReadHead(Stream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (head.Count < 16 * 1024 && !(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
    {
        if (await stream.ReadAsync(one) == 0) throw new IOException("closed before the request head ended");
        head.Add(one[0]);
    }
    return Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
}

static Task Write(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
