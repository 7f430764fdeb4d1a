/*
 * Sets client defaults on a WireGuard config in place and returns the same object, keeping any
 * values already given.
 */
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Vpn
{
    /// <summary>Client-side MTU / keepalive defaults.</summary>
    public static class WireGuardConfigOptimizer
    {
        public const int MtuStandard = 1420;
        public const int MtuObfs = 1280;
        public const int KeepaliveMin = 15;

        private const string Loopback = "127.0.0.1";

        public static WireGuardConfigDto Optimize(WireGuardConfigDto dto)
        {
            var obfs = dto.Jc.HasValue ||
                       dto.Variant == "obfs" ||
                       (dto.Peer.Endpoint is { } ep && ep.StartsWith(Loopback));

            if (dto.Interface.Mtu is null)
                dto.Interface.Mtu = obfs ? MtuObfs : MtuStandard;

            var keepalive = dto.Peer.PersistentKeepalive ?? 25;
            // Keepalive defaults to 25 and is raised to at least 15, so 10 becomes 15 and 30 stays
            // 30.
            dto.Peer.PersistentKeepalive = keepalive < KeepaliveMin ? KeepaliveMin : keepalive;

            return dto;
        }
    }
}
