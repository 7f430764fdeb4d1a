using System;

namespace Telvalio.Core.Api;

/// <summary>
/// Error reported by the API or raised while calling it.
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// Either a server error code from the envelope or a client-side one such as NETWORK_TIMEOUT,
    /// NETWORK_ERROR, API_ERROR or HTTP_&lt;status&gt;.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Null for network failures and for 2xx responses whose envelope reported an error.
    /// </summary>
    public int? HttpStatus { get; }
    public string? Method { get; }
    public string? Url { get; }
    public string? ResponseBody { get; }

    public ApiException(
        string code,
        string message,
        int? httpStatus = null,
        string? method = null,
        string? url = null,
        string? responseBody = null)
        : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
        Method = method;
        Url = url;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// Covers the two codes that signal an invalid session rather than a transient failure.
    /// </summary>
    public bool IsExpectedAuthFailure =>
        Code == "UNAUTHENTICATED" || Code == "INVALID_REFRESH";
}

/// <summary>Thrown when the user must log in again (refresh token unusable).</summary>
public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException(string? message = null)
        : base(message ?? "Session expired")
    {
    }
}
