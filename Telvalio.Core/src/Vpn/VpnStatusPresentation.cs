/*
 * Maps a tunnel status to the localization keys, button tag and color that the UI shows. The
 * connectionFailed flag lets a failed attempt that ended in Disconnected show as a failure instead
 * of a plain idle state.
 */
namespace Telvalio.Core.Vpn
{
    /// <summary>UI + localization keys for VPN status (testable without XAML).</summary>
    public static class VpnStatusPresentation
    {
        public static string StatusKey(VpnTunnelStatus status, bool connectionFailed = false)
        {
            // connectionFailed changes the result only for Disconnected. With Error the key is
            // already status_error.
            if (connectionFailed && status == VpnTunnelStatus.Disconnected)
                return "connect_failed";

            return status switch
            {
                VpnTunnelStatus.Connected => "status_connected",
                VpnTunnelStatus.Connecting => "status_connecting",
                VpnTunnelStatus.Disconnecting => "status_disconnecting",
                VpnTunnelStatus.Error => "status_error",
                _ => "status_disconnected",
            };
        }

        /// <summary>
        /// Error falls to the default arm, so the button offers to connect again.
        /// </summary>
        public static string ButtonLabelKey(VpnTunnelStatus status) => status switch
        {
            VpnTunnelStatus.Connected => "action_disconnect",
            VpnTunnelStatus.Connecting => "action_connecting",
            VpnTunnelStatus.Disconnecting => "action_disconnecting",
            _ => "action_connect",
        };

        /// <summary>
        /// Error is always tagged failed. connectionFailed turns the default arm, such as
        /// Disconnected, from off to failed.
        /// </summary>
        public static string ButtonTag(VpnTunnelStatus status, bool connectionFailed = false) => status switch
        {
            VpnTunnelStatus.Connected => "on",
            VpnTunnelStatus.Connecting or VpnTunnelStatus.Disconnecting => "busy",
            VpnTunnelStatus.Error => "failed",
            _ => connectionFailed ? "failed" : "off",
        };

        public static VpnStatusColor StatusColor(VpnTunnelStatus status, bool connectionFailed = false)
        {
            if (connectionFailed && status == VpnTunnelStatus.Disconnected)
                return VpnStatusColor.Danger;

            return status switch
            {
                VpnTunnelStatus.Connected => VpnStatusColor.Success,
                VpnTunnelStatus.Error => VpnStatusColor.Danger,
                _ => VpnStatusColor.Muted,
            };
        }

        /// <summary>
        /// Connected, Disconnected and Error all count as not busy.
        /// </summary>
        public static bool IsBusy(VpnTunnelStatus status) =>
            status == VpnTunnelStatus.Connecting || status == VpnTunnelStatus.Disconnecting;
    }
}
