/*
 * Turns one snapshot of app, component, account and tunnel state into an ordered list of checks
 * for a health report, each carrying an id, an Italian title, a severity, detail text and
 * sometimes a remedy hint. Build calls one builder per category in a fixed order: system,
 * elevation, components, WinTUN, API, session, plan, tunnel and last error. A builder that returns
 * null means its check does not apply and is left out, so the report's length varies with the
 * input. DescribeCategory is public, and BuildLastError also uses it to turn a classified
 * exception into a title and next step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Telvalio.Core.Vpn;

namespace Telvalio.Core.Diagnostics
{
    public static class HealthDiagnostics
    {
        public static HealthReport Build(HealthDiagnosticsInput input)
        {
            // Only the input object itself is required; every null or missing field inside it is
            // handled by the builder that reads it.
            if (input == null) throw new ArgumentNullException(nameof(input));

            var checks = new List<DiagnosticCheck>();

            // ---- System / app ----
            checks.Add(BuildSystemInfo(input));
            // System info, elevation, WinTUN and session always produce exactly one check each, so
            // those four entries are in every report.
            checks.Add(BuildElevation(input));

            // ---- VPN components ----
            foreach (var c in BuildComponents(input)) checks.Add(c);
            // Components contribute one Info entry or two per-engine entries, depending on whether
            // a component report exists.
            checks.Add(BuildWintun(input));

            // ---- API / account ----
            var api = BuildApi(input);
            // BuildApi returns null when reachability was never probed, so no API entry appears at
            // all instead of an Info placeholder.
            if (api != null) checks.Add(api);
            checks.Add(BuildSession(input));
            var plan = BuildPlan(input);
            // The plan check depends on login, so it is absent whenever the session check above
            // reports no login.
            if (plan != null) checks.Add(plan);

            // ---- Tunnel state ----
            var tun = BuildTunnel(input);
            if (tun != null) checks.Add(tun);

            // ---- Last error ----
            var err = BuildLastError(input);
            if (err != null) checks.Add(err);

            return new HealthReport(checks);
        }

        // ================================================================
        // Category builders — each pure: input in, check out
        // ================================================================

        static DiagnosticCheck BuildSystemInfo(HealthDiagnosticsInput i)
        {
            var sb = new StringBuilder();
            // A missing version or architecture prints "?" so the line keeps its shape; version
            // "1.2" and arch "x64" with no OS text give "v1.2 · arch x64".
            sb.Append("v").Append(string.IsNullOrEmpty(i.AppVersion) ? "?" : i.AppVersion);
            sb.Append(" · arch ").Append(string.IsNullOrEmpty(i.Architecture) ? "?" : i.Architecture);
            if (!string.IsNullOrEmpty(i.OsDescription)) sb.Append(" · ").Append(i.OsDescription);
            // The app folder goes on its own line after a newline, below the version summary.
            if (!string.IsNullOrEmpty(i.AppDirectory)) sb.Append("\n").Append(i.AppDirectory);
            return new DiagnosticCheck("system.info", "Sistema e app",
                DiagnosticSeverity.Info, sb.ToString());
        }

        static DiagnosticCheck BuildElevation(HealthDiagnosticsInput i)
        {
            // IsElevated is tri-state: null means unknown and gives Info, true gives Ok, and false
            // gives a Warning with the run-as-administrator hint.
            if (!i.IsElevated.HasValue)
                return new DiagnosticCheck("system.elevation", "Privilegi", DiagnosticSeverity.Info,
                    "Livello privilegi non determinato.");

            if (i.IsElevated.Value)
                return new DiagnosticCheck("system.elevation", "Privilegi", DiagnosticSeverity.Ok,
                    "L'app è in esecuzione come amministratore.");
            return new DiagnosticCheck("system.elevation", "Privilegi", DiagnosticSeverity.Warning,
                "L'app NON è elevata. La creazione dell'adattatore VPN può fallire.",
                "Avvia Telvalio VPN come amministratore (clic destro → Esegui come amministratore), " +
                "oppure installa l'app con l'installer che registra il servizio del tunnel.");
        }

        static IEnumerable<DiagnosticCheck> BuildComponents(HealthDiagnosticsInput i)
        {
            var report = i.Components;
            // Without a component report a single Info check stands in for both engine checks.
            if (report == null)
            {
                yield return new DiagnosticCheck("vpn.components", "Componenti VPN",
                    DiagnosticSeverity.Info, "Diagnostica componenti non disponibile.");
                yield break;
            }

            // The app directory is passed on so ComponentCheck can tell a bundled binary from a
            // system-installed one.
            yield return ComponentCheck("vpn.speed", "Speed (AmneziaWG)", report.WireGuard, report.AppDirectory);
            yield return ComponentCheck("vpn.masked", "Masked (OpenVPN)", report.OpenVpn, report.AppDirectory);
        }

        static DiagnosticCheck ComponentCheck(string id, string title, VpnComponentStatus s, string appDirectory)
        {
            if (s.Found)
            {
                // The detail names the resolved file and its origin, then the full path on a
                // second line.
                var src = IsSystemPath(s.ResolvedPath, appDirectory) ? " (da installazione di sistema)" : " (incluso nel pacchetto)";
                return new DiagnosticCheck(id, title, DiagnosticSeverity.Ok,
                    "Userà: " + s.ResolvedFile + src + "\n" + s.ResolvedPath);
            }
            // Every name that was tried is listed; two names "a.exe" and "b.exe" give "a.exe /
            // b.exe".
            var searched = string.Join(" / ", s.SearchedNames);
            return new DiagnosticCheck(id, title, DiagnosticSeverity.Fail,
                "Binario non trovato. Cercati: " + searched + ".",
                "Includi il binario in 'vpn\\' eseguendo scripts\\fetch-vpn-binaries.ps1 -Download, " +
                "oppure installa il client (" + title + ") sul PC: il fallback di sistema lo userà.");
        }

        static DiagnosticCheck BuildWintun(HealthDiagnosticsInput i)
        {
            // Same tri-state as elevation: null is unknown, true is Ok, false is a Warning.
            if (!i.WintunPresent.HasValue)
                return new DiagnosticCheck("vpn.wintun", "Driver WinTUN", DiagnosticSeverity.Info,
                    "Presenza di wintun.dll non determinata.");
            if (i.WintunPresent.Value)
                return new DiagnosticCheck("vpn.wintun", "Driver WinTUN", DiagnosticSeverity.Ok,
                    "wintun.dll è disponibile.");
            return new DiagnosticCheck("vpn.wintun", "Driver WinTUN", DiagnosticSeverity.Warning,
                "wintun.dll non risulta tra i file inclusi.",
                "WinTUN è richiesto da AmneziaWG/WireGuard. Esegui scripts\\fetch-vpn-binaries.ps1 (lo include " +
                "in vpn\\), oppure verrà fornito dal client AmneziaWG/WireGuard installato.");
        }

        static DiagnosticCheck BuildApi(HealthDiagnosticsInput i)
        {
            if (!i.ApiReachable.HasValue) return null; // not checked
            // An empty base URL is shown as "(endpoint)" so the message still reads as a sentence.
            var where = string.IsNullOrEmpty(i.ApiBaseUrl) ? "(endpoint)" : i.ApiBaseUrl;
            // The HTTP status is appended in both outcomes when known, so an unreachable result
            // can still show " (HTTP 503)" from the server.
            if (i.ApiReachable.Value)
                return new DiagnosticCheck("api.reachable", "Connettività backend", DiagnosticSeverity.Ok,
                    "Endpoint raggiungibile: " + where +
                    (i.ApiHttpStatus.HasValue ? $" (HTTP {i.ApiHttpStatus})" : ""));
            return new DiagnosticCheck("api.reachable", "Connettività backend", DiagnosticSeverity.Fail,
                "Endpoint NON raggiungibile: " + where +
                (i.ApiHttpStatus.HasValue ? $" (HTTP {i.ApiHttpStatus})" : ""),
                "Verifica la connessione di rete, eventuali firewall/proxy e che l'endpoint API in " +
                "appsettings.json sia corretto. Se sei in Cina, la rete potrebbe bloccare l'endpoint.");
        }

        static DiagnosticCheck BuildSession(HealthDiagnosticsInput i)
        {
            // Session state is a plain boolean, so this check never reports "unknown".
            if (i.IsLoggedIn)
                return new DiagnosticCheck("account.session", "Sessione", DiagnosticSeverity.Ok,
                    "Accesso effettuato.");
            return new DiagnosticCheck("account.session", "Sessione", DiagnosticSeverity.Warning,
                "Nessun accesso effettuato.",
                "Effettua il login. Senza sessione valida non è possibile ottenere la configurazione VPN.");
        }

        static DiagnosticCheck BuildPlan(HealthDiagnosticsInput i)
        {
            // Skipped when logged out, since the session check already warns, or when plan access
            // was not determined.
            if (!i.IsLoggedIn || !i.CanUseVpn.HasValue) return null;
            if (i.CanUseVpn.Value)
                return new DiagnosticCheck("account.plan", "Piano / accesso VPN", DiagnosticSeverity.Ok,
                    string.IsNullOrEmpty(i.PlanName) ? "Accesso VPN consentito." : "Piano: " + i.PlanName + ".");
            return new DiagnosticCheck("account.plan", "Piano / accesso VPN", DiagnosticSeverity.Fail,
                "Accesso VPN non consentito dal piano corrente (nessun piano/quota esaurita).",
                "Ricarica o attiva un piano dal portale. La connessione resta bloccata finché l'accesso " +
                "non è consentito.");
        }

        static DiagnosticCheck BuildTunnel(HealthDiagnosticsInput i)
        {
            // No tunnel status means no tunnel entry in the report.
            if (!i.TunnelStatus.HasValue) return null;
            // The protocol suffix is empty when none is selected, so "Connesso." and "Connesso ·
            // X." are both well formed.
            var proto = string.IsNullOrEmpty(i.SelectedProtocol) ? "" : " · " + i.SelectedProtocol;
            switch (i.TunnelStatus.Value)
            {
                case VpnTunnelStatus.Connected:
                    return new DiagnosticCheck("tunnel.status", "Stato tunnel", DiagnosticSeverity.Ok,
                        "Connesso" + proto + ".");
                case VpnTunnelStatus.Connecting:
                    return new DiagnosticCheck("tunnel.status", "Stato tunnel", DiagnosticSeverity.Info,
                        "Connessione in corso" + proto + ".");
                case VpnTunnelStatus.Disconnecting:
                    return new DiagnosticCheck("tunnel.status", "Stato tunnel", DiagnosticSeverity.Info,
                        "Disconnessione in corso" + proto + ".");
                // Disconnected and any other enum value fall here, all reported as Info.
                default:
                    return new DiagnosticCheck("tunnel.status", "Stato tunnel", DiagnosticSeverity.Info,
                        "Disconnesso" + proto + ".");
            }
        }

        static DiagnosticCheck BuildLastError(HealthDiagnosticsInput i)
        {
            // Nothing to report unless an exception or an error text is present.
            if (i.LastError == null && string.IsNullOrEmpty(i.LastErrorText)) return null;
            // Don't show a stale error if we're currently connected.
            if (i.TunnelStatus == VpnTunnelStatus.Connected) return null;

            // An exception takes precedence over LastErrorText: it is classified, its category is
            // mapped to a title and hint, and the detail reads "title: TypeName — message".
            if (i.LastError != null)
            {
                var c = VpnErrorClassifier.Classify(i.LastError);
                var meta = DescribeCategory(c.Category);
                return new DiagnosticCheck("error.last", "Ultimo errore", DiagnosticSeverity.Fail,
                    meta.Title + ": " + i.LastError.GetType().Name + " — " + i.LastError.Message,
                    meta.Hint);
            }
            // A text-only error has no category, so it gets a generic hint pointing to the logs.
            return new DiagnosticCheck("error.last", "Ultimo errore", DiagnosticSeverity.Fail,
                i.LastErrorText,
                "Consulta i log per il dettaglio tecnico e l'orario dell'errore.");
        }

        /// <summary>Maps a classified error category to a human title + next step.</summary>
        public static (string Title, string Hint) DescribeCategory(VpnErrorCategory category)
        {
            // Each listed category has its own title and hint; any other value, including
            // unclassified errors, falls to the default entry.
            switch (category)
            {
                case VpnErrorCategory.ComponentMissing:
                    return ("Componente VPN mancante",
                        "Includi i binari in vpn\\ (scripts\\fetch-vpn-binaries.ps1 -Download) " +
                        "o installa il client VPN.");
                case VpnErrorCategory.Configuration:
                    return ("Configurazione non valida",
                        "Riprova la connessione: la config viene riprovisionata. Se persiste, ri-effettua il login.");
                case VpnErrorCategory.Permissions:
                    return ("Privilegi insufficienti",
                        "Esegui l'app come amministratore o installa il servizio del tunnel con l'installer.");
                case VpnErrorCategory.DriverOrService:
                    return ("Driver/servizio non disponibile",
                        "Assicurati che WinTUN sia presente (vpn\\wintun.dll) e che il servizio del tunnel " +
                        "possa avviarsi (admin).");
                case VpnErrorCategory.Network:
                    return ("Rete non raggiungibile",
                        "Controlla la connessione, firewall/proxy e l'endpoint API. In Cina l'endpoint " +
                        "potrebbe essere bloccato.");
                case VpnErrorCategory.Server:
                    return ("Errore lato server",
                        "Riprova tra poco. Se persiste, il servizio backend potrebbe essere temporaneamente non disponibile.");
                case VpnErrorCategory.Authentication:
                    return ("Sessione scaduta o non valida",
                        "Effettua di nuovo il login.");
                case VpnErrorCategory.PlanInactive:
                    return ("Piano non attivo / quota esaurita",
                        "Ricarica o attiva un piano dal portale.");
                default:
                    return ("Errore non determinato",
                        "Consulta i log per il dettaglio. Riprova; se persiste, copia il report e contatta il supporto.");
            }
        }

        static bool IsSystemPath(string path, string appDirectory)
        {
            // An empty path is never treated as a system path, so it is labelled as bundled.
            if (string.IsNullOrEmpty(path)) return false;
            // A path under the app's own folder is bundled, even when the app is installed under
            // Program Files. Otherwise matching is case-insensitive and on substrings. For example,
            // "C:\Program Files\X\y.exe" counts as a system path.
            if (!string.IsNullOrEmpty(appDirectory) && path.StartsWith(appDirectory, StringComparison.OrdinalIgnoreCase)) return false;
            // Lowercased once for the substring tests; "C:\Windows\System32\x.exe" becomes
            // "c:\windows\system32\x.exe", which contains "\windows\" and so returns true.
            var p = path.ToLowerInvariant();
            return p.Contains("program files") || p.Contains(@"\windows\") || p.Contains("/program files/");
        }
    }
}
