/*
 * Builds a support report on which VPN executables can be found, and renders it as plain text.
 * Build asks the resolver through its non-throwing TryResolve methods, so a missing component
 * comes back as a status with Found false instead of an exception. It then adds the resolver's
 * search directories and the files found there, and wraps each result in a VpnComponentStatus.
 * ToText then prints the report in a fixed section order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Telvalio.Core.Vpn
{
    /// <summary>Esito per-componente: nomi cercati e binario locato.</summary>
    public sealed class VpnComponentStatus
    {
        /// <summary>
        /// Values are stored as given. Found and the two resolved fields are separate arguments, so
        /// keeping them consistent is up to the caller; BuildStatus passes null for both when
        /// nothing was resolved.
        /// </summary>
        public VpnComponentStatus(
            string component,
            bool found,
            string? resolvedPath,
            string? resolvedFile,
            IReadOnlyList<string> searchedNames)
        {
            Component = component;
            Found = found;
            ResolvedPath = resolvedPath;
            ResolvedFile = resolvedFile;
            SearchedNames = searchedNames;
        }

        public string Component { get; }
        public bool Found { get; }
        /// <summary>Percorso del binario effettivamente usato (null se mancante).</summary>
        public string? ResolvedPath { get; }
        /// <summary>Nome reale del file usato (null se mancante).</summary>
        public string? ResolvedFile { get; }
        /// <summary>Tutti i nomi di eseguibile accettati per questo componente.</summary>
        public IReadOnlyList<string> SearchedNames { get; }
    }

    /// <summary>Report diagnostico per assicurazione qualita e support.</summary>
    public sealed class VpnDiagnosticsReport
    {
        public VpnDiagnosticsReport(
            string appDirectory,
            string architecture,
            IReadOnlyList<string> searchDirectories,
            IReadOnlyList<string> presentFiles,
            VpnComponentStatus wireGuard,
            VpnComponentStatus openVpn)
        {
            AppDirectory = appDirectory;
            Architecture = architecture;
            SearchDirectories = searchDirectories;
            PresentFiles = presentFiles;
            WireGuard = wireGuard;
            OpenVpn = openVpn;
        }

        public string AppDirectory { get; }
        public string Architecture { get; }
        public IReadOnlyList<string> SearchDirectories { get; }
        public IReadOnlyList<string> PresentFiles { get; }
        public VpnComponentStatus WireGuard { get; }
        public VpnComponentStatus OpenVpn { get; }

        /// <summary>
        /// True only when both components resolved; if either is missing, ToText prints INCOMPLETO.
        /// </summary>
        public bool AllComponentsAvailable => WireGuard.Found && OpenVpn.Found;

        /// <summary>Testo piatto pronto da scrivere su documentazione CQ o da mostrare in un log.</summary>
        public string ToText()
        {
            // Sections always appear in this order. An empty search-directory list prints only its
            // header, while an empty file list prints "(nessuno)" so the section is visibly empty.
            var sb = new StringBuilder();
            sb.AppendLine("== Diagnostica componenti VPN ==");
            sb.AppendLine("Architettura: " + Architecture);
            sb.AppendLine("Cartella app: " + AppDirectory);
            sb.AppendLine("Cartelle di ricerca:");
            foreach (var d in SearchDirectories)
                sb.AppendLine("  - " + d);
            sb.AppendLine("File presenti:");
            if (PresentFiles.Count == 0)
                sb.AppendLine("  (nessuno)");
            else
                foreach (var n in PresentFiles)
                    sb.AppendLine("  - " + n);
            AppendComponent(sb, WireGuard, "Speed (AmneziaWG)");
            AppendComponent(sb, OpenVpn, "Masked (OpenVPN)");
            sb.AppendLine("Stato complessivo: " + (AllComponentsAvailable ? "OK" : "INCOMPLETO"));
            return sb.ToString();
        }

        private static void AppendComponent(StringBuilder sb, VpnComponentStatus s, string title)
        {
            sb.AppendLine(title + ":");
            sb.AppendLine("  cercati: " + string.Join(", ", s.SearchedNames));
            // The resolved values are not checked here; concatenating a null gives empty text, so
            // a Found status with a null path prints a blank after the arrow.
            sb.AppendLine(s.Found
                ? "  scelto: " + s.ResolvedFile + "  →  " + s.ResolvedPath
                : "  scelto: (nessuno) — componente MANCANTE");
        }
    }

    /// <summary>Raccoglie la diagnostica dal resolver.</summary>
    public static class VpnDiagnostics
    {
        public static VpnDiagnosticsReport Build(
            VpnBinaryResolver resolver,
            string appDirectory,
            string architecture,
            string? configuredWireGuard = null,
            string? configuredOpenVpn = null)
        {
            // Only the resolver is checked for null; appDirectory and architecture are passed
            // straight into the report, unchecked.
            if (resolver is null) throw new ArgumentNullException(nameof(resolver));

            // When a configured path is given it is tried first. The try variants neither throw
            // nor write to the resolver's log, so building the report has no side effects on a
            // missing component.
            var wgFound = resolver.TryResolveWireGuard(configuredWireGuard, out var wgRes);
            var ovFound = resolver.TryResolveOpenVpn(configuredOpenVpn, out var ovRes);

            // Search directories are listed in search order: the vpn and tunnel subfolders, the
            // app folder, then system folders. Present files are merged, deduplicated and sorted
            // case-insensitively, and a folder that cannot be listed adds nothing.
            return new VpnDiagnosticsReport(
                appDirectory: appDirectory,
                architecture: architecture,
                searchDirectories: resolver.SearchDirectories(),
                presentFiles: resolver.PresentFiles(),
                wireGuard: BuildStatus("AmneziaWG", VpnBinaryResolver.WireGuardExeNames, wgFound, wgRes),
                openVpn: BuildStatus("OpenVPN", VpnBinaryResolver.OpenVpnExeNames, ovFound, ovRes));
        }

        private static VpnComponentStatus BuildStatus(
            string component,
            IReadOnlyList<string> names,
            bool found,
            VpnBinaryResolution? res)
        {
            // The searched names are the full accepted list, in the order the resolver tries them.
            // Path and file come from the resolution and are null when none was found.
            return new VpnComponentStatus(component, found, res?.Path, res?.FileName, names);
        }
    }
}
