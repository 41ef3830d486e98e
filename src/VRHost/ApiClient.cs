/*
 * Talks to the VRHost server over HTTPS with JSON in snake_case. Every call sends the account
 * token, when one is set, as a bearer header. The server certificate is accepted when its SHA-256
 * matches one of the comma-separated pins of CertPin; with no pins, normal CA validation applies.
 * Every failure becomes an ApiException with the HTTP status (0 when no answer came), whether
 * trying again is useless, and a message fit for the status line.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace VRHost;

internal sealed class ApiException : Exception
{
    /// <summary>Status HTTP da resposta; 0 quando o servidor nem respondeu.</summary>
    internal int Status { get; }
    /// <summary>
    /// Set for 4xx answers other than 408 and 429: the same request would be refused again.
    /// </summary>
    internal bool Fatal { get; }

    internal ApiException(int status, bool fatal, string message) : base(message)
    {
        Status = status;
        Fatal = fatal;
    }
}

/// <summary>Um modulo do manifesto: o que baixar, o hash esperado e como iniciar.</summary>
internal sealed class ModuleInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Null or empty for a library, which is only loaded.</summary>
    public string? EntryType { get; set; }
    public string? ConfigFile { get; set; }
    public int Order { get; set; }
}

internal sealed class LoginResponse
{
    public string Token { get; set; } = "";
    public string? RefreshToken { get; set; }
    public bool MustChangePassword { get; set; }
    public string User { get; set; } = "";
    public bool IsAdmin { get; set; }
    public DateTime? AccountExpiresAt { get; set; }
    public int HeartbeatSeconds { get; set; } = 60;
    public List<ModuleInfo> Modules { get; set; } = new();
}

internal sealed class BeatResponse
{
    public bool TelemetryEnabled { get; set; }
    public int HeartbeatSeconds { get; set; } = 60;
    /// <summary>Modulos em vigor, cada um como nome@12 primeiros caracteres do sha.</summary>
    public List<string> Modules { get; set; } = new();
}

internal sealed class TelemetryResponse
{
    public bool Accepted { get; set; }
}

internal sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;

    internal string? Token { get; set; }

    internal ApiClient(string url, string certPins)
    {
        var pins = (certPins ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var handler = new SocketsHttpHandler();
        // Com pin, so o certificado de hash igual passa, mesmo autoassinado ou com outro nome.
        if (pins.Length > 0)
            handler.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert != null && pins.Contains(cert.GetCertHashString(HashAlgorithmName.SHA256), StringComparer.OrdinalIgnoreCase);
        _http = new HttpClient(handler) { BaseAddress = new Uri(url.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    internal Task<LoginResponse> Login(string user, string pass, bool remember)
        => Send<LoginResponse>(HttpMethod.Post, "api/auth/login", new { username = user, password = pass, remember, hwid = Hwid.Value });

    internal Task<LoginResponse> Refresh(string refreshToken)
        => Send<LoginResponse>(HttpMethod.Post, "api/auth/refresh", new { refresh_token = refreshToken, hwid = Hwid.Value });

    internal Task<LoginResponse> ChangePassword(string oldPass, string newPass)
        => Send<LoginResponse>(HttpMethod.Post, "api/auth/password", new { old_password = oldPass, new_password = newPass });

    internal async Task Logout() => await Send(HttpMethod.Post, "api/auth/logout", null).ConfigureAwait(false);

    internal Task<List<ModuleInfo>> Manifest() => Send<List<ModuleInfo>>(HttpMethod.Get, "api/modules", null);

    internal Task<List<ModuleInfo>> FreeManifest() => Send<List<ModuleInfo>>(HttpMethod.Get, "api/free/modules", null);

    internal Task<byte[]> Module(string name) => Send(HttpMethod.Get, "api/modules/" + Uri.EscapeDataString(name), null);

    internal Task<byte[]> FreeModule(string name) => Send(HttpMethod.Get, "api/free/modules/" + Uri.EscapeDataString(name), null);

    internal Task<BeatResponse> Beat(object body) => Send<BeatResponse>(HttpMethod.Post, "api/heartbeat", body);

    internal Task<BeatResponse> FreeBeat(object body) => Send<BeatResponse>(HttpMethod.Post, "api/free/heartbeat", body);

    internal Task<TelemetryResponse> Telemetry(object body) => Send<TelemetryResponse>(HttpMethod.Post, "api/telemetry", body);

    internal Task<TelemetryResponse> FreeTelemetry(object body) => Send<TelemetryResponse>(HttpMethod.Post, "api/free/telemetry", body);

    private async Task<T> Send<T>(HttpMethod method, string path, object? body)
    {
        var data = await Send(method, path, body).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(data, Json) ?? throw new JsonException("vazio");
        }
        catch (JsonException)
        {
            throw new ApiException(200, false, "Resposta invalida do servidor");
        }
    }

    private async Task<byte[]> Send(HttpMethod method, string path, object? body)
    {
        using var req = new HttpRequestMessage(method, path);
        if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        HttpResponseMessage res;
        byte[] data;
        try
        {
            res = await _http.SendAsync(req).ConfigureAwait(false);
            data = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new ApiException(0, false, "Servidor indisponivel: " + (e.InnerException?.Message ?? e.Message));
        }
        using (res)
        {
            if (res.IsSuccessStatusCode) return data;
            // O servidor explica a recusa em {"error": "..."}; sem isso fica o status.
            string message = $"Servidor respondeu {(int)res.StatusCode}";
            try
            {
                if (JsonSerializer.Deserialize<JsonElement>(data).TryGetProperty("error", out var err) && err.GetString() is { Length: > 0 } text)
                    message = text;
            }
            catch (JsonException) { }
            int status = (int)res.StatusCode;
            throw new ApiException(status, status >= 400 && status < 500 && status != 408 && status != 429, message);
        }
    }
}
