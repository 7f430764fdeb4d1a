namespace Telvalio.Core.Diagnostics
{
    public enum DiagnosticSeverity
    {
        /// <summary>Verifica passata: tutto ok.</summary>
        Ok,
        /// <summary>Avviso non bloccante.</summary>
        Warning,
        /// <summary>Errore importante da risolvere.</summary>
        Fail,
        /// <summary>Informazione di contesto (non è né ok né un problema).</summary>
        Info
    }

    /// <summary>
    /// Singola voce del report diagnostico «Salute connessione». Immutabile.
    /// </summary>
    public sealed class DiagnosticCheck
    {
        /// <summary>
        /// Id, title and detail are stored as given without null checks; only FixHint is optional.
        /// </summary>
        public DiagnosticCheck(string id, string title, DiagnosticSeverity severity, string detail, string? fixHint = null)
        {
            Id = id;
            Title = title;
            Severity = severity;
            Detail = detail;
            FixHint = fixHint;
        }

        public string Id { get; }
        public string Title { get; }
        public DiagnosticSeverity Severity { get; }
        public string Detail { get; }
        public string? FixHint { get; }

        /// <summary>
        /// Info and Ok are never problems, so they never appear in Problems or raise the overall
        /// state.
        /// </summary>
        public bool IsProblem => Severity == DiagnosticSeverity.Fail || Severity == DiagnosticSeverity.Warning;
    }
}
