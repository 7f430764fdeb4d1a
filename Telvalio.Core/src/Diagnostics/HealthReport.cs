/*
 * Collects DiagnosticCheck entries into one report, counts the Fail and Warning entries, derives a
 * single overall severity from those counts and renders every entry as indented plain text. The
 * counts are not stored: each read of FailCount, WarningCount or Overall scans Checks again, so
 * the report reflects whatever list it was given. HealthDiagnosticsInput is a separate mutable bag
 * of settable values. Its nullable members can be left null when a value was not gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Telvalio.Core.Vpn;

namespace Telvalio.Core.Diagnostics
{
    /// <summary>
    /// Report diagnostico «Salute connessione»: raccoglie i <see cref="DiagnosticCheck"/>
    /// e ne ricava lo stato complessivo.
    /// Niente I/O né logica UI: puro, testabile.
    /// </summary>
    public sealed class HealthReport
    {
        public HealthReport(IReadOnlyList<DiagnosticCheck> checks)
        {
            // A null list becomes an empty one, so both counts are 0 and Overall is Ok. A non-null
            // list is kept as the same reference.
            Checks = checks ?? Array.Empty<DiagnosticCheck>();
        }

        public IReadOnlyList<DiagnosticCheck> Checks { get; }

        public int FailCount => Checks.Count(c => c.Severity == DiagnosticSeverity.Fail);

        public int WarningCount => Checks.Count(c => c.Severity == DiagnosticSeverity.Warning);

        public DiagnosticSeverity Overall
        {
            get
            {
                // Fail outranks Warning, and Info never counts. For example, 1 Fail plus 3 Warning
                // gives Fail, while a report made only of Info entries gives Ok.
                if (FailCount > 0) return DiagnosticSeverity.Fail;
                if (WarningCount > 0) return DiagnosticSeverity.Warning;
                return DiagnosticSeverity.Ok;
            }
        }

        /// <summary>Solo i check che sono problemi (Warning o Fail), per mostrare un elenco compatto.</summary>
        public IEnumerable<DiagnosticCheck> Problems => Checks.Where(c => c.IsProblem);

        /// <summary>Renderizza il report in testo: stile "[OK] Titolo / dettaglio / → Fix:".</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("== Diagnostica salute Telvalio VPN ==");
            // With one Fail and two Warning checks this line reads "Stato complessivo: ERRORE
            // (problemi: 1 errori, 2 avvisi)".
            sb.AppendLine($"Stato complessivo: {Label(Overall)} (problemi: {FailCount} errori, {WarningCount} avvisi)");
            sb.AppendLine();
            foreach (var c in Checks)
            {
                // Each check gets one "[glyph] Title" line. Its Detail and FixHint follow on lines
                // indented four spaces, and each is skipped when null or empty.
                sb.Append('[').Append(Glyph(c.Severity)).Append("] ").Append(c.Title).AppendLine();
                if (!string.IsNullOrEmpty(c.Detail))
                {
                    sb.Append("    ").AppendLine(c.Detail);
                }
                if (!string.IsNullOrEmpty(c.FixHint))
                {
                    sb.Append("    → Fix: ").AppendLine(c.FixHint);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any severity other than Ok, Warning or Fail, including Info, falls to the default arm.
        /// </summary>
        private static string Glyph(DiagnosticSeverity s) => s switch
        {
            DiagnosticSeverity.Ok => "OK",
            DiagnosticSeverity.Warning => "!",
            DiagnosticSeverity.Fail => "X",
            _ => "i",
        };

        private static string Label(DiagnosticSeverity s) => s switch
        {
            DiagnosticSeverity.Ok => "OK",
            DiagnosticSeverity.Warning => "ATTENZIONE",
            DiagnosticSeverity.Fail => "ERRORE",
            _ => "INFO",
        };
    }

    /// <summary>
    /// Nullable bools here have three states, true, false or null, so a caller can leave a check's
    /// input unset instead of forcing false.
    /// </summary>
    public sealed class HealthDiagnosticsInput
    {
        // — Versione del client
        public string AppVersion { get; set; } = "";
        /// <summary>"x64"/"arm64"/"" per sconosciuta.</summary>
        public string Architecture { get; set; } = "";
        public string? OsDescription { get; set; }

        // — Locale
        public string AppDirectory { get; set; } = "";
        public string? LogDirectory { get; set; }
        public bool? IsElevated { get; set; }

        // — VPN components
        public VpnDiagnosticsReport? Components { get; set; }
        public bool? WintunPresent { get; set; }

        // — API
        public bool? ApiReachable { get; set; }
        public string? ApiBaseUrl { get; set; }
        public int? ApiHttpStatus { get; set; }

        // — Stato account
        public bool IsLoggedIn { get; set; }
        public bool? CanUseVpn { get; set; }
        public string? PlanName { get; set; }

        // — Stato tunnel
        public VpnTunnelStatus? TunnelStatus { get; set; }
        public string? SelectedProtocol { get; set; }
        public Exception? LastError { get; set; }
        public string? LastErrorText { get; set; }
    }
}
