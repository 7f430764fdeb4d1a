using System;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Thrown before tunnel connect when mobile plan rules forbid this VPN.
    /// </summary>
    public sealed class VpnAccessBlockedException : Exception
    {
        public string MessageKey { get; }

        public VpnAccessBlockedException(string messageKey, string? message = null)
            : base(message ?? "VPN access blocked")
        {
            // A null or empty key falls back to the generic blocked key, so the classifier always
            // gets a usable key.
            MessageKey = string.IsNullOrEmpty(messageKey) ? "connect_blocked_generic" : messageKey;
        }
    }
}
