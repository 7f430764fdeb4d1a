/*
 * Tests the VPN core over the fixture catalog. The resolver and catalog tests query a fresh
 * VpnServerCatalog directly. The manager tests use a Harness that joins a VpnConnectionManager to
 * a signed-in ApiClient over FakeBackend, an in-memory config store and a RecordingTunnel.
 * Assertions then read the backend's request log, the tunnel's call log and the store, so a test
 * can show what was fetched, cached and started, and in what order.
 */
using Telvalio.Core.Api;
using Telvalio.Core.Storage;
using Telvalio.Core.Vpn;
using Xunit;

namespace Telvalio.Tests;

public class VpnCoreTests
{
    /// <summary>
    /// A fresh catalog per call, so no test sees state left by another.
    /// </summary>
    private static VpnServerCatalog Catalog()
    {
        var catalog = new VpnServerCatalog();
        catalog.Apply(Fixtures.Catalog());
        return catalog;
    }

    [Fact]
    public void Resolver_picks_least_loaded_available_for_automatic_and_catalog_order_otherwise()
    {
        var resolver = new VpnServerResolver(Catalog());
        var loads = new Dictionary<string, int> { ["it-wg-1"] = 10, ["it-wg-2"] = 70, ["de-wg-1"] = 30 };
        var wg = VpnProtocol.WireGuard;

        // it-wg-1 has the lowest load (10).
        Assert.Equal("it-wg-1", resolver.Resolve(RegionSelection.Automatic, wg, loads)!.ApiId);
        // Only it-wg-2 (70) and de-wg-1 (30) are available here, so de-wg-1 wins; an empty set
        // leaves nothing.
        Assert.Equal("de-wg-1", resolver.Resolve(RegionSelection.Automatic, wg, loads, new HashSet<string> { "it-wg-2", "de-wg-1" })!.ApiId);
        Assert.Null(resolver.Resolve(RegionSelection.Automatic, wg, loads, new HashSet<string>()));
        // Germany sorts before Italy inside Europe.
        Assert.Equal("de-wg-1", resolver.Resolve(new RegionSelection.Continent("eu"), wg)!.ApiId);
        // A country choice follows catalog order and ignores load: it-wg-1 is picked despite its
        // load of 99.
        Assert.Equal("it-wg-1", resolver.Resolve(new RegionSelection.Country("it"), wg, loads: new Dictionary<string, int> { ["it-wg-1"] = 99 })!.ApiId);
        Assert.Equal("it-wg-2", resolver.Resolve(new RegionSelection.Server("it-wg-2"), wg)!.ApiId);
        // A named server offered on the other protocol resolves to nothing.
        Assert.Null(resolver.Resolve(new RegionSelection.Server("it-wg-2"), VpnProtocol.OpenVpn));
    }

    [Fact]
    public void Catalog_queries_filter_by_protocol_and_keep_sort_order()
    {
        var catalog = Catalog();

        // Japan has no WireGuard option, so only Europe appears; OpenVPN adds Asia.
        Assert.Equal(new[] { "eu" }, catalog.ContinentsWithServers(VpnProtocol.WireGuard).Select(c => c.Id));
        Assert.Equal(new[] { "eu", "as" }, catalog.ContinentsWithServers(VpnProtocol.OpenVpn).Select(c => c.Id));
        // Germany has no OpenVPN option, so only Italy is listed in Europe.
        Assert.Equal(new[] { "it" }, catalog.CountriesInContinent("eu", VpnProtocol.OpenVpn).Select(c => c.Id));
        Assert.Equal("Japan", catalog.Option("jp-ovpn-cn")!.CountryName);
        Assert.True(catalog.Option("jp-ovpn-cn")!.OpenVpnChina);
    }

    /// <summary>
    /// The manager's session comes from Fixtures.SignedIn, and provisioning answers like
    /// MainViewModelTests' Program: OpenVPN or WireGuard by the request body.
    /// </summary>
    private sealed class Harness
    {
        public FakeBackend Backend { get; } = new();
        public MemoryKeyValueStore Kv { get; } = new();
        public RecordingTunnel Tunnel { get; } = new();
        public VpnConnectionManager Manager { get; }
        public VpnConfigStore Store { get; }

        public Harness()
        {
            Store = new VpnConfigStore(Kv);
            Manager = new VpnConnectionManager(Fixtures.Api(Backend, Fixtures.SignedIn()), Store,
                new VpnServerResolver(Catalog()), Tunnel);
            Backend.On("POST /api/mobile/vpn/provision", (_, body) => body!.Contains("OPENVPN")
                ? FakeBackend.Ok(new { config = new { ovpn = Fixtures.Ovpn } })
                : FakeBackend.Ok(new { config = Fixtures.WireGuardConfig() }));
        }
    }

