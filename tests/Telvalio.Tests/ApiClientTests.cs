using System.Net;
using System.Text.Json;
using Telvalio.Core.Api;
using Telvalio.Core.Api.Models;
using Xunit;

namespace Telvalio.Tests;

/// <summary>
/// Every test builds its own backend and token store, so Bodies and request counts start at index
/// zero in each test.
/// </summary>
public class ApiClientTests
{
    [Fact]
    public async Task Login_posts_credentials_without_authorization_and_returns_tokens()
    {
        HttpRequestMessage? seen = null;
        var backend = new FakeBackend().On("POST /api/auth/mobile/login", (req, _) =>
        {
            seen = req;
            return FakeBackend.Ok(new { accessToken = "a1", refreshToken = "r1", user = new { email = "anna@example.com" } });
        });
        var api = Fixtures.Api(backend, new MemoryTokenStore());

        var login = await api.LoginAsync("anna@example.com", "secret", "PC");

        Assert.Equal(("a1", "r1", "anna@example.com"), (login.AccessToken, login.RefreshToken, login.User.Email));
        // Login goes out with no Authorization header. The credentials travel only in the JSON
        // body.
        Assert.Null(seen!.Headers.Authorization);
        using var body = JsonDocument.Parse(backend.Bodies[0]!);
        Assert.Equal("secret", body.RootElement.GetProperty("password").GetString());
        // The platform field is fixed by the client; the "PC" argument does not set it.
        Assert.Equal("windows", body.RootElement.GetProperty("platform").GetString());
    }

    [Fact]
    public async Task Authenticated_calls_read_bootstrap_catalog_load_provision_and_change_password()
    {
        var tokens = Fixtures.SignedIn();
        string? bearer = null;
        var backend = new FakeBackend()
            .On("GET /api/mobile/bootstrap", (req, _) =>
            {
                bearer = req.Headers.Authorization?.Parameter;
                return FakeBackend.Ok(Fixtures.Bootstrap(canUseVpn: false, blockedReason: "NO_PLAN"));
            })
            .On("GET /api/mobile/vpn/catalog", () => FakeBackend.Ok(Fixtures.Catalog()))
            .On("GET /api/mobile/vpn/server-load", () => FakeBackend.Ok(new { loads = new { it_wg = 40 }, available = new[] { "it_wg" } }))
            .On("POST /api/mobile/vpn/provision", () => FakeBackend.Ok(new { config = Fixtures.WireGuardConfig() }))
            .On("POST /api/me/change-password", () => FakeBackend.Ok(new { changed = true }));
        var api = Fixtures.Api(backend, tokens);

        var bootstrap = await api.BootstrapAsync();
        var catalog = await api.VpnCatalogAsync();
        var load = await api.ServerLoadAsync();
        var prov = await api.ProvisionAsync("standard", "WIREGUARD", "it-wg-1");
        await api.ChangePasswordAsync("old", "new");

        Assert.Equal(tokens.AccessToken, bearer);
        // PackageBytes is nullable. Value throws if the bootstrap parse drops it.
        Assert.Equal(("NO_PLAN", "Pro", 4096L), (bootstrap.Access.BlockedReason, bootstrap.Entitlement.PlanName, bootstrap.Entitlement.PackageBytes!.Value));
        Assert.Equal(5, catalog.Options.Count);
        Assert.Equal(40, load.Loads["it_wg"]);
        Assert.Equal("203.0.113.7:51820", api.ParseWireGuard(prov.Config).Peer.Endpoint);
        // Bodies follow call order: 3 is provision and 4 is change-password. Adding a call before
        // them shifts these indices.
        Assert.Contains("\"option\":\"it-wg-1\"", backend.Bodies[3]);
        Assert.Contains("\"newPassword\":\"new\"", backend.Bodies[4]);
    }

    [Fact]
    public async Task Translations_modified_then_304_gives_unchanged_with_the_new_etag()
    {
        var calls = 0;
        string? ifNoneMatch = null;
        var backend = new FakeBackend().On("GET /api/mobile/v1/translations", (req, _) =>
        {
            calls++;
            ifNoneMatch = req.Headers.TryGetValues("If-None-Match", out var v) ? v.Single() : null;
            var resp = calls == 1
                ? FakeBackend.Ok(new { bundle = new { revision = "r1", entries = new { hello = new { en = "Hello" } } } })
                : new HttpResponseMessage(HttpStatusCode.NotModified);
            // The ETag differs between the two responses. This shows the 304 result reports the
            // server's new tag ("e2") rather than echoing the one sent ("e1").
            resp.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue(calls == 1 ? "\"e1\"" : "\"e2\"");
            resp.Headers.Add("X-Content-Revision", "r" + calls);
            return resp;
        });
        var api = Fixtures.Api(backend, Fixtures.SignedIn());

        var first = await api.GetTranslationsAsync(locale: "it");
        var second = await api.GetTranslationsAsync(locale: "it", etag: first.Etag);

        Assert.True(first.IsModified);
        Assert.Equal("Hello", first.Bundle!.Entries["hello"]!["en"]);
        Assert.False(second.IsModified);
        // The second request sends the first ETag verbatim, quotes included.
        Assert.Equal(("\"e1\"", "\"e2\"", "r2"), (ifNoneMatch, second.Etag, second.Revision));
    }

