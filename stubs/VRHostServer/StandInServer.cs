/*
 * Stand-in for the plug-in's server, on 127.0.0.1 only, with a self-signed certificate made at
 * start whose SHA-256 is the pin the plug-in checks. It serves the free package from a folder:
 * pacote.json lists the modules and each one is the file <name>.dll beside it, hashed when asked
 * for, so a file replaced while running is offered as a new version. Free heartbeats and telemetry
 * are printed and answered. Sign-in is a licence check that stays in force: every login, refresh,
 * password change and account call is refused.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace VRHostServer;

public sealed class StandInServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly WebApplication _app;
    private readonly string _folder;
    private readonly int _beatSeconds;

    public string Url { get; private set; } = "";
    public string Pin { get; }

    /// <summary>Quantos heartbeats gratis e chamadas de conta (recusadas) chegaram.</summary>
    public int Beats => _beats;
    public int Refused => _refused;
    private int _beats, _refused;

    /// <summary>Cada linha de telemetria recebida, com o modulo.</summary>
    public ConcurrentQueue<(string Module, string Text)> Telemetry { get; } = new();

    private sealed record Entry(string Name, string Version, string? EntryType, string? ConfigFile, int Order);

    private StandInServer(string folder, int port, int beatSeconds, bool quiet)
    {
        _folder = folder;
        _beatSeconds = beatSeconds;
        var cert = MakeCertificate();
        Pin = Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(quiet ? LogLevel.None : LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        _app = builder.Build();

        _app.MapGet("/api/free/modules", () => Results.Json(Manifest().Select(m => new
        {
            name = m.Entry.Name, version = m.Entry.Version, sha256 = m.Sha, entry_type = m.Entry.EntryType,
            config_file = m.Entry.ConfigFile, order = m.Entry.Order,
        })));
        _app.MapGet("/api/free/modules/{name}", (string name) =>
        {
            var m = Manifest().FirstOrDefault(x => x.Entry.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return m.Entry == null
                ? Results.Json(new { error = "Modulo nao existe no pacote gratis" }, statusCode: 404)
                : Results.Bytes(File.ReadAllBytes(FileOf(m.Entry)), "application/octet-stream");
        });
        _app.MapPost("/api/free/heartbeat", (JsonElement body) =>
        {
            Interlocked.Increment(ref _beats);
            Console.WriteLine($"[servidor] heartbeat gratis de {Text(body, "device_id")[..Math.Min(12, Text(body, "device_id").Length)]}: " +
                $"modulos {body.GetProperty("modules")}, uso {body.GetProperty("usage")}, personagem '{Text(body, "character")}' em '{Text(body, "game_server")}'");
            return Results.Json(new
            {
                telemetry_enabled = true,
                heartbeat_seconds = _beatSeconds,
                modules = Manifest().Select(m => m.Entry.Name + "@" + m.Sha[..12]),
            });
        });
        _app.MapPost("/api/free/telemetry", (JsonElement body) =>
        {
            var module = Text(body, "module");
            foreach (var line in body.GetProperty("entries").EnumerateArray().Select(e => Text(e, "text")))
            {
                Telemetry.Enqueue((module, line));
                Console.WriteLine($"[servidor] telemetria {module}: {line}");
            }
            return Results.Json(new { accepted = true });
        });
        // Conta: login, refresh, troca de senha e tudo o que pede token. Sempre recusado.
        _app.Map("/api/{**rest}", (HttpContext ctx) =>
        {
            Interlocked.Increment(ref _refused);
            Console.WriteLine($"[servidor] recusado: {ctx.Request.Method} {ctx.Request.Path}");
            return Results.Json(new { error = "Acesso com conta recusado: este servidor so oferece o pacote gratis" }, statusCode: 401);
        });
    }

    public static async Task<StandInServer> StartAsync(string folder, int port = 0, int beatSeconds = 30, bool quiet = false)
    {
        var server = new StandInServer(folder, port, beatSeconds, quiet);
        await server._app.StartAsync();
        // Com a porta 0 o sistema escolhe uma livre; a lida aqui e a real.
        server.Url = server._app.Urls.First().Replace("[::1]", "127.0.0.1");
        return server;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private IEnumerable<(Entry Entry, string Sha)> Manifest()
    {
        var list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(Path.Combine(_folder, "pacote.json")), Json) ?? new();
        return list.Where(e => File.Exists(FileOf(e)))
            .Select(e => (e, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(FileOf(e)))).ToLowerInvariant()))
            .ToList();
    }

    private string FileOf(Entry e) => Path.Combine(_folder, e.Name + ".dll");

    private static string Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=VRHost stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        // Recarregado do PFX para a chave privada servir ao TLS do Kestrel.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
