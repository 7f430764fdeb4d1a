/*
 * Describes the ok/data/error wrapper that ApiClient unwraps before reading any result. Ok
 * defaults to false when the field is absent, so a body without it is treated as a failure.
 */
using System.Text.Json.Serialization;

namespace Telvalio.Core.Api.Models;

/// <summary>Unified success/failure envelope used by the mobile JSON endpoints.</summary>
public sealed class ApiEnvelope<T>
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("data")]
    public T? Data { get; set; }

    [JsonPropertyName("error")]
    public ApiErrorBody? Error { get; set; }
}

public sealed class ApiErrorBody
{
    /// <summary>
    /// Defaults to an empty string, so an error object without a code gives an empty Code rather
    /// than the HTTP_&lt;status&gt; fallback.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
