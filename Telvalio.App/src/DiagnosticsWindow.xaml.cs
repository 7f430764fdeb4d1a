/*
 * Shows the connection health report. When the window loads, and on each Refresh, RunAsync builds
 * the report through HealthDiagnosticsCollector and hands it to Render, with the _busy flag
 * ensuring only one run at a time. Render fills three things from one report: the plain-text copy
 * kept in _reportText, the check rows sorted by severity, and the summary banner, followed by the
 * tail of the log file. Copy and Open-logs only read what Render and the constructor stored, so
 * before the first run finishes, Copy puts an empty string on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Telvalio.App.Localization;
using Telvalio.App.Platform;
using Telvalio.App.ViewModels;
using Telvalio.Core.Diagnostics;

namespace Telvalio.App
{
    /// <summary>
    /// Centro diagnostica connessione: stato globale, check ordinati per gravità,
    /// log recente, copia del report e apertura della cartella log.
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>Riga mostrata in UI (il Core non conosce le tinte di WPF).</summary>
        public sealed class CheckItem
        {
            public string Title { get; set; } = "";
            public string Detail { get; set; } = "";
            public string Glyph { get; set; } = "";
            public Brush BadgeBrush { get; set; } = Brushes.Gray;
            public string? FixHint { get; set; }
            /// <summary>
            /// Computed on each read: a null or empty FixHint hides the hint row. Rows are rebuilt
            /// on every Render rather than changed in place.
            /// </summary>
            public Visibility FixVisibility =>
                string.IsNullOrEmpty(FixHint) ? Visibility.Collapsed : Visibility.Visible;
        }

        private readonly LocalizationProvider _loc;
        private readonly WindowsVpnTunnel _tunnel;
        private readonly MainViewModel _vm;
        private readonly string _apiBaseUrl;
        private readonly FileLogger? _logger;

        private string _reportText = "";
        private bool _busy;

        public DiagnosticsWindow(
            WindowsVpnTunnel tunnel,
            MainViewModel vm,
            string apiBaseUrl,
            FileLogger? logger)
        {
            _loc = LocalizationProvider.Instance;

            InitializeComponent();
            _tunnel = tunnel;
            _vm = vm;
            _apiBaseUrl = apiBaseUrl;
            _logger = logger;

            // Set only here, so a language change made while the window is open does not flip the
            // layout direction.
            FlowDirection = _loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

            // The first diagnostics run starts after the window is shown, so the placeholder text
            // set by RunAsync is visible while the checks are running.
            Loaded += async (_, _) => await RunAsync();
        }

        private async Task RunAsync()
        {
            // A Refresh click while a run is pending returns at once. Every continuation resumes
            // on the UI thread, so checking and setting the flag cannot race.
            if (_busy) return;
            _busy = true;
            try
            {
                // The button stays disabled and the banner shows the neutral Info tint until
                // Render replaces them.
                RefreshButton.IsEnabled = false;
                ComponentSummary.Text = _loc.Get("diagnostics_running");
                SummaryGlyph.Text = "…";
                SetBanner(DiagnosticSeverity.Info);

                HealthReport report;
                try
                {
                    // If the collector throws, the catch below builds a report with one Fail
                    // check. Its hint points to the logs, so the window still renders a result.
                    report = await HealthDiagnosticsCollector.BuildAsync(
                        _tunnel, _vm, _apiBaseUrl, _logger, checkApi: true);
                }
                catch (Exception ex)
                {
                    // Mai lasciare la schermata muta: mostra l'errore come check.
                    report = new HealthReport(new List<DiagnosticCheck>
                    {
                        new("diag.error", _loc.Get("diagnostics_title"),
                            DiagnosticSeverity.Fail, ex.Message, _loc.Get("diagnostics_open_logs"))
                    });
                }

                Render(report);
            }
            finally
            {
                // Runs even if Render throws, so the window can never stay locked with Refresh
                // disabled.
                _busy = false;
                RefreshButton.IsEnabled = true;
            }
        }

        private void Render(HealthReport report)
        {
            // Report testuale (copia negli appunti).
            var sb = new StringBuilder();
            // The clipboard text starts with the app version and log directory, then the report's
            // own text. It shows "(n/d)" when there is no logger.
            sb.AppendLine("App: SelveVo v" + App.AppVersion());
            sb.AppendLine("Log: " + (_logger?.LogDirectory ?? "(n/d)"));
            sb.AppendLine();
            sb.Append(report.ToText());
            _reportText = sb.ToString();

            // Check ordinati: prima i problemi, poi avvisi, poi ok.
            var items = new List<CheckItem>();
            foreach (DiagnosticCheck c in OrderForDisplay(report))
                items.Add(ToItem(c));
            ChecksList.ItemsSource = items;

            // Banner di stato.
            SummaryGlyph.Text = SummaryGlyphFor(report.Overall);
            ComponentSummary.Text = SummaryTextFor(report);
            ComponentSummary.Foreground = (Brush)FindResource("TextBrush");
            SetBanner(report.Overall);

            // Log recente.
            string log = _logger?.ReadRecentLines(200) ?? "";
            LogText.Text = string.IsNullOrEmpty(log) ? _loc.Get("diagnostics_no_logs") : log;
        }

        /// <summary>
        /// Stable three-way split. Fail checks come first, then Warning, then every other severity,
        /// and each group keeps the report's order. Example: [Ok A, Fail B, Warning C, Fail D]
        /// gives [B, D, C, A]. The problems list is reused as the result.
        /// </summary>
        private static IEnumerable<DiagnosticCheck> OrderForDisplay(HealthReport report)
        {
            var problems = new List<DiagnosticCheck>();
            var warnings = new List<DiagnosticCheck>();
            var rest = new List<DiagnosticCheck>();
            foreach (DiagnosticCheck c in report.Checks)
            {
                if (c.Severity == DiagnosticSeverity.Fail) problems.Add(c);
                else if (c.Severity == DiagnosticSeverity.Warning) warnings.Add(c);
                else rest.Add(c);
            }
            problems.AddRange(warnings);
            problems.AddRange(rest);
            return problems;
        }

        private CheckItem ToItem(DiagnosticCheck c)
        {
            return new CheckItem
            {
                Title = c.Title,
                Detail = c.Detail,
                FixHint = c.FixHint,
                Glyph = GlyphFor(c.Severity),
                BadgeBrush = BadgeBrushFor(c.Severity)
            };
        }

        /// <summary>
        /// Any severity other than Ok, Warning or Fail gets "i". SummaryGlyphFor uses the same
        /// mapping, so the banner glyph matches the row glyphs.
        /// </summary>
        private static string GlyphFor(DiagnosticSeverity s) => s switch
        {
            DiagnosticSeverity.Ok => "✓",
            DiagnosticSeverity.Warning => "!",
            DiagnosticSeverity.Fail => "✕",
            _ => "i"
        };

        /// <summary>
        /// Warning uses an inline amber brush because App.xaml defines no resource for it. Every other
        /// severity uses an application resource.
        /// </summary>
        private Brush BadgeBrushFor(DiagnosticSeverity s) => s switch
        {
            DiagnosticSeverity.Ok => (Brush)FindResource("AccentGreenBrush"),
            DiagnosticSeverity.Warning => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
            DiagnosticSeverity.Fail => (Brush)FindResource("DangerBrush"),
            _ => (Brush)FindResource("MutedBrush")
        };

        private static string SummaryGlyphFor(DiagnosticSeverity s) => s switch
        {
            DiagnosticSeverity.Ok => "✓",
            DiagnosticSeverity.Warning => "!",
            DiagnosticSeverity.Fail => "✕",
            _ => "i"
        };

        /// <summary>
        /// Ok uses a fixed string. Warning passes WarningCount as the only format argument. Every
        /// other value, Info included, uses the fail template with FailCount first and WarningCount
        /// second, so translated templates must follow that order.
        /// </summary>
        private string SummaryTextFor(HealthReport report)
        {
            if (report.Overall == DiagnosticSeverity.Ok) return _loc.Get("diagnostics_summary_ok");
            if (report.Overall == DiagnosticSeverity.Warning)
                return string.Format(_loc.Get("diagnostics_summary_warn"), report.WarningCount);
            return string.Format(_loc.Get("diagnostics_summary_fail"), report.FailCount, report.WarningCount);
        }

        /// <summary>Sfondo del riquadro in base alla severità globale.</summary>
        private void SetBanner(DiagnosticSeverity s)
        {
            // Tints are semi-transparent: alpha 0x33 (about 20%) for Ok, Warning and Fail, and
            // 0x22 (about 13%) for any other severity.
            Color c = s switch
            {
                DiagnosticSeverity.Ok => Color.FromArgb(0x33, 0x34, 0xD3, 0x99),
                DiagnosticSeverity.Warning => Color.FromArgb(0x33, 0xF5, 0x9E, 0x0B),
                DiagnosticSeverity.Fail => Color.FromArgb(0x33, 0xEF, 0x44, 0x44),
                _ => Color.FromArgb(0x22, 0x5E, 0xEA, 0xD4)
            };
            SummaryBanner.Background = new SolidColorBrush(c);
            // Only Fail and Ok get a coloured glyph; Warning and Info keep the normal text brush.
            SummaryGlyph.Foreground = (Brush)FindResource(
                s == DiagnosticSeverity.Fail ? "DangerBrush"
                : s == DiagnosticSeverity.Ok ? "AccentGreenBrush" : "TextBrush");
        }

        // ------------------------------ azioni -------------------------------

        private async void OnRefresh(object sender, RoutedEventArgs e) => await RunAsync();

        /// <summary>Copia negli appunti il report testuale.</summary>
        private void OnCopy(object sender, RoutedEventArgs e)
        {
            // A clipboard failure is swallowed, so Copy then does nothing and shows no message.
            try
            {
                Clipboard.SetText(_reportText);
            }
            catch
            {
            }
        }

        /// <summary>Apre la cartella dei log in Esplora risorse.</summary>
        private void OnOpenLogs(object sender, RoutedEventArgs e)
        {
            string? dir = _logger?.LogDirectory;
            // With no logger there is no folder to open, so the click does nothing.
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                // UseShellExecute lets Windows open the folder in its default file browser; any
                // launch error is ignored.
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true, Verb = "open" });
            }
            catch
            {
            }
        }
    }
}
