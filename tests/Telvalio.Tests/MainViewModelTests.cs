/*
 * Builds a MainViewModel over in-memory token and key-value stores, a routed HTTP handler and a
 * real WindowsVpnTunnel. It then drives the view model through login, session restore, connect and
 * disconnect, server and protocol switches, and the failure paths. Each test makes a fresh
 * Program, which points the engine state at its own temp folder, registers the backend routes and
 * wires the view model. Assertions read the view model together with the requests the backend
 * recorded. Program sets a process-wide environment variable, so a second Program built at the
 * same time would move the first one's engine state.
 */
using Telvalio.App.Platform;
using Telvalio.App.ViewModels;
using Telvalio.Core.Api;
using Telvalio.Core.Api.Models;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Storage;
using Telvalio.Core.Vpn;
using Xunit;

namespace Telvalio.Tests;

/// <summary>
/// The view model joined as App.OnStartup joins it, with the real WindowsVpnTunnel driving the engine
/// stand-ins of stubs/vpn. The tests of this class run one at a time, so they share the engines' state.
/// </summary>
public class MainViewModelTests
{
    /// <summary>
    /// Holds one wired view model and every collaborator a test inspects; the environment variable
    /// is set first, before any tunnel or view model exists.
    /// </summary>
    private sealed class Program
    {
        public FakeBackend Backend { get; } = new();
        public MemoryTokenStore Tokens { get; }
        public MemoryKeyValueStore Kv { get; } = new();
        public BootstrapStore BootstrapStore { get; }
        public WindowsVpnTunnel Tunnel { get; }
        /// <summary>
        /// A fresh folder per Program, so the engine files checked below (engine/telvalio.conf,
        /// telvalio.ovpn) of one test never meet another's.
        /// </summary>
        public string TunnelDir { get; } = Fixtures.TempDir();
        public MainViewModel Vm { get; }

        /// <summary>
        /// A null tokens argument gives a signed-out store; a null bootstrap makes the bootstrap
        /// route answer Fixtures.Bootstrap(), which allows the VPN.
        /// </summary>
        public Program(MemoryTokenStore? tokens = null, BootstrapResponse? bootstrap = null)
        {
            Environment.SetEnvironmentVariable("AMNEZIAWG_STUB_STATE", Path.Combine(TunnelDir, "engine"));
            Tokens = tokens ?? new MemoryTokenStore();
            BootstrapStore = new BootstrapStore(Kv);
            // Only a login body containing "password":"secret" gets tokens; any other password
            // gets 401 INVALID_CREDENTIALS with the message the wrong-password test expects. The
            // loads it-wg-1 = 90 and it-wg-2 = 20 make automatic selection land on it-wg-2.
            // Provisioning picks the OpenVPN or WireGuard reply by whether the request body
            // mentions OPENVPN.
            Backend
                .On("POST /api/auth/mobile/login", (_, body) => body!.Contains("\"password\":\"secret\"")
                    ? FakeBackend.Ok(new { accessToken = Fixtures.Jwt(3600), refreshToken = "r1", user = new { email = "anna@example.com" } })
                    : FakeBackend.Error(401, "INVALID_CREDENTIALS", "Email o password errati"))
                .On("GET /api/mobile/bootstrap", () => FakeBackend.Ok(bootstrap ?? Fixtures.Bootstrap()))
                .On("GET /api/mobile/vpn/catalog", () => FakeBackend.Ok(Fixtures.Catalog()))
                .On("GET /api/mobile/vpn/server-load", () => FakeBackend.Ok(new { loads = new Dictionary<string, int> { ["it-wg-1"] = 90, ["it-wg-2"] = 20 } }))
                .On("POST /api/mobile/vpn/provision", (_, body) => body!.Contains("OPENVPN")
                    ? FakeBackend.Ok(new { config = new { ovpn = Fixtures.Ovpn } })
                    : FakeBackend.Ok(new { config = Fixtures.WireGuardConfig() }));
            var api = Fixtures.Api(Backend, Tokens);
            // The tunnel gets the repository's stubs folder and the per-test folder, a logger that
            // writes nothing, and null for its last two arguments.
            Tunnel = new WindowsVpnTunnel(Path.Combine(Fixtures.RepoRoot(), "stubs"), TunnelDir, NullAppLogger.Instance, null, null);
            Vm = new MainViewModel(api, Tokens, BootstrapStore, new VpnConfigStore(Kv), new VpnServerCatalog(), Tunnel);
        }

