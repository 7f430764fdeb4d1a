using System;
using System.Threading;
using System.Threading.Tasks;

namespace Telvalio.Core.Vpn
{
    /// <summary>Speed = WireGuard (AmneziaWG), Masked = OpenVPN.</summary>
    public enum VpnProtocol
    {
        WireGuard,
        OpenVpn
    }

    public enum VpnTunnelStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Error
    }

    /// <summary>Colore semantico dello stato, tradotto in pennello dalla UI.</summary>
    public enum VpnStatusColor
    {
        Success,
        Danger,
        Muted
    }

    /// <summary>Il motore del tunnel della piattaforma: alza e abbatte una config renderizzata.</summary>
    public interface IVpnTunnel
    {
        VpnTunnelStatus Status { get; }

        event Action<VpnTunnelStatus>? StatusChanged;

        Task ConnectAsync(VpnTunnelConfig config, CancellationToken ct = default);

        Task DisconnectAsync(CancellationToken ct = default);
    }
}
