using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Telvalio.App.ViewModels;
using Telvalio.Core.Diagnostics;

namespace Telvalio.App.Platform;

/// <summary>
/// Raccoglie le informazioni diagnostiche a partire dai servizi realmente
/// disponibili (tunnel, view-model, file system). Non esegue azioni
/// privilegiate: la UI può attivarle esplicitamente (es. install driver).
/// </summary>
public static class HealthDiagnosticsCollector
{
    /// <summary>
    /// Costruisce il report di diagnostica. Facoltativamente esegue anche un
    /// ping HTTP rapido alla base URL API (se configurata).
    /// <param name="ct">Cancellazione; se l'utente esce dall'app, il ping non
    /// deve continuare a girare in background.</param>
    /// </summary>
    public static async Task<HealthReport> BuildAsync(
        WindowsVpnTunnel tunnel,
        MainViewModel vm,
        string? apiBaseUrl,
        FileLogger? logger,
        bool checkApi = true,
        CancellationToken ct = default)
    {
        // Fields that cannot throw are filled first; riskier probes below each have their own
        // catch, so a partial report is still returned.
        var input = new HealthDiagnosticsInput
        {
            AppVersion   = App.AppVersion(),
            Architecture = WindowsVpnTunnel.CurrentArchitecture(),
            OsDescription = SafeOsDescription(),
            AppDirectory  = AppDomain.CurrentDomain.BaseDirectory,
            LogDirectory  = logger?.LogDirectory,

            IsElevated   = TryIsElevated(),
            IsLoggedIn   = vm.IsLoggedIn,
            TunnelStatus = vm.TunnelStatus,
            SelectedProtocol = vm.SelectedProtocol.ToString(),
            LastError    = tunnel.LastConnectError,
            LastErrorText = string.IsNullOrWhiteSpace(vm.ErrorMessage) ? null : vm.ErrorMessage,
            ApiBaseUrl = apiBaseUrl,
        };

        try
        {
            var comp = tunnel.BuildDiagnostics();
            input.Components = comp;
            // Wintun counts as present only if its DLL is among the files the tunnel reports; if
            // BuildDiagnostics throws, WintunPresent keeps its default.
            input.WintunPresent = comp.PresentFiles.Any(f =>
                string.Equals(f, "wintun.dll", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // best-effort: la diagnostica non deve mai rompere la UI
        }

        var b = vm.Bootstrap;
        // Plan fields are set only when logged in with a bootstrap; otherwise they stay unset
        // rather than showing a previous session's values.
        if (vm.IsLoggedIn && b is not null)
        {
            input.CanUseVpn = b.Access.CanUseVpn;
            input.PlanName  = b.Entitlement.PlanName;
        }

        // With checkApi false or no URL, ApiReachable and ApiHttpStatus stay unset, which differs
        // from a failed ping.
        if (checkApi && !string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            var (reachable, status) = await PingAsync(apiBaseUrl!, ct).ConfigureAwait(false);
            input.ApiReachable  = reachable;
            input.ApiHttpStatus = status;
        }

        return HealthDiagnostics.Build(input);
    }

    private static string? SafeOsDescription()
    {
        try { return RuntimeInformation.OSDescription; } catch { return null; }
    }

    /// <summary>
    /// Null means elevation could not be determined, not that the process is unelevated.
    /// </summary>
    private static bool? TryIsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(id);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return null; }
    }

    private static async Task<(bool reachable, int? status)> PingAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            // A new client per call, with a 5 s timeout, so a single ping is bounded even without
            // cancellation.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SelveVo-Diagnostics");
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl);
            // ResponseHeadersRead returns once headers arrive; the body is never downloaded.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // Any HTTP status, including 404 or 500, counts as reachable; only a transport
            // failure, timeout or cancellation gives (false, null).
            return (true, (int)resp.StatusCode);
        }
        catch
        {
            return (false, null);
        }
    }
}
