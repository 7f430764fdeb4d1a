/*
 * Converts between the VpnProtocol enum and its API string. Parsing trims and ignores case, so "
 * openvpn " becomes OpenVpn, while null, blank or any other value becomes WireGuard.
 */
namespace Telvalio.Core.Vpn
{
    /// <summary>API wire values ↔ client enum (<c>WIREGUARD</c> / <c>OPENVPN</c>).</summary>
    public static class VpnProtocolExtensions
    {
        public static string ApiValue(this VpnProtocol p) => p == VpnProtocol.OpenVpn ? "OPENVPN" : "WIREGUARD";

        public static VpnProtocol FromApi(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return VpnProtocol.WireGuard;
            return value.Trim().ToUpperInvariant() switch
            {
                "OPENVPN" => VpnProtocol.OpenVpn,
                _ => VpnProtocol.WireGuard,
            };
        }
    }
}
