using Telvalio.Core.Api;
using Telvalio.Core.Vpn;

namespace Telvalio.App.Localization;

/// <summary>The ApiClient's client-side error texts, in the UI language.</summary>
public sealed class LocalizedErrorMessages : IErrorMessageProvider
{
    public string NetworkTimeout() => Strings.Get("error_network_timeout");

    public string NetworkError() => Strings.Get("error_network_generic");

    /// <summary>The same key the classifier gives a failure with this status.</summary>
    public string ForHttpStatus(int status) =>
        Strings.Get(VpnErrorClassifier.Classify(new ApiException("HTTP_" + status, "", status)).MessageKey);

    public string InvalidResponse() => Strings.Get("error_invalid_response");

    public string Unauthenticated() => Strings.Get("error_session_expired");
}
