using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvalio.Core.Api;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Storage;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Orchestratore del tunnel: scarica, mette in cache e applica la configurazione del server scelto.
    /// </summary>
    public sealed class VpnConnectionManager
    {
        private readonly ApiClient _api;
        private readonly VpnConfigStore _configStore;
        private readonly VpnServerResolver _resolver;
        private readonly IVpnTunnel _tunnel;

        public VpnConnectionManager(ApiClient api, VpnConfigStore configStore,
            VpnServerResolver resolver, IVpnTunnel tunnel)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
            _tunnel = tunnel ?? throw new ArgumentNullException(nameof(tunnel));
        }

        public VpnTunnelStatus Status => _tunnel.Status;

        public event Action<VpnTunnelStatus>? StatusChanged
        {
            add => _tunnel.StatusChanged += value;
            remove => _tunnel.StatusChanged -= value;
        }

        /// <summary>Scarica la config per la selezione scelta.</summary>
        public async Task<VpnTunnelConfig> PrepareConfigAsync(
            BootstrapResponse bootstrap,
            RegionSelection selection,
            VpnProtocol protocol,
            IReadOnlyDictionary<string, int>? loads,
            ISet<string>? available,
            CancellationToken ct = default)
        {
            if (bootstrap is null)
                throw new ArgumentNullException(nameof(bootstrap));
            // The blocked reason serves as both code and message, with "BLOCKED" when the backend
            // gives none.
            if (!bootstrap.Access.CanUseVpn)
                throw new ApiException(
                    bootstrap.Access.BlockedReason ?? "BLOCKED",
                    bootstrap.Access.BlockedReason ?? "BLOCKED");

            var option = _resolver.Resolve(selection, protocol, loads, available);
            if (option is null)
                throw new ApiException("NO_SERVER", "NO_SERVER");

            // The cache is checked against the protocol of the resolved option, which may differ
            // from the requested one.
            var wantProtocol = option.Protocol.ApiValue();

            // Cache coerente con la scelta corrente: evita una richiesta inutile (e il 429 del backend).
            // Un .ovpn rinforzato (TCP 443) in cache per un server non China vale come miss.
            if (_configStore.MatchesOptionAndProtocol(option.ApiId, wantProtocol) &&
                !IsStaleOpenVpnCache(option))
            {
                // An empty cached payload falls through to a fresh fetch.
                var cached = _configStore.Payload();
                if (!string.IsNullOrEmpty(cached))
                    return new VpnTunnelConfig(option.Protocol, option.ApiId, cached!);
            }

            try
            {
                return await FetchAndCacheAsync(option, ct).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.Code == "RATE_LIMITED")
            {
                // Il backend della config e' rate-limitato per utente. Un doppio clic sul
                // bottone (o l'auto-switch) puo' beccarlo: invece di rifiutarsi
                // proviamo a servire la cache SOLO se coerente con la scelta attuale. Se la cache
                // e' di un'altra selezione/protocollo, il 429 resta un rifiuto onesto.
                if (_configStore.MatchesOptionAndProtocol(option.ApiId, wantProtocol))
                {
                    // This fallback does not run the stale hardened-profile check, so a TCP 443
                    // profile cached for this option can be served here.
                    var cached = _configStore.Payload();
                    if (!string.IsNullOrEmpty(cached))
                        return new VpnTunnelConfig(option.Protocol, option.ApiId, cached!);
                }
                // Rethrowing keeps the original stack and the RATE_LIMITED code for the caller.
                throw;
            }
        }

        /// <summary>Prepara la config e alza il tunnel.</summary>
        public async Task ConnectAsync(
            BootstrapResponse bootstrap,
            RegionSelection selection,
            VpnProtocol protocol,
            IReadOnlyDictionary<string, int>? loads,
            ISet<string>? available,
            CancellationToken ct = default)
        {
            var config = await PrepareConfigAsync(bootstrap, selection, protocol, loads, available, ct).ConfigureAwait(false);
            await _tunnel.ConnectAsync(config, ct).ConfigureAwait(false);
        }

        public Task DisconnectAsync(CancellationToken ct = default)
            => _tunnel.DisconnectAsync(ct);

        /// <summary>
        /// Alza la nuova configurazione abbattendo prima quella in corso. Se il cambio impone un
        /// server diverso dalla cache, la cache viene svuotata prima di pescare la nuova.
        /// </summary>
        public async Task SwitchAsync(
            BootstrapResponse bootstrap,
            RegionSelection newSelection,
            VpnProtocol newProtocol,
            IReadOnlyDictionary<string, int>? loads,
            ISet<string>? available,
            CancellationToken ct = default)
        {
            var target = _resolver.Resolve(newSelection, newProtocol, loads, available);
            // The cache is cleared even when no tunnel is up, so the next connect fetches a fresh
            // config. A null target leaves the cache as it is.
            if (target is not null && _configStore.OptionId() != target.ApiId)
                _configStore.Clear();

            // Only a tunnel that is up or coming up is restarted. Otherwise the switch only
            // affects the cache.
            if (_tunnel.Status is not (VpnTunnelStatus.Connected or VpnTunnelStatus.Connecting))
                return;
            // No server for the new choice: the live tunnel stays up.
            if (target is null)
                throw new ApiException("NO_SERVER", "NO_SERVER");

            // The old tunnel is taken down before the new one is started.
            await _tunnel.DisconnectAsync(ct).ConfigureAwait(false);
            await ConnectAsync(bootstrap, newSelection, newProtocol, loads, available, ct).ConfigureAwait(false);
        }

        private async Task<VpnTunnelConfig> FetchAndCacheAsync(
            VpnServerOption option, CancellationToken ct)
        {
            // WireGuard always asks for the standard variant. "china" is requested only for
            // OpenVPN options with OpenVpnChina set.
            var variant = option.Protocol == VpnProtocol.WireGuard
                ? "standard"
                : option.OpenVpnChina ? "china" : "standard";

            // Token rinnovato prima del provisioning: una sessione in scadenza non deve far fallire il tunnel.
            await _api.EnsureAccessTokenFreshAsync(180, ct).ConfigureAwait(false);
            var prov = await _api.ProvisionAsync(variant, option.Protocol.ApiValue(), option.ApiId, ct).ConfigureAwait(false);

            string rendered;
            string normalizedProtocol;
            if (option.Protocol == VpnProtocol.WireGuard)
            {
                var dto = _api.ParseWireGuard(prov.Config);
                dto = WireGuardConfigOptimizer.Optimize(dto);
                rendered = VpnConfigRenderer.ToWireGuardConf(dto);
                normalizedProtocol = "WIREGUARD";
            }
            else
            {
                var dto = _api.ParseOpenVpn(prov.Config);
                rendered = option.OpenVpnChina
                    ? OpenVpnProfileOptimizer.ForChina(dto.Ovpn)
                    : dto.Ovpn;
                normalizedProtocol = "OPENVPN";
            }

            // The stored protocol strings are what MatchesOptionAndProtocol later compares with
            // ApiValue. No expiry is stored.
            _configStore.Save(
                protocol: normalizedProtocol,
                payload: rendered,
                optionId: option.ApiId);

            return new VpnTunnelConfig(option.Protocol, option.ApiId, rendered);
        }

        private bool IsStaleOpenVpnCache(VpnServerOption option)
        {
            // Only plain OpenVPN options can hold a stale hardened profile.
            if (option.Protocol != VpnProtocol.OpenVpn || option.OpenVpnChina)
                return false;
            var cached = _configStore.Payload();
            // The hardened profile is recognized by the "443 tcp" text that ForChina writes.
            return !string.IsNullOrEmpty(cached) && cached!.Contains("443 tcp");
        }
    }
}
