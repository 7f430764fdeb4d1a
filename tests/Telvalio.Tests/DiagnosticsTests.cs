using Telvalio.Core.Api;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Vpn;
using Xunit;

namespace Telvalio.Tests;

public class DiagnosticsTests
{
    private static readonly string App = Path.Combine("C:", "app");

    private static VpnBinaryResolver Resolver(params string[] existing) =>
        new(App, existing.Contains, dir => existing.Where(f => Path.GetDirectoryName(f) == dir).Select(Path.GetFileName)!,
            systemDirs: new[] { "sysA", "sysB", "sysa" });

    [Fact]
    public void Binary_resolver_prefers_configured_then_app_folders_by_name_then_system_folders()
    {
        var vpnAwg = Path.Combine(App, "vpn", "awg.exe");
        var rootAmnezia = Path.Combine(App, "amneziawg.exe");
        var sysAWireguard = Path.Combine("sysA", "wireguard.exe");
        var sysBAmnezia = Path.Combine("sysB", "amneziawg.exe");

        // A configured path that exists wins over every other location.
        Assert.Equal("custom.exe", Resolver("custom.exe", rootAmnezia).ResolveWireGuard("custom.exe"));
        // A configured path that is missing falls through to the app folders. There amneziawg.exe
        // in the root beats awg.exe under vpn.
        Assert.Equal(rootAmnezia, Resolver(vpnAwg, rootAmnezia).ResolveWireGuard("missing.exe"));
        // System folders are searched in order. A wireguard.exe in sysA beats amneziawg.exe in
        // sysB.
        Assert.Equal(sysAWireguard, Resolver(sysAWireguard, sysBAmnezia).ResolveWireGuard());
        Assert.Equal(new[] { "sysA", "sysB" }, Resolver().SystemDirectories());
        // The exception lists every searched path and the files that were present, so the report
        // can show both.
        var missing = Assert.Throws<VpnComponentMissingException>(() => Resolver(vpnAwg).ResolveOpenVpn());
        Assert.Contains(Path.Combine("sysB", "openvpn.exe"), missing.SearchedPaths);
        Assert.Contains("awg.exe", missing.PresentFiles);
    }

    [Fact]
    public void Vpn_diagnostics_report_found_and_missing_components()
    {
        // Only openvpn.exe exists, so WireGuard is missing and the overall state is incomplete.
        var report = VpnDiagnostics.Build(Resolver(Path.Combine(App, "vpn", "openvpn.exe")), App, "x64");

        Assert.False(report.WireGuard.Found);
        Assert.Equal("openvpn.exe", report.OpenVpn.ResolvedFile);
        Assert.False(report.AllComponentsAvailable);
        var text = report.ToText();
        Assert.Contains("componente MANCANTE", text);
        Assert.Contains("Stato complessivo: INCOMPLETO", text);
    }

    [Fact]
    public void Health_report_orders_checks_and_renders_problems_with_fixes()
    {
        var input = new HealthDiagnosticsInput
        {
            AppVersion = "1.0.0",
            Architecture = "x64",
            IsElevated = false,
            Components = VpnDiagnostics.Build(Resolver(), App, "x64"),
            WintunPresent = true,
            ApiReachable = true,
            ApiBaseUrl = "https://api.example.com",
            ApiHttpStatus = 200,
            IsLoggedIn = true,
            CanUseVpn = false,
            TunnelStatus = VpnTunnelStatus.Disconnected,
            LastError = new ApiException("RATE_LIMITED", "slow", 429),
        };

        var report = HealthDiagnostics.Build(input);

        // The check order is part of the report and the text rendering follows it.
        Assert.Equal(new[] { "system.info", "system.elevation", "vpn.speed", "vpn.masked", "vpn.wintun", "api.reachable",
            "account.session", "account.plan", "tunnel.status", "error.last" }, report.Checks.Select(c => c.Id));
        Assert.Equal(DiagnosticSeverity.Fail, report.Overall);
        Assert.Equal((4, 1), (report.FailCount, report.WarningCount));
        Assert.StartsWith("Errore lato server", report.Checks.Last().Detail);
        var text = report.ToText();
        Assert.Contains("Stato complessivo: ERRORE (problemi: 4 errori, 1 avvisi)", text);
        Assert.Contains("[X] Piano / accesso VPN", text);
        // A default input, with no session, still renders a fix hint.
        Assert.Contains("→ Fix: Effettua", HealthDiagnostics.Build(new HealthDiagnosticsInput()).ToText());
    }

