/*
 * Wraps the account and VPN JSON endpoints behind typed async methods, keeping the bearer token
 * and its refresh in one place. A public method builds a request model and passes it to
 * GetAuthAsync, PostAuthAsync or PostPublicAsync, which build a fresh HttpRequestMessage and hand
 * it to SendAsync. SendAsync maps transport failures to NETWORK_TIMEOUT or NETWORK_ERROR, maps
 * non-2xx replies to the server's error code or HTTP_<status>, unwraps the ok/data/error envelope
 * and deserializes data into the requested type. Authenticated calls go through
 * WithAuthRetryAsync, which answers one UNAUTHENTICATED failure with a token refresh and a single
 * replay. Every refresh runs while holding the one-slot _refreshLock, so only one exchange of the
 * refresh token is in flight at a time. Translations use their own send path so they can make
 * conditional requests and handle 304 replies.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Config;
using Telvalio.Core.Storage;

namespace Telvalio.Core.Api;

/// <summary>
/// Instances carry no per-request state beyond the token store, so one client can serve concurrent
/// calls; only refreshes are serialized.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here; every request goes through this instance.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ITokenStore _tokenStore;
    private readonly AppSettings _settings;
    private readonly IErrorMessageProvider _errors;
    /// <summary>
    /// Used as an async mutex around RefreshInternalAsync. SemaphoreSlim is not reentrant, so code
    /// already holding it must call RefreshInternalAsync directly and never RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// A caller can pass a fixed clock to control refresh-window decisions; otherwise the system
    /// UTC clock is used.
    /// </summary>
    private readonly IJwtClock _clock;

    public ApiClient(
        HttpClient http,
        ITokenStore tokenStore,
        AppSettings settings,
        IErrorMessageProvider errors,
        IJwtClock? clock = null)
    {
        // Each dependency is checked up front, so a missing one fails at construction rather than
        // on the first request.
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _errors = errors ?? throw new ArgumentNullException(nameof(errors));
        _clock = clock ?? new SystemJwtClock();
    }

    /// <summary>
    /// Sends no Authorization header and does not write the returned tokens anywhere; the caller
    /// must store them before any authenticated call, or AddAuth throws UNAUTHENTICATED.
    /// </summary>
    public Task<LoginResponse> LoginAsync(
        string email,
        string password,
        string? deviceName,
        CancellationToken ct = default)
    {
        // Platform is set explicitly to the same value the model already defaults to.
        var body = new LoginRequest
        {
            Email = email,
            Password = password,
            DeviceName = deviceName,
            Platform = "windows",
        };
        return PostPublicAsync<LoginResponse>("/api/auth/mobile/login", body, ct);
    }

    /// <summary>
    /// Refreshes the access token if it is within the buffer window.
    /// Thread-safe; concurrent callers wait for the first to complete.
    /// </summary>
    public async Task EnsureAccessTokenFreshAsync(int withinSec = 180, CancellationToken ct = default)
    {
        // With no session there is nothing to refresh, so this returns quietly instead of
        // throwing.
        if (!_tokenStore.IsLoggedIn)
        {
            return;
        }

        var access = _tokenStore.AccessToken;
        if (access is null)
        {
            return;
        }

        // Example with withinSec 180: a token expiring 120 s from now gives 120 <= 180 and is
        // refreshed, while one expiring 600 s from now is left alone. An unreadable token also
        // counts as due.
        if (!JwtExp.ShouldRefreshWithin(access, withinSec, _clock))
        {
            return;
        }

        // WaitAsync sits outside the try, so a cancelled wait throws before the lock is held and
        // the finally never releases a slot it did not take.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Double-check after acquiring the lock.
            var accessNow = _tokenStore.AccessToken;
            // A caller that waited may find the token already replaced by the one ahead of it.
            // Checking again prevents a second exchange of a refresh token that has just been
            // spent.
            if (accessNow is not null && JwtExp.ShouldRefreshWithin(accessNow, withinSec, _clock))
            {
                await RefreshInternalAsync(ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Exchanges the stored refresh token for a new pair. Throws
    /// <see cref="SessionExpiredException"/> when the server rejects the refresh token.
    /// </summary>
    public async Task<RefreshResponse> RefreshAsync(CancellationToken ct = default)
    {
        // Unlike EnsureAccessTokenFreshAsync, this refreshes unconditionally and still needs the
        // lock so it cannot overlap another refresh.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await RefreshInternalAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Precondition: the caller holds _refreshLock. With no stored refresh token it throws
    /// SessionExpiredException without touching the network.
    /// </summary>
    private async Task<RefreshResponse> RefreshInternalAsync(CancellationToken ct)
    {
        var stored = _tokenStore.RefreshToken
            ?? throw new SessionExpiredException();

        try
        {
            var body = new RefreshRequest { RefreshToken = stored };
            // Sent as a public post because the refresh token travels in the body, so this works
            // when the access token is missing or expired.
            var data = await PostPublicAsync<RefreshResponse>(
                "/api/auth/mobile/refresh",
                body,
                ct).ConfigureAwait(false);

            // Both values from the response replace the stored pair, so the next refresh sends the
            // refresh token returned here.
            _tokenStore.SaveTokens(data.AccessToken, data.RefreshToken);
            return data;
        }
        catch (ApiException ex) when (ex.Code is "INVALID_REFRESH" or "UNAUTHENTICATED")
        {
            // Only these two codes end the session. Other ApiExceptions, such as network errors,
            // propagate unchanged and leave the stored tokens in place.
            _tokenStore.Clear();
            throw new SessionExpiredException(ex.Message);
        }
    }

    /// <summary>
    /// Each lambda passed to WithAuthRetryAsync rebuilds the request, which is what lets the
    /// wrapper replay it after a refresh.
    /// </summary>
    public Task<BootstrapResponse> BootstrapAsync(CancellationToken ct = default) =>
        WithAuthRetryAsync(() => GetAuthAsync<BootstrapResponse>("/api/mobile/bootstrap", ct), ct);

    public Task ChangePasswordAsync(
        string currentPassword,
        string newPassword,
        CancellationToken ct = default)
    {
        var body = new ChangePasswordRequest
        {
            CurrentPassword = currentPassword,
            NewPassword = newPassword,
        };
        // JsonElement as the result type accepts any non-null data without a typed model; the
        // payload is discarded because the method returns a plain Task.
        return WithAuthRetryAsync(
            () => PostAuthAsync<JsonElement>("/api/me/change-password", body, ct),
            ct);
    }

    /// <summary>
    /// Requests VPN credentials (WireGuard raw or OpenVPN bundle) for the current user.
    /// </summary>
    public Task<ProvisionResponse> ProvisionAsync(
        string variant,
        string protocol,
        string? option = null,
        CancellationToken ct = default) =>
        WithAuthRetryAsync(
            () =>
                PostAuthAsync<ProvisionResponse>(
                    "/api/mobile/vpn/provision",
                    new ProvisionRequest { Variant = variant, Protocol = protocol, Option = option },
                    ct),
            ct);

    /// <summary>Per-server live load.</summary>
    public Task<ServerLoadResponse> ServerLoadAsync(CancellationToken ct = default) =>
        WithAuthRetryAsync(
            () => GetAuthAsync<ServerLoadResponse>("/api/mobile/vpn/server-load", ct),
            ct);

    /// <summary>VPN product catalog.</summary>
    public Task<MobileVpnCatalogResponse> VpnCatalogAsync(CancellationToken ct = default) =>
        WithAuthRetryAsync(
            () => GetAuthAsync<MobileVpnCatalogResponse>("/api/mobile/vpn/catalog", ct),
            ct);

    /// <summary>
    /// GET /api/mobile/v1/translations?locale=&amp;knownRevision= (auth). Conditional If-None-Match.
    /// </summary>
    public Task<TranslationsResult> GetTranslationsAsync(
        string? locale = null,
        string? knownRevision = null,
        string? etag = null,
        string? @namespace = null,
        string? appVersion = null,
        CancellationToken ct = default) =>
        WithAuthRetryAsync(
            () => GetTranslationsInternalAsync(locale, knownRevision, etag, @namespace, appVersion, ct),
            ct);

    /// <summary>
    /// Mirrors SendAsync's error mapping but reads the ETag and X-Content-Revision headers and
    /// treats 304 as a normal result, which SendAsync would report as a failure.
    /// </summary>
    private async Task<TranslationsResult> GetTranslationsInternalAsync(
        string? locale,
        string? knownRevision,
        string? etag,
        string? @namespace,
        string? appVersion,
        CancellationToken ct)
    {
        var query = new StringBuilder();
        // Skips null or whitespace values; the first pair gets '?' and later ones '&'. Example:
        // locale "en" and knownRevision "7" give "?locale=en&knownRevision=7". Values are escaped,
        // keys are fixed literals.
        void AppendQuery(string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            query.Append(query.Length == 0 ? '?' : '&');
            query.Append(key).Append('=').Append(Uri.EscapeDataString(value));
        }

        AppendQuery("locale", locale);
        AppendQuery("namespace", @namespace);
        AppendQuery("knownRevision", knownRevision);
        AppendQuery("appVersion", appVersion);

        // An empty builder adds nothing, so with no parameters the bare path is requested.
        var req = new HttpRequestMessage(HttpMethod.Get,
            _settings.ApiBaseUrl + "/api/mobile/v1/translations" + query);
        // With no access token AddAuth throws UNAUTHENTICATED before sending, which the retry
        // wrapper handles like a server rejection.
        AddAuth(req);
        if (!string.IsNullOrWhiteSpace(etag))
        {
            // Added without validation so the stored tag is sent exactly as the server returned
            // it.
            req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. The filter lets
            // cancellation requested by the caller propagate as-is and turns only timeouts into
            // NETWORK_TIMEOUT.
            throw new ApiException(
                "NETWORK_TIMEOUT",
                _errors.NetworkTimeout(),
                null,
                req.Method.Method,
                req.RequestUri?.ToString());
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(
                "NETWORK_ERROR",
                _errors.NetworkError(),
                null,
                req.Method.Method,
                req.RequestUri?.ToString(),
                ex.Message);
        }

        // Disposes the response on every exit, including the throws below.
        using (response)
        {
            // Read before the status check so a 304 reply can still report the current tag and
            // revision.
            var newEtag = response.Headers.ETag?.Tag;
            var revision = FirstHeader(response, "X-Content-Revision");

            // A 304 carries no body, so this returns without reading content.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                return TranslationsResult.Unchanged(newEtag, revision);
            }

            var body = response.Content is null
                ? string.Empty
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessful())
            {
                ApiErrorBody? err = null;
                try
                {
                    // A body that is not an envelope is ignored, and the fallbacks below apply: a
                    // 503 with plain text becomes code "HTTP_503" with the ForHttpStatus message.
                    err = JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(body, JsonOpts)?.Error;
                }
                catch
                {
                    // ignore
                }

                var code = err?.Code ?? "HTTP_" + ((int)response.StatusCode);
                var message = !string.IsNullOrEmpty(err?.Message)
                    ? err!.Message
                    : _errors.ForHttpStatus((int)response.StatusCode);
                throw new ApiException(code, message, (int)response.StatusCode, req.Method.Method, req.RequestUri?.ToString(), body);
            }

            var env = JsonSerializer.Deserialize<ApiEnvelope<TranslationsData>>(body, JsonOpts);
            // Success also requires ok to be true and data to be present; otherwise the envelope's
            // own error code is used, or API_ERROR.
            if (env is null || env.Ok != true || env.Data is null)
            {
                var code = env?.Error?.Code ?? "API_ERROR";
                var message = !string.IsNullOrEmpty(env?.Error?.Message) ? env!.Error!.Message : _errors.InvalidResponse();
                throw new ApiException(code, message, null, req.Method.Method, req.RequestUri?.ToString());
            }

            return TranslationsResult.Modified(env.Data.Bundle, newEtag, revision);
        }
    }

    /// <summary>
    /// Returns the first value of a possibly multi-valued header, or null when the header is
    /// absent.
    /// </summary>
    private static string? FirstHeader(HttpResponseMessage response, string name)
    {
        if (response.Headers.TryGetValues(name, out var values))
        {
            foreach (var v in values)
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the <c>data</c> object from a provision response into WireGuard or OpenVPN credentials.
    /// </summary>
    public WireGuardConfigDto ParseWireGuard(JsonElement element)
    {
        // Deserialization yields null when the element is JSON null; that case is reported as an
        // invalid response rather than returned.
        var config = JsonSerializer.Deserialize<WireGuardConfigDto>(element, JsonOpts);
        if (config is null)
        {
            throw new ApiException("API_ERROR", _errors.InvalidResponse());
        }

        return config;
    }

    public OpenVpnConfigDto ParseOpenVpn(JsonElement element)
    {
        var config = JsonSerializer.Deserialize<OpenVpnConfigDto>(element, JsonOpts);
        if (config is null)
        {
            throw new ApiException("API_ERROR", _errors.InvalidResponse());
        }

        return config;
    }

    /// <summary>
    /// Replays the block at most once: a second UNAUTHENTICATED from the replay propagates to the
    /// caller. The lock covers only the refresh, not either call to the block.
    /// </summary>
    private async Task<T> WithAuthRetryAsync<T>(Func<Task<T>> block, CancellationToken ct)
    {
        try
        {
            return await block().ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Code == "UNAUTHENTICATED")
        {
            await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // With no session left there is nothing to refresh, so the caller is told to log
                // in again.
                if (!_tokenStore.IsLoggedIn)
                {
                    throw new SessionExpiredException();
                }

                await RefreshInternalAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _refreshLock.Release();
            }

            // The block builds a new HttpRequestMessage that picks up the refreshed token; a sent
            // request message cannot be sent twice.
            return await block().ConfigureAwait(false);
        }
    }

    private Task<T> GetAuthAsync<T>(string path, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, _settings.ApiBaseUrl + path);
        AddAuth(req);
        return SendAsync<T>(req, ct);
    }

    private Task<T> PostAuthAsync<T>(string path, object? body, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _settings.ApiBaseUrl + path)
        {
            Content = JsonContent(body),
        };
        AddAuth(req);
        return SendAsync<T>(req, ct);
    }

    /// <summary>
    /// Adds Accept and User-Agent but no Authorization header.
    /// </summary>
    private Task<T> PostPublicAsync<T>(string path, object? body, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, _settings.ApiBaseUrl + path)
        {
            Content = JsonContent(body),
        };
        AddCommonHeaders(req);
        return SendAsync<T>(req, ct);
    }

    /// <summary>
    /// Shared by every serialize and deserialize call; the models also name their JSON properties
    /// explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Serializes with the runtime type, because the parameter is typed object and would otherwise
    /// lose the model's properties.
    /// </summary>
    private StringContent JsonContent(object? body) =>
        new(JsonSerializer.Serialize(body, body!.GetType(), JsonOpts), Encoding.UTF8, "application/json");

    private void AddCommonHeaders(HttpRequestMessage req)
    {
        // ParseAdd throws on a value it cannot parse, so the configured user agent must be a valid
        // header value.
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.UserAgent.ParseAdd(_settings.UserAgent);
    }

    private void AddAuth(HttpRequestMessage req)
    {
        // Missing token is reported with the same code the server uses, so WithAuthRetryAsync
        // treats it as a refresh trigger.
        var token = _tokenStore.AccessToken
            ?? throw new ApiException("UNAUTHENTICATED", _errors.Unauthenticated());

        req.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        AddCommonHeaders(req);
    }

    /// <summary>
    /// Shared send path for all endpoints except translations: transport errors, HTTP errors,
    /// envelope errors, then typed data.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(
                "NETWORK_TIMEOUT",
                _errors.NetworkTimeout(),
                null,
                req.Method.Method,
                req.RequestUri?.ToString());
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException(
                "NETWORK_ERROR",
                _errors.NetworkError(),
                null,
                req.Method.Method,
                req.RequestUri?.ToString(),
                ex.Message);
        }

        using (response)
        {
            // The whole body is read into a string so it can be parsed and also attached to the
            // exception on failure.
            var content = response.Content is null
                ? string.Empty
                : await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessful())
            {
                ApiErrorBody? err = null;
                try
                {
                    err = JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(content, JsonOpts)?.Error;
                }
                catch
                {
                    // ignore envelope parse failures; we still have status + body
                }

                var code = err?.Code ?? "HTTP_" + ((int)response.StatusCode);
                var message = !string.IsNullOrEmpty(err?.Message)
                    ? err!.Message
                    : _errors.ForHttpStatus((int)response.StatusCode);
                throw new ApiException(
                    code,
                    message,
                    (int)response.StatusCode,
                    req.Method.Method,
                    req.RequestUri?.ToString(),
                    content);
            }

            // When "data" is absent the JsonElement stays at its default, whose kind is Undefined;
            // {"ok":true} therefore fails with API_ERROR, as does "data": null.
            var env = JsonSerializer.Deserialize<ApiEnvelope<JsonElement>>(content, JsonOpts);
            var dataOk = env is not null && env.Data.ValueKind != JsonValueKind.Undefined &&
                         env.Data.ValueKind != JsonValueKind.Null;
            if (env is null || env.Ok != true || !dataOk)
            {
                var code = env?.Error?.Code ?? "API_ERROR";
                var message = !string.IsNullOrEmpty(env?.Error?.Message) ? env!.Error!.Message : _errors.InvalidResponse();
                throw new ApiException(
                    code,
                    message,
                    null,
                    req.Method.Method,
                    req.RequestUri?.ToString());
            }

            var data = env.Data;
            // A JsonElement result skips a second deserialization; the cast goes through object
            // because T is generic.
            if (typeof(T) == typeof(JsonElement))
            {
                return (T)(object)data;
            }

            // Property names match case-insensitively; a null result is reported as an invalid
            // response.
            var typed = JsonSerializer.Deserialize<T>(data, JsonOpts);
            if (typed is null)
            {
                throw new ApiException(
                    "API_ERROR",
                    _errors.InvalidResponse(),
                    null,
                    req.Method.Method,
                    req.RequestUri?.ToString());
            }

            return typed;
        }
    }
}

/// <summary>
/// Treats only 2xx as success, so 304 and other 3xx replies count as errors unless a caller checks
/// them first, as the translations path does.
/// </summary>
internal static class HttpResponseExtensions
{
    public static bool IsSuccessful(this HttpResponseMessage r) =>
        (int)r.StatusCode >= 200 && (int)r.StatusCode < 300;
}
