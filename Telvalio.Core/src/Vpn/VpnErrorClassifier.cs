/*
 * Turns any exception from a VPN attempt into a VpnErrorInfo that pairs a category with a message
 * key. Classify first switches on the exception type. API errors go to ClassifyApi, which reads
 * the error code and the HTTP status. Any other exception falls back to keyword matching on its
 * lowercased message through Contains. In each stage the first matching rule wins, so the order of
 * the checks decides the result.
 */
using System;
using Telvalio.Core.Api;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Maps any exception thrown by a VPN attempt to a <see cref="VpnErrorInfo"/>. Centralised so every
    /// failure surfaces with one consistent, structured vocabulary instead of leaking raw exceptions
    /// or native engine text.
    /// </summary>
    public static class VpnErrorClassifier
    {
        public static VpnErrorInfo Classify(Exception ex)
        {
            switch (ex)
            {
                case VpnComponentMissingException:
                    return new VpnErrorInfo(VpnErrorCategory.ComponentMissing, "error_vpn_component_missing");
                case VpnAccessBlockedException blocked:
                    // The key carried by the exception is passed through unchanged, so
                    // plan-specific wording reaches the UI.
                    return new VpnErrorInfo(VpnErrorCategory.PlanInactive, blocked.MessageKey);
                case SessionExpiredException:
                    return new VpnErrorInfo(VpnErrorCategory.Authentication, "error_session_expired");
                case ApiException api:
                    return ClassifyApi(api);
                case UnauthorizedAccessException:
                    return new VpnErrorInfo(VpnErrorCategory.Permissions, "error_vpn_permissions");
                default:
                {
                    // Keyword groups are tried in order, so a message such as "Access denied to
                    // tunnel service" lands in the permissions group before the driver group can
                    // match "service".
                    var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
                    if (Contains(msg, "access is denied", "access denied", "accesso negato", "elevation", "administrator", "privilege", "privileg"))
                        return new VpnErrorInfo(VpnErrorCategory.Permissions, "error_vpn_permissions");
                    if (Contains(msg, "wintun", "tap", "driver", "installtunnelservice", "tunnel service", "service"))
                        return new VpnErrorInfo(VpnErrorCategory.DriverOrService, "error_vpn_driver");
                    if (Contains(msg, "timeout", "timed out", "unreachable", "network is", "no route", "connection refused"))
                        return new VpnErrorInfo(VpnErrorCategory.Network, "error_network_unreachable");
                    return new VpnErrorInfo(VpnErrorCategory.Unknown, "error_generic");
                }
            }
        }

        private static VpnErrorInfo ClassifyApi(ApiException api)
        {
            // A missing HTTP status becomes 0, which maps to a network error later on if no code
            // has matched.
            var status = api.HttpStatus ?? 0;
            var code = (api.Code ?? string.Empty).ToUpperInvariant();

            // Authentication is checked first, so a 401 or 403 is reported as an expired session
            // even when the code is a plan code such as NO_PLAN.
            if (code == "UNAUTHENTICATED" || code == "INVALID_REFRESH" || status == 401 || status == 403)
                return new VpnErrorInfo(VpnErrorCategory.Authentication, "error_session_expired");
            if (code == "NO_PLAN" || code == "QUOTA_EXHAUSTED" || code == "SUBSCRIPTION_EXPIRED" || code == "NO_PROFILE")
                return new VpnErrorInfo(VpnErrorCategory.PlanInactive, "connect_blocked_generic");
            if (status == 429 || code == "RATE_LIMITED")
                return new VpnErrorInfo(VpnErrorCategory.Server, "api_rate_limit");
            if (status >= 500 && status <= 599)
                return new VpnErrorInfo(VpnErrorCategory.Server, "error_server");
            if (status == 404)
                return new VpnErrorInfo(VpnErrorCategory.Server, "error_service_unavailable");
            // Only reached when the status was missing and no known code matched, so HttpStatus
            // null with an unlisted code yields error_network_generic.
            if (status == 0)
                return new VpnErrorInfo(VpnErrorCategory.Network, "error_network_generic");

            return new VpnErrorInfo(VpnErrorCategory.Unknown, "error_generic");
        }

        private static bool Contains(string haystack, params string[] needles)
        {
            foreach (var n in needles)
            {
                // Matching is case-sensitive, so every needle is written in lowercase to fit the
                // lowercased message.
                if (haystack.IndexOf(n, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }
    }
}
