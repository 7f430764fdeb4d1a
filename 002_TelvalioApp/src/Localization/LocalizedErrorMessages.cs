using Telvalio.Core.Api;

namespace Telvalio.App.Localization;

/// <summary>The ApiClient's client-side error texts, in the UI language.</summary>
public sealed class LocalizedErrorMessages : IErrorMessageProvider
{
    public string NetworkTimeout() => Strings.Get("error_network_timeout");

    public string NetworkError() => Strings.Get("error_network_generic");

    public string ForHttpStatus(int status) => Strings.Get(status switch
    {
        401 or 403 => "error_session_expired",
        404 => "error_service_unavailable",
        429 => "api_rate_limit",
        >= 500 => "error_server",
        _ => "error_generic",
    });

    public string InvalidResponse() => Strings.Get("error_invalid_response");

    public string Unauthenticated() => Strings.Get("error_session_expired");
}