    [Fact]
    public async Task Unauthenticated_call_is_refreshed_once_and_retried_with_the_new_token()
    {
        var tokens = Fixtures.SignedIn();
        var fresh = Fixtures.Jwt(7200);
        var backend = new FakeBackend()
            .On("GET /api/mobile/bootstrap", (req, _) => req.Headers.Authorization!.Parameter == fresh
                ? FakeBackend.Ok(Fixtures.Bootstrap())
                : FakeBackend.Error(401, "UNAUTHENTICATED", "expired"))
            .On("POST /api/auth/mobile/refresh", () => FakeBackend.Ok(new { accessToken = fresh, refreshToken = "refresh-2" }));
        var api = Fixtures.Api(backend, tokens);

        var bootstrap = await api.BootstrapAsync();

        Assert.True(bootstrap.Access.CanUseVpn);
        Assert.Equal(1, backend.Count("POST /api/auth/mobile/refresh"));
        Assert.Equal(2, backend.Count("GET /api/mobile/bootstrap"));
        Assert.Equal("refresh-2", tokens.RefreshToken);
        // Bodies[1] is the refresh request, and it must carry the refresh token held before
        // refreshing.
        Assert.Contains("refresh-1", backend.Bodies[1]);
    }

    [Fact]
    public async Task Rejected_refresh_clears_the_store_and_raises_session_expired()
    {
        var tokens = Fixtures.SignedIn();
        var backend = new FakeBackend()
            .On("GET /api/mobile/vpn/catalog", () => FakeBackend.Error(401, "UNAUTHENTICATED", "expired"))
            .On("POST /api/auth/mobile/refresh", () => FakeBackend.Error(401, "INVALID_REFRESH", "used"));
        var api = Fixtures.Api(backend, tokens);

        // A 401 on refresh is not retried. The store is cleared, so the app treats the user as
        // signed out.
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.VpnCatalogAsync());
        Assert.False(tokens.IsLoggedIn);
        Assert.Null(tokens.AccessToken);
    }

    [Fact]
    public async Task Access_token_near_expiry_is_refreshed_before_use_and_a_fresh_one_is_not()
    {
        var tokens = new MemoryTokenStore();
        // Jwt(60) falls inside the refresh margin and Jwt(3600) does not, so only the first
        // EnsureAccessTokenFreshAsync sends a request.
        tokens.SaveTokens(Fixtures.Jwt(60), "refresh-1");
        var backend = new FakeBackend()
            .On("POST /api/auth/mobile/refresh", () => FakeBackend.Ok(new { accessToken = Fixtures.Jwt(3600), refreshToken = "refresh-2" }));
        var api = Fixtures.Api(backend, tokens);

        await api.EnsureAccessTokenFreshAsync();
        await api.EnsureAccessTokenFreshAsync();

        Assert.Equal(1, backend.Count("POST /api/auth/mobile/refresh"));
        Assert.Equal("refresh-2", tokens.RefreshToken);
    }

    [Fact]
    public async Task Error_envelope_and_non_json_5xx_become_api_exception_codes()
    {
        var backend = new FakeBackend()
            .On("POST /api/mobile/vpn/provision", () => FakeBackend.Error(429, "RATE_LIMITED", "Slow down"))
            .On("GET /api/mobile/vpn/server-load", () => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") })
            .On("GET /api/mobile/bootstrap", () => FakeBackend.Json(200, new { ok = false, error = new { code = "MAINTENANCE", message = "Later" } }));
        var api = Fixtures.Api(backend, Fixtures.SignedIn());

        var limited = await Assert.ThrowsAsync<ApiException>(() => api.ProvisionAsync("standard", "WIREGUARD"));
        var gateway = await Assert.ThrowsAsync<ApiException>(() => api.ServerLoadAsync());
        var envelope = await Assert.ThrowsAsync<ApiException>(() => api.BootstrapAsync());

        Assert.Equal(("RATE_LIMITED", "Slow down", 429), (limited.Code, limited.Message, limited.HttpStatus!.Value));
        // A non-JSON error body gives the code "HTTP_" plus the status, and the raw body is kept
        // in ResponseBody.
        Assert.Equal(("HTTP_502", 502), (gateway.Code, gateway.HttpStatus!.Value));
        Assert.Contains("bad gateway", gateway.ResponseBody);
        Assert.Equal(("MAINTENANCE", "Later"), (envelope.Code, envelope.Message));
        // An error envelope inside a 200 response leaves HttpStatus null.
        Assert.Null(envelope.HttpStatus);
    }

    [Fact]
    public async Task Unreachable_server_is_a_network_error()
    {
        // The client is built directly so the handler can throw before any response exists.
        var api = new ApiClient(new HttpClient(new ThrowingHandler()), Fixtures.SignedIn(),
            new Telvalio.Core.Config.AppSettings(Fixtures.BaseUrl, ""), new Telvalio.App.Localization.LocalizedErrorMessages());

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("a@b.co", "x", null));

        // HttpRequestException becomes NETWORK_ERROR with no HTTP status.
        Assert.Equal("NETWORK_ERROR", ex.Code);
        Assert.Null(ex.HttpStatus);
    }

    private sealed class ThrowingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("connection refused");
    }
}