    [Fact]
    public async Task Prepare_fetches_renders_a_wireguard_conf_caches_it_and_then_serves_the_cache()
    {
        var h = new Harness();
        var server = new RegionSelection.Server("it-wg-1");

        var config = await h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), server, VpnProtocol.WireGuard, null, null);
        // The second call is served from the cache, so the count below stays at one.
        var again = await h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), server, VpnProtocol.WireGuard, null, null);

        Assert.Equal(1, h.Backend.Count("POST /api/mobile/vpn/provision"));
        Assert.Contains("\"variant\":\"standard\"", h.Backend.Bodies[0]);
        Assert.StartsWith("[Interface]", config.RenderedConfig);
        Assert.Contains("Endpoint = 203.0.113.7:51820", config.RenderedConfig);
        // MTU and keepalive are absent from the server's config and are expected to be added when
        // rendering.
        Assert.Contains("MTU = 1420", config.RenderedConfig);
        Assert.Contains("PersistentKeepalive = 25", config.RenderedConfig);
        Assert.Equal(config.RenderedConfig, again.RenderedConfig);
        Assert.True(h.Store.MatchesOptionAndProtocol("it-wg-1", "WIREGUARD"));
    }

    [Fact]
    public async Task Rate_limited_fetch_is_served_from_a_matching_cache_only()
    {
        var h = new Harness();
        h.Backend.On("POST /api/mobile/vpn/provision", () => FakeBackend.Error(429, "RATE_LIMITED", "slow"));
        // The cached profile is for it-ovpn-1 only, so jp-ovpn-cn has nothing to fall back to.
        h.Store.Save("OPENVPN", "client\nremote it 443 tcp\n", optionId: "it-ovpn-1");

        // A plain option with a hardened profile cached is a miss, so the fetch runs and hits 429.
        var served = await h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), new RegionSelection.Server("it-ovpn-1"), VpnProtocol.OpenVpn, null, null);
        // With no matching cache the 429 surfaces as an ApiException carrying RATE_LIMITED; both
        // requests were sent, as the count of two shows.
        var other = await Assert.ThrowsAsync<ApiException>(() =>
            h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), new RegionSelection.Server("jp-ovpn-cn"), VpnProtocol.OpenVpn, null, null));

        Assert.Contains("443 tcp", served.RenderedConfig);
        Assert.Equal("RATE_LIMITED", other.Code);
        Assert.Equal(2, h.Backend.Count("POST /api/mobile/vpn/provision"));
    }

    [Fact]
    public async Task Blocked_access_and_no_server_are_refused_before_any_request()
    {
        var h = new Harness();

        // The blocked reason becomes the exception code, and a country without WireGuard options
        // gives NO_SERVER; neither reaches the backend or the tunnel.
        var blocked = await Assert.ThrowsAsync<ApiException>(() =>
            h.Manager.ConnectAsync(Fixtures.Bootstrap(false, "NO_PLAN"), RegionSelection.Automatic, VpnProtocol.WireGuard, null, null));
        var none = await Assert.ThrowsAsync<ApiException>(() =>
            h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), new RegionSelection.Country("jp"), VpnProtocol.WireGuard, null, null));

        Assert.Equal("NO_PLAN", blocked.Code);
        Assert.Equal("NO_SERVER", none.Code);
        Assert.Empty(h.Backend.Calls);
        Assert.Empty(h.Tunnel.Calls);
    }

    [Fact]
    public async Task China_option_asks_the_china_variant_and_hardens_the_profile_to_tcp_443()
    {
        var h = new Harness();

        // Japan's only OpenVPN option is the China one, so the request asks for the china variant
        // and Fixtures.Ovpn's "udp 1194" remote is expected to become "443 tcp".
        var config = await h.Manager.PrepareConfigAsync(Fixtures.Bootstrap(), new RegionSelection.Country("jp"), VpnProtocol.OpenVpn, null, null);

        Assert.Contains("\"variant\":\"china\"", h.Backend.Bodies.Single());
        Assert.Contains("remote vpn.example.com 443 tcp", config.RenderedConfig);
        Assert.DoesNotContain("proto udp", config.RenderedConfig);
    }

    [Fact]
    public async Task Switch_reconnects_only_a_live_tunnel_and_drops_the_cache_of_another_server()
    {
        var h = new Harness();
        var bootstrap = Fixtures.Bootstrap();
        await h.Manager.ConnectAsync(bootstrap, new RegionSelection.Server("it-wg-1"), VpnProtocol.WireGuard, null, null);

        // Live tunnel: the switch disconnects and connects de-wg-1.
        await h.Manager.SwitchAsync(bootstrap, new RegionSelection.Server("de-wg-1"), VpnProtocol.WireGuard, null, null);
        // No WireGuard server in Japan: refused, and the live tunnel is not taken down.
        var none = await Assert.ThrowsAsync<ApiException>(() =>
            h.Manager.SwitchAsync(bootstrap, new RegionSelection.Country("jp"), VpnProtocol.WireGuard, null, null));
        Assert.Equal("NO_SERVER", none.Code);
        await h.Manager.DisconnectAsync();
        // With the tunnel down this switch makes no tunnel call, and the saved config of the other
        // server is expected to be dropped.
        await h.Manager.SwitchAsync(bootstrap, new RegionSelection.Server("it-wg-2"), VpnProtocol.WireGuard, null, null);

        Assert.Equal(new[] { "connect it-wg-1", "disconnect", "connect de-wg-1", "disconnect" }, h.Tunnel.Calls);
        Assert.False(h.Store.HasConfig());
    }

    /// <summary>Records what the manager asks of the tunnel.</summary>
    private sealed class RecordingTunnel : IVpnTunnel
    {
        public List<string> Calls { get; } = new();
        public VpnTunnelStatus Status { get; private set; }
        public event Action<VpnTunnelStatus>? StatusChanged;

        /// <summary>
        /// Records the option id and reports Connected through both Status and StatusChanged.
        /// </summary>
        public Task ConnectAsync(VpnTunnelConfig config, CancellationToken ct = default)
        {
            Calls.Add("connect " + config.OptionId);
            Status = VpnTunnelStatus.Connected;
            StatusChanged?.Invoke(Status);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the call and sets Disconnected without raising StatusChanged.
        /// </summary>
        public Task DisconnectAsync(CancellationToken ct = default)
        {
            Calls.Add("disconnect");
            Status = VpnTunnelStatus.Disconnected;
            return Task.CompletedTask;
        }
    }
}
