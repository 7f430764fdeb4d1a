/*
 * Decides whether an access token needs refreshing by reading the exp claim from its payload; the
 * signature is not checked. IJwtClock supplies the current Unix time so the decision can run
 * against a fixed clock. Anything unreadable is treated as expired, so callers refresh instead of
 * failing.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Telvalio.Core.Api;

/// <summary>Unix-seconds clock abstraction for JWT refresh-window logic.</summary>
public interface IJwtClock
{
    long UnixSeconds();
}

public sealed class SystemJwtClock : IJwtClock
{
    public long UnixSeconds() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public static class JwtExp
{
    /// <summary>Expiry (Unix seconds) from the JWT payload, or null if unreadable.</summary>
    public static long? ExpiresAtUnixSeconds(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        // Only the second segment, the payload, is used; fewer than two segments cannot hold one.
        var parts = jwt!.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            // Decoding or JSON errors land in the catch below and give null.
            var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
            using var doc = JsonDocument.Parse(payloadJson);
            if (!doc.RootElement.TryGetProperty("exp", out var expEl))
            {
                return null;
            }

            // Accepts exp as a JSON number or as a numeric string; any other kind counts as
            // unreadable.
            return expEl.ValueKind switch
            {
                JsonValueKind.Number when expEl.TryGetInt64(out var n) => n,
                JsonValueKind.String when long.TryParse(expEl.GetString(), out var n) => n,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when the token is missing, unreadable, or expires within <paramref name="withinSec"/> seconds.
    /// </summary>
    public static bool ShouldRefreshWithin(string? jwt, int withinSec, IJwtClock? clock = null)
    {
        var exp = ExpiresAtUnixSeconds(jwt);
        if (exp is null)
        {
            return true;
        }

        var now = (clock ?? new SystemJwtClock()).UnixSeconds();
        // Example: exp 1000, now 900, withinSec 180 gives 100 <= 180, so refresh; exp 1200 gives
        // 300 and no refresh. An already expired token gives a negative gap and also refreshes.
        return exp.Value - now <= withinSec;
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var normalized = input.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops: length 10 gives remainder 2 and gains "==". A
        // remainder of 1 is left unpadded, FromBase64String throws, and the caller returns null.
        switch (normalized.Length % 4)
        {
            case 2:
                normalized += "==";
                break;
            case 3:
                normalized += "=";
                break;
        }

        return Convert.FromBase64String(normalized);
    }
}
