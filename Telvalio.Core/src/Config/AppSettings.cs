using System;

namespace Telvalio.Core.Config
{
    /// <summary>Deployment settings.</summary>
    public sealed class AppSettings
    {
        public const string DefaultUserAgent = "Telvalio-Windows/1.0";
        public const string DefaultUpdateChannel = "stable";

        public AppSettings(
            string apiBaseUrl,
            string userAgent,
            string wireGuardExePath = null,
            string openVpnExePath = null,
            string updateFeedUrl = null,
            string updateChannel = null)
        {
            ApiBaseUrl = (apiBaseUrl ?? string.Empty).TrimEnd('/');
            UserAgent = string.IsNullOrWhiteSpace(userAgent) ? DefaultUserAgent : userAgent;
            // Blank executable paths are stored as null, so callers test only for null.
            WireGuardExePath = string.IsNullOrWhiteSpace(wireGuardExePath) ? null : wireGuardExePath;
            OpenVpnExePath = string.IsNullOrWhiteSpace(openVpnExePath) ? null : openVpnExePath;
            UpdateFeedUrl = string.IsNullOrWhiteSpace(updateFeedUrl) ? null : updateFeedUrl.Trim();
            // A blank channel falls back to "stable", and any other value is trimmed.
            UpdateChannel = string.IsNullOrWhiteSpace(updateChannel) ? DefaultUpdateChannel : updateChannel.Trim();
        }

        /// <summary>Backend API root, no trailing slash.</summary>
        public string ApiBaseUrl { get; }

        /// <summary>User-Agent string sent with every API call.</summary>
        public string UserAgent { get; }

        /// <summary>
        /// Optional explicit path to <c>wireguard.exe</c> (AmneziaWG); null when not set.
        /// </summary>
        public string WireGuardExePath { get; }

        /// <summary>
        /// Optional explicit path to <c>openvpn.exe</c>; null when not set.
        /// </summary>
        public string OpenVpnExePath { get; }

        /// <summary>
        /// Feed URL for the auto-updater. Optional: null when not set.
        /// May be a relative path that is resolved against <see cref="ApiBaseUrl"/>.
        /// </summary>
        public string UpdateFeedUrl { get; }

        /// <summary>
        /// Release channel to follow (<c>stable</c> / <c>beta</c> / custom tag). Defaults to
        /// <c>stable</c>.
        /// </summary>
        public string UpdateChannel { get; }

        /// <summary>Returns <see cref="UpdateFeedUrl"/> resolved against the API base when relative; null if unset.</summary>
        public string ResolvedUpdateFeedUrl
        {
            get
            {
                if (string.IsNullOrWhiteSpace(UpdateFeedUrl)) return null;
                // Only absolute http or https URLs are returned as they are. Other absolute
                // schemes fall through to the relative handling.
                if (Uri.TryCreate(UpdateFeedUrl, UriKind.Absolute, out var abs)
                    && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
                {
                    return abs.ToString();
                }
                // Relative → combine with the API root.
                if (!string.IsNullOrEmpty(ApiBaseUrl)
                    && Uri.TryCreate(ApiBaseUrl + "/", UriKind.Absolute, out var baseUri)
                    && Uri.TryCreate(baseUri, UpdateFeedUrl, out var joined))
                {
                    return joined.ToString();
                }
                // When the URL cannot be resolved, for instance with no API base, the raw
                // configured value is returned unchanged.
                return UpdateFeedUrl;
            }
        }
    }
}