        /// <summary>
        /// Calls and Bodies are appended together under one lock, so index i of each belongs to the
        /// same request; the provisioning bodies are kept, newest first, and last - 1 are skipped.
        /// Example: last = 1 gives the newest body, last = 2 the one before it; with fewer
        /// provisioning calls than last, First throws.
        /// </summary>
        public string? Provisioned(int last = 1) =>
            Backend.Bodies.Where((_, i) => Backend.Calls[i] == "POST /api/mobile/vpn/provision").Reverse().Skip(last - 1).First();
    }

    [Fact]
    public async Task Login_saves_tokens_caches_the_account_and_loads_the_catalog()
    {
        var p = new Program();
        // The address is padded with spaces, and login is still expected to succeed.
        p.Vm.Email = " anna@example.com ";

        Assert.True(await p.Vm.LoginAsync("secret"));

        Assert.True(p.Vm.IsLoggedIn);
        Assert.False(p.Vm.IsBusy);
        Assert.Equal("r1", p.Tokens.RefreshToken);
        Assert.Equal("anna@example.com", p.BootstrapStore.Load()!.Email);
        Assert.Equal("Pro", p.Vm.Bootstrap!.Entitlement.PlanName);
        Assert.True(p.Vm.HasHierarchy);
        // Both Italian WireGuard options come back in catalog sort order (1, then 2).
        Assert.Equal(new[] { "it-wg-1", "it-wg-2" }, p.Vm.ServersFor("it", VpnProtocol.WireGuard).Select(o => o.ApiId));
        Assert.Equal("https://example.com/recharge", p.Vm.RechargeUrl());
    }

    [Fact]
    public async Task Empty_or_malformed_email_is_refused_before_any_request()
    {
        var p = new Program();

        // Empty, no domain, and a space in place of the @: each is refused with a message, and the
        // check below proves no request was ever sent.
        foreach (var email in new[] { "", "anna@", "anna example.com" })
        {
            p.Vm.Email = email;
            Assert.False(await p.Vm.LoginAsync("secret"));
            Assert.False(string.IsNullOrEmpty(p.Vm.ErrorMessage));
        }
        Assert.Empty(p.Backend.Calls);
    }

    [Fact]
    public async Task Wrong_password_shows_the_server_message_and_keeps_no_session()
    {
        var p = new Program();
        p.Vm.Email = "anna@example.com";

        Assert.False(await p.Vm.LoginAsync("wrong"));

        Assert.Equal("Email o password errati", p.Vm.ErrorMessage);
        Assert.False(p.Vm.IsLoggedIn);
        Assert.False(p.Tokens.IsLoggedIn);
    }

    [Fact]
    public async Task Initialize_restores_a_stored_session_from_cache_and_refreshes_it()
    {
        // The cache is written with VPN blocked (NO_PLAN) in a separate store and copied into the
        // program's store. CanUseVpn being true after initialization shows that the freshly
        // fetched default bootstrap replaced the cached one.
        var cache = new MemoryKeyValueStore();
        new BootstrapStore(cache).Save("anna@example.com", Fixtures.Bootstrap(false, "NO_PLAN"));
        var p = new Program(Fixtures.SignedIn());
        foreach (var kv in cache.Values) p.Kv.Set(kv.Key, kv.Value);

        await p.Vm.InitializeAsync();

        Assert.True(p.Vm.IsLoggedIn);
        Assert.Equal("anna@example.com", p.Vm.Email);
        Assert.True(p.Vm.Bootstrap!.Access.CanUseVpn);
        Assert.NotEmpty(p.Vm.Catalog.LiveOptions);
    }

    [Fact]
    public async Task Connect_and_disconnect_drive_both_engines()
    {
        var p = new Program(Fixtures.SignedIn());
        await p.Vm.InitializeAsync();

        // With loads it-wg-1 = 90 and it-wg-2 = 20, the automatic choice should provision it-wg-2.
        await p.Vm.ConnectAsync();
        Assert.True(p.Vm.IsConnected);
        // Automatic takes the least loaded server.
        Assert.Contains("it-wg-2", p.Provisioned());
        // The rendered WireGuard config exists in the engine state folder only while connected;
        // disconnect removes it.
        Assert.True(File.Exists(Path.Combine(p.TunnelDir, "engine", "telvalio.conf")));
        await p.Vm.DisconnectAsync();
        Assert.Equal(VpnTunnelStatus.Disconnected, p.Vm.TunnelStatus);
        Assert.False(File.Exists(Path.Combine(p.TunnelDir, "engine", "telvalio.conf")));

        // The provision body now carries OPENVPN, so the route answers with Fixtures.Ovpn, whose
        // first line is "client".
        p.Vm.SelectedProtocol = VpnProtocol.OpenVpn;
        await p.Vm.ConnectAsync();
        Assert.True(p.Vm.IsConnected);
        Assert.Contains("client", File.ReadAllText(Path.Combine(p.TunnelDir, "telvalio.ovpn")));
        await p.Vm.DisconnectAsync();
        Assert.False(p.Vm.IsConnected);
    }

