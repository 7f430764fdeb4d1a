/*
 * Request bodies and auth responses for login, token refresh and password change, with explicit
 * camelCase JSON names. String fields start as empty strings rather than null, so a missing field
 * reads as "". ApiClient sends the request models and deserializes the responses from each
 * envelope's data element.
 */
using System.Text.Json.Serialization;

namespace Telvalio.Core.Api.Models;

public sealed class LoginRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("deviceName")]
    public string? DeviceName { get; set; }

    /// <summary>
    /// Defaults to the same value LoginAsync sets explicitly.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "windows";
}

public sealed class LoginResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = "";

    [JsonPropertyName("expiresIn")]
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Starts as an empty object, so a reply without "user" still gives a non-null User with empty
    /// fields.
    /// </summary>
    [JsonPropertyName("user")]
    public LoginUser User { get; set; } = new();
}

public sealed class LoginUser
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
}

public sealed class RefreshRequest
{
    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = "";
}

/// <summary>
/// Carries the same token fields as LoginResponse but no user; ApiClient stores both tokens from
/// it.
/// </summary>
public sealed class RefreshResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = "";

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = "";

    [JsonPropertyName("expiresIn")]
    public int ExpiresIn { get; set; }
}

public sealed class ChangePasswordRequest
{
    [JsonPropertyName("currentPassword")]
    public string CurrentPassword { get; set; } = "";

    [JsonPropertyName("newPassword")]
    public string NewPassword { get; set; } = "";
}
