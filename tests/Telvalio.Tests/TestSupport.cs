/*
 * Supplies the shared test plumbing: a routed HTTP handler, in-memory token and key-value stores,
 * and server data in the backend's shapes. FakeBackend is handed to an HttpClient inside
 * ApiClient, so every API call is answered in-process and logged in Calls and Bodies at the same
 * index. Count and MainViewModelTests' Provisioned helper read that log. Replies use an {ok, data}
 * envelope or {ok: false, error: {code, message}}.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Telvalio.App.Localization;
using Telvalio.Core.Api;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Config;
using Telvalio.Core.Storage;

namespace Telvalio.Tests;

/// <summary>The backend as routes: "METHOD /path" → response; every request is recorded.</summary>
public sealed class FakeBackend : HttpMessageHandler
{
    /// <summary>
    /// Keys are the exact "METHOD /path" strings; the indexer in On means registering a route again
    /// replaces its handler.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, string?, HttpResponseMessage>> _routes = new();

    public List<string> Calls { get; } = new();
    public List<string?> Bodies { get; } = new();

    /// <summary>
    /// Returns the backend itself so route registrations chain.
    /// </summary>
    public FakeBackend On(string route, Func<HttpRequestMessage, string?, HttpResponseMessage> handler)
    {
        _routes[route] = handler;
        return this;
    }

    /// <summary>
    /// For handlers that need neither the request nor its body.
    /// </summary>
    public FakeBackend On(string route, Func<HttpResponseMessage> handler) => On(route, (_, _) => handler());

    public int Count(string route) => Calls.Count(c => c == route);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before recording, and it is null for requests without content such as
        // GETs.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        var route = request.Method + " " + request.RequestUri!.AbsolutePath;
        // Adding to both lists under one lock keeps them the same length and aligned even when
        // requests overlap.
        lock (Calls)
        {
            Calls.Add(route);
            Bodies.Add(body);
        }
        // A route with no handler gets 404 NOT_FOUND naming the route, so a missing registration
        // shows up in the error.
        return _routes.TryGetValue(route, out var handler)
            ? handler(request, body)
            : Error(404, "NOT_FOUND", "no route " + route);
    }

    /// <summary>
    /// Example: Ok(new { x = 1 }) sends {"ok":true,"data":{"x":1}} with status 200.
    /// </summary>
    public static HttpResponseMessage Ok(object data) => Json(200, new { ok = true, data });

    public static HttpResponseMessage Error(int status, string code, string message) =>
        Json(status, new { ok = false, error = new { code, message } });

    /// <summary>
    /// Default serializer options keep property names as declared, so the lower-case anonymous
    /// members give lower-case JSON keys.
    /// </summary>
    public static HttpResponseMessage Json(int status, object payload) =>
        new((HttpStatusCode)status)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
}

/// <summary>
/// Values is public so tests can copy entries between stores or inspect them; Get on a missing key
/// gives null, and Remove of one does nothing.
/// </summary>
public sealed class MemoryKeyValueStore : IKeyValueStore
{
    public Dictionary<string, string> Values { get; } = new();
    public string? Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, string value) => Values[key] = value;
    public void Remove(string key) => Values.Remove(key);
}

/// <summary>
/// IsLoggedIn rests on the refresh token alone, so a store holding an expired access token still
/// counts as signed in.
/// </summary>
public sealed class MemoryTokenStore : ITokenStore
{
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public bool IsLoggedIn => RefreshToken is not null;

    public void SaveTokens(string accessToken, string refreshToken)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
    }

    public void Clear() => AccessToken = RefreshToken = null;
}

/// <summary>Server data in the shapes the backend sends.</summary>
public static class Fixtures
{
    /// <summary>
    /// Requests never leave FakeBackend, and routing drops the host, so only the address's form
    /// matters.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:5099";

    /// <summary>A JWT whose payload carries only exp, seconds from now.</summary>
    public static string Jwt(long expiresInSeconds)
    {
        // exp is the current Unix time plus the offset; Jwt(-60) expired a minute ago and
        // Jwt(3600) lasts an hour.
        var payload = "{\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiresInSeconds) + "}";
        // Base64url: padding removed, + and / replaced by - and _.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The payload sits between a fixed header segment and a literal signature segment.
        return "eyJhbGciOiJIUzI1NiJ9." + b64 + ".sig";
    }

    /// <summary>
    /// The AppSettings second argument is empty, and error texts come from LocalizedErrorMessages.
    /// </summary>
    public static ApiClient Api(FakeBackend backend, ITokenStore tokens) =>
        new(new HttpClient(backend), tokens, new AppSettings(BaseUrl, ""), new LocalizedErrorMessages());

    /// <summary>
    /// A valid hour-long access token plus a refresh token, so no refresh is needed.
    /// </summary>
    public static MemoryTokenStore SignedIn()
    {
        var tokens = new MemoryTokenStore();
        tokens.SaveTokens(Jwt(3600), "refresh-1");
        return tokens;
    }

    /// <summary>
    /// By default VPN use is allowed with no blocked reason; 1024 of 4096 package bytes are used.
    /// </summary>
    public static BootstrapResponse Bootstrap(bool canUseVpn = true, string? blockedReason = null) => new()
    {
        User = new BootstrapUser { Email = "anna@example.com", Status = "active" },
        Entitlement = new BootstrapEntitlement { PlanName = "Pro", HasPackage = true, UsedBytes = 1024, PackageBytes = 4096 },
        Access = new BootstrapAccess { CanUseVpn = canUseVpn, BlockedReason = blockedReason },
        Actions = new BootstrapActions { RechargeUrl = "https://example.com/recharge" },
    };

    /// <summary>
    /// Sort orders differ from declaration order: Germany (1) sorts before Italy (2) in Europe.
    /// Japan has only an OpenVPN option and it is the only China one, so Japan has no WireGuard
    /// server.
    /// </summary>
    public static MobileVpnCatalogResponse Catalog() => new()
    {
        Version = "7",
        Continents =
        {
            new MobileCatalogContinentDto { Id = "eu", Name = "Europe", SortOrder = 1 },
            new MobileCatalogContinentDto { Id = "as", Name = "Asia", SortOrder = 2 },
        },
        Countries =
        {
            new MobileCatalogCountryDto { Id = "it", Name = "Italy", Flag = "IT", ContinentId = "eu", SortOrder = 2 },
            new MobileCatalogCountryDto { Id = "de", Name = "Germany", Flag = "DE", ContinentId = "eu", SortOrder = 1 },
            new MobileCatalogCountryDto { Id = "jp", Name = "Japan", Flag = "JP", ContinentId = "as", SortOrder = 3 },
        },
        Options =
        {
            Option("it-wg-1", "it", "WIREGUARD", 1),
            Option("it-wg-2", "it", "WIREGUARD", 2),
            Option("de-wg-1", "de", "WIREGUARD", 3),
            Option("it-ovpn-1", "it", "OPENVPN", 4),
            Option("jp-ovpn-cn", "jp", "OPENVPN", 5, china: true),
        },
    };

    /// <summary>
    /// The flag is the upper-cased country id, and the label is the option id.
    /// </summary>
    private static MobileCatalogOptionDto Option(string id, string country, string protocol, int sort, bool china = false) =>
        new() { Id = id, CountryId = country, Protocol = protocol, Flag = country.ToUpperInvariant(), DisplayLabel = id, SortOrder = sort, OpenVpnChina = china };

    public static object WireGuardConfig(string endpoint = "203.0.113.7:51820") => new
    {
        @interface = new { privateKey = "cHJpdmF0ZQ==", address = "10.8.0.2/32", dns = new[] { "1.1.1.1" } },
        peer = new { publicKey = "cHVibGlj", endpoint, allowedIPs = new[] { "0.0.0.0/0" } },
    };

    /// <summary>
    /// Remote on UDP 1194; the China test expects this line rewritten to 443 tcp.
    /// </summary>
    public const string Ovpn = "client\ndev tun\nproto udp\nremote vpn.example.com 1194 udp\n";

    /// <summary>The folder of Telvalio.sln, where stubs/ lies.</summary>
    public static string RepoRoot()
    {
        // Walks up from the test binaries' folder until a folder holds Telvalio.sln.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Telvalio.sln"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string TempDir()
    {
        // The "N" format gives 32 hex digits without dashes, so every call gets a new folder.
        var dir = Path.Combine(Path.GetTempPath(), "telvalio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