    [Fact]
    public void Health_report_leaves_out_unchecked_sections_and_a_stale_error_while_connected()
    {
        var report = HealthDiagnostics.Build(new HealthDiagnosticsInput
        {
            IsLoggedIn = true,
            TunnelStatus = VpnTunnelStatus.Connected,
            LastErrorText = "old failure",
        });

        // Sections whose inputs are unset are left out, and a last error is dropped while the
        // tunnel is connected.
        Assert.DoesNotContain(report.Checks, c => c.Id is "api.reachable" or "account.plan" or "error.last");
        Assert.Equal(DiagnosticSeverity.Ok, report.Overall);
    }

    [Fact]
    public void Classifier_maps_failures_to_categories_and_keys()
    {
        VpnErrorInfo C(Exception ex) => VpnErrorClassifier.Classify(ex);

        Assert.Equal(VpnErrorCategory.ComponentMissing, C(new VpnComponentMissingException("OpenVPN", new[] { "openvpn.exe" }, new string[0])).Category);
        Assert.Equal("connect_blocked_no_plan", C(new VpnAccessBlockedException("connect_blocked_no_plan")).MessageKey);
        // An empty key falls back to connect_blocked_generic.
        Assert.Equal("connect_blocked_generic", C(new VpnAccessBlockedException("")).MessageKey);
        Assert.Equal(VpnErrorCategory.Authentication, C(new SessionExpiredException()).Category);
        // The UNAUTHENTICATED code means Authentication whatever the HTTP status.
        Assert.Equal(VpnErrorCategory.Authentication, C(new ApiException("UNAUTHENTICATED", "x", 500)).Category);
        // QUOTA_EXHAUSTED coming from the API maps to the generic blocked key.
        Assert.Equal("connect_blocked_generic", C(new ApiException("QUOTA_EXHAUSTED", "x", 402)).MessageKey);
        // Status 429 picks the rate-limit key even with an unknown code.
        Assert.Equal("api_rate_limit", C(new ApiException("X", "x", 429)).MessageKey);
        Assert.Equal("error_server", C(new ApiException("HTTP_503", "x", 503)).MessageKey);
        Assert.Equal("error_network_generic", C(new ApiException("NETWORK_ERROR", "x")).MessageKey);
        // Plain exceptions are classified by their message text.
        Assert.Equal(VpnErrorCategory.Permissions, C(new Exception("Access is denied to the tunnel service")).Category);
        Assert.Equal(VpnErrorCategory.DriverOrService, C(new Exception("amneziawg.exe /installtunnelservice x: exit code 1")).Category);
        Assert.Equal(VpnErrorCategory.Network, C(new Exception("Connection timed out")).Category);
        Assert.Equal(VpnErrorCategory.Unknown, C(new Exception("boom")).Category);
    }

    [Fact]
    public void Status_presentation_shows_a_failed_connect_only_once_disconnected()
    {
        // A failed connect changes the key only once the tunnel is Disconnected.
        Assert.Equal("connect_failed", VpnStatusPresentation.StatusKey(VpnTunnelStatus.Disconnected, connectionFailed: true));
        Assert.Equal("status_connecting", VpnStatusPresentation.StatusKey(VpnTunnelStatus.Connecting, connectionFailed: true));
        Assert.Equal(VpnStatusColor.Danger, VpnStatusPresentation.StatusColor(VpnTunnelStatus.Disconnected, true));
        Assert.Equal(VpnStatusColor.Success, VpnStatusPresentation.StatusColor(VpnTunnelStatus.Connected));
        Assert.Equal(VpnStatusColor.Muted, VpnStatusPresentation.StatusColor(VpnTunnelStatus.Connecting));
        Assert.Equal(("action_disconnect", "on"), (VpnStatusPresentation.ButtonLabelKey(VpnTunnelStatus.Connected), VpnStatusPresentation.ButtonTag(VpnTunnelStatus.Connected)));
        Assert.Equal(("action_connect", "failed"), (VpnStatusPresentation.ButtonLabelKey(VpnTunnelStatus.Error), VpnStatusPresentation.ButtonTag(VpnTunnelStatus.Error)));
        Assert.Equal("busy", VpnStatusPresentation.ButtonTag(VpnTunnelStatus.Disconnecting));
        Assert.True(VpnStatusPresentation.IsBusy(VpnTunnelStatus.Disconnecting));
    }

    [Fact]
    public void Country_flags_give_chip_labels_from_emoji_code_or_name()
    {
        Assert.Equal("IT", CountryFlags.ChipLabel("🇮🇹"));
        Assert.Equal("DE", CountryFlags.ChipLabel(" de "));
        // With an empty flag, the first two letters of the trimmed name are used, upper-cased.
        Assert.Equal("NE", CountryFlags.ChipLabel("", " new york"));
        // A lone regional indicator and a name with no letters both give the bullet placeholder.
        Assert.Equal("•", CountryFlags.ChipLabel("🇮", "42"));
        Assert.Equal("🇯🇵", CountryFlags.ToEmoji("jp"));
    }
}