    [Fact]
    public async Task Server_selection_and_protocol_switch_reconnect_a_live_tunnel()
    {
        var p = new Program(Fixtures.SignedIn());
        await p.Vm.InitializeAsync();
        await p.Vm.ConnectAsync();

        // A selection made while connected reconnects, so the newest provision body names the
        // chosen server.
        await p.Vm.ApplyServerSelectionAsync(new RegionSelection.Server("it-wg-1"));
        Assert.True(p.Vm.IsConnected);
        Assert.Contains("\"option\":\"it-wg-1\"", p.Provisioned());

        // it-wg-1 has no OpenVPN variant, so the selection widens to its country; Italy's only
        // OpenVPN option is it-ovpn-1.
        await p.Vm.ApplyProtocolAsync(VpnProtocol.OpenVpn);
        Assert.True(p.Vm.IsConnected);
        Assert.Contains("\"option\":\"it-ovpn-1\"", p.Provisioned());
        Assert.IsType<RegionSelection.Country>(p.Vm.RegionSelection);
        await p.Vm.DisconnectAsync();

        // Not connected: the choice is stored and nothing is started.
        await p.Vm.ApplyServerSelectionAsync(RegionSelection.Automatic);
        Assert.Equal(VpnTunnelStatus.Disconnected, p.Vm.TunnelStatus);
    }

    [Fact]
    public async Task Engine_refusing_the_config_leaves_the_tunnel_in_error_with_the_cause()
    {
        var p = new Program(Fixtures.SignedIn());
        // An endpoint without a port; registering the same route again replaces the constructor's
        // handler.
        p.Backend.On("POST /api/mobile/vpn/provision", () => FakeBackend.Ok(new { config = Fixtures.WireGuardConfig(endpoint: "no-port") }));
        await p.Vm.InitializeAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => p.Vm.ConnectAsync());

        Assert.Equal(VpnTunnelStatus.Error, p.Vm.TunnelStatus);
        // The tunnel keeps the very exception it threw, and DescribeError maps it to the driver
        // error key.
        Assert.Same(ex, p.Tunnel.LastConnectError);
        Assert.Contains("Endpoint", ex.Message);
        Assert.Equal("error_vpn_driver", p.Vm.DescribeError(ex));
    }

    [Fact]
    public async Task Blocked_plan_is_refused_with_its_reason_before_provisioning()
    {
        // The bootstrap the backend returns blocks the VPN with QUOTA_EXHAUSTED.
        var p = new Program(Fixtures.SignedIn(), Fixtures.Bootstrap(false, "QUOTA_EXHAUSTED"));
        await p.Vm.InitializeAsync();

        var ex = await Assert.ThrowsAsync<VpnAccessBlockedException>(() => p.Vm.ConnectAsync());

        Assert.Equal("connect_blocked_quota_exhausted", ex.MessageKey);
        Assert.Equal("connect_blocked_quota_exhausted", p.Vm.DescribeError(ex));
        // The exception carries the specific key, while BlockedMessage on this bootstrap is
        // expected to give the generic one.
        Assert.Equal("connect_blocked_generic", p.Vm.BlockedMessage(p.Vm.Bootstrap!));
        Assert.Equal(0, p.Backend.Count("POST /api/mobile/vpn/provision"));
    }

    [Fact]
    public async Task Expired_session_during_connect_ends_the_session()
    {
        // The access token expired a minute ago, and every refresh attempt gets 401.
        var tokens = new MemoryTokenStore();
        tokens.SaveTokens(Fixtures.Jwt(-60), "stale");
        var p = new Program(tokens);
        p.Backend.On("POST /api/auth/mobile/refresh", () => FakeBackend.Error(401, "INVALID_REFRESH", "used"));
        p.Vm.Email = "anna@example.com";
        // Login needs no refresh, so it succeeds and stores a fresh access token.
        Assert.True(await p.Vm.LoginAsync("secret"));
        // Re-expiring the token makes the next authorized call refresh, and the 401 there ends in
        // SessionExpiredException.
        tokens.SaveTokens(Fixtures.Jwt(-60), "stale");

        await Assert.ThrowsAsync<SessionExpiredException>(() => p.Vm.ConnectAsync());
        // Logout is expected to clear the tokens and the cached bootstrap and to leave the tunnel
        // disconnected.
        p.Vm.Logout();

        Assert.False(p.Tokens.IsLoggedIn);
        Assert.False(p.Vm.IsLoggedIn);
        Assert.Null(p.BootstrapStore.Load());
        Assert.Equal(VpnTunnelStatus.Disconnected, p.Vm.TunnelStatus);
    }
}
