using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Locates the tunnel executables in this order: configured path, app subfolders, app folder,
    /// then system folders.
    /// </summary>
    public sealed class VpnBinaryResolver
    {
        public const string WireGuardExeName = "amneziawg.exe";
        public const string OpenVpnExeName = "openvpn.exe";
        public const string BundleSubdir = "vpn";
        public const string TunnelSubdir = "tunnel";

        /// <summary>
        /// Eseguibili per Speed (AmneziaWG): moderno, storico, derivato vanilla.
        /// </summary>
        public static readonly IReadOnlyList<string> WireGuardExeNames =
            new[] { WireGuardExeName, "awg.exe", "wireguard.exe" };

        /// <summary>Eseguibili per Masked (OpenVPN).</summary>
        public static readonly IReadOnlyList<string> OpenVpnExeNames =
            new[] { OpenVpnExeName };

        /// <summary>
        /// Sottocartelle dove cercare, in ordine di preferenza: storico <c>vpn</c>,
        /// poi <c>tunnel</c>.
        /// </summary>
        public static readonly IReadOnlyList<string> SearchSubdirs =
            new[] { BundleSubdir, TunnelSubdir };

        private readonly string _appDir;
        private readonly Func<string, bool> _fileExists;
        private readonly Func<string, IEnumerable<string>> _listFiles;
        private readonly Action<string>? _log;
        private readonly IReadOnlyList<string> _systemDirs;

        public VpnBinaryResolver(
            string appDir,
            Func<string, bool>? fileExists = null,
            Func<string, IEnumerable<string>>? listFiles = null,
            Action<string>? log = null,
            IEnumerable<string>? systemDirs = null)
        {
            _appDir = appDir ?? throw new ArgumentNullException(nameof(appDir));
            // Injected file probes let the search run without touching the disk.
            _fileExists = fileExists ?? File.Exists;
            _listFiles = listFiles ?? DefaultListFiles;
            _log = log;
            // Blank and case-insensitive duplicate folders are dropped. The order is kept and the
            // first occurrence wins.
            _systemDirs = (systemDirs ?? DefaultSystemDirs())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Cartelle di sistema dove cercano AmneziaWG/OpenVPN GIA' installati dall'utente (senza
        /// doverli riprendere dal sito): le directory standard di installazione e quelle del PATH.
        /// </summary>
        public static IReadOnlyList<string> DefaultSystemDirs()
        {
            var dirs = new List<string>();
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            var programW6432 = Environment.GetEnvironmentVariable("ProgramW6432");

            // An environment variable that is not set is skipped inside Add.
            foreach (var root in new[] { programFiles, programFilesX86, programW6432 })
            {
                Add(root, "AmneziaWG"); // installer ufficiale vendor (e nuovo wrapper Amnezia)
                Add(root, "Amnezia", "AmneziaWG");
                Add(root, "WireGuard"); // WireGuard upstream, se anche Amnezia non c'e'
                Add(root, "OpenVPN", "bin");
            }

            // Cartelle del PATH, dove l'utente puo' avere componenti con nomi compatibili.
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrWhiteSpace(path))
            {
                // PATH folders come after the install folders, so the install folders are tried
                // first.
                foreach (var p in path.Split(Path.PathSeparator))
                {
                    if (!string.IsNullOrWhiteSpace(p))
                        dirs.Add(p.Trim());
                }
            }

            return dirs.Where(d => !string.IsNullOrWhiteSpace(d))
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .ToList();

            void Add(string? root, params string[] parts)
            {
                if (string.IsNullOrWhiteSpace(root)) return;
                dirs.Add(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            }
        }

        /// <summary>Le cartelle di sistema su cui il resolver puo' ricadere (auto-rilevamento).</summary>
        public IReadOnlyList<string> SystemDirectories() => _systemDirs;

        /// <summary>Ordine di ricerca: sottocartelle note, poi accanto all'app e infine il sistema.</summary>
        public IReadOnlyList<string> SearchDirectories()
        {
            // The folder order here follows the same order the resolution uses.
            var dirs = new List<string>();
            foreach (var sub in SearchSubdirs)
                dirs.Add(Path.Combine(_appDir, sub));
            dirs.Add(_appDir);
            dirs.AddRange(_systemDirs);
            return dirs;
        }

        public string ResolveWireGuard(string? configuredPath = null)
            => ResolveBest(WireGuardExeNames, configuredPath, "AmneziaWG").Path;

        public string ResolveOpenVpn(string? configuredPath = null)
            => ResolveBest(OpenVpnExeNames, configuredPath, "OpenVPN").Path;

        /// <summary>Come <see cref="ResolveWireGuard"/>, ma restituisce anche quale nome e' stato usato.</summary>
        public VpnBinaryResolution ResolveWireGuardDetailed(string? configuredPath = null)
            => ResolveBest(WireGuardExeNames, configuredPath, "AmneziaWG");

        /// <summary>Come <see cref="ResolveOpenVpn"/>, ma restituisce anche quale nome e' stato usato.</summary>
        public VpnBinaryResolution ResolveOpenVpnDetailed(string? configuredPath = null)
            => ResolveBest(OpenVpnExeNames, configuredPath, "OpenVPN");

        /// <summary>Risolve in sicurezza per la UI di stato, senza side effect.</summary>
        public bool TryResolveWireGuard(string? configuredPath, out VpnBinaryResolution? resolution)
            => TryResolve(WireGuardExeNames, configuredPath, out resolution);

        /// <summary>Risolve in sicurezza per la UI di stato, senza side effect.</summary>
        public bool TryResolveOpenVpn(string? configuredPath, out VpnBinaryResolution? resolution)
            => TryResolve(OpenVpnExeNames, configuredPath, out resolution);

        /// <summary>
        /// This lists only app-relative candidates for one name and never includes system folders.
        /// </summary>
        public IReadOnlyList<string> Candidates(string exeName, string? configuredPath = null)
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(configuredPath))
                list.Add(configuredPath!);
            foreach (var sub in SearchSubdirs)
                list.Add(Path.Combine(_appDir, sub, exeName));
            list.Add(Path.Combine(_appDir, exeName));
            return list;
        }

        /// <summary>
        /// Tutti i candidati per una lista di nomi di eseguibile, nello stesso ordine di ricerca di
        /// <see cref="Candidates"/>: prima il percorso configurato, poi per ogni nome cartelle note e
        /// app.
        /// </summary>
        public IReadOnlyList<string> AllCandidates(IReadOnlyList<string> exeNames, string? configuredPath = null)
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(configuredPath))
                list.Add(configuredPath!);
            // Name-major order: every app location for the first name comes before any for the
            // next, so amneziawg.exe anywhere in the app beats awg.exe.
            foreach (var name in exeNames)
            {
                foreach (var sub in SearchSubdirs)
                    list.Add(Path.Combine(_appDir, sub, name));
                list.Add(Path.Combine(_appDir, name));
            }
            return list;
        }

        /// <summary>
        /// Tutti i candidati per la ricerca effettiva: prima quelli operativi accanto all'app, poi
        /// quelli installati a livello macchina come ultima ancora di salvataggio.
        /// </summary>
        private IReadOnlyList<string> ResolutionCandidates(
            IReadOnlyList<string> exeNames,
            string? configuredPath)
        {
            var list = new List<string>(AllCandidates(exeNames, configuredPath));
            // System folders are folder-major: each folder tries every name, so a later name in an
            // earlier folder beats an earlier name in a later one.
            foreach (var dir in _systemDirs)
                foreach (var name in exeNames)
                    list.Add(Path.Combine(dir, name));
            return list;
        }

        private bool TryResolve(
            IReadOnlyList<string> exeNames,
            string? configuredPath,
            out VpnBinaryResolution? resolution)
        {
            // The first existing candidate wins. The configured path goes through the same
            // existence check as the others.
            foreach (var candidate in ResolutionCandidates(exeNames, configuredPath))
            {
                if (!_fileExists(candidate))
                    continue;

                // The label comes from a reference comparison with the static list, so any other
                // list is labelled AmneziaWG.
                resolution = new VpnBinaryResolution(
                    exeNames == OpenVpnExeNames ? "OpenVPN" : "AmneziaWG",
                    candidate,
                    Path.GetFileName(candidate));
                return true;
            }

            resolution = null;
            return false;
        }

        private VpnBinaryResolution ResolveBest(
            IReadOnlyList<string> exeNames,
            string? configuredPath,
            string component)
        {
            // The exception reports this full list, system folders included.
            var candidates = ResolutionCandidates(exeNames, configuredPath);
            foreach (var candidate in candidates)
            {
                _log?.Invoke($"[vpn-resolver] {component}: controllo '{candidate}'");
                if (_fileExists(candidate))
                {
                    _log?.Invoke($"[vpn-resolver] {component}: USO '{candidate}'");
                    return new VpnBinaryResolution(component, candidate, Path.GetFileName(candidate));
                }
            }

            // The listing is used only to build the log line and the exception message.
            var present = PresentFiles();
            _log?.Invoke($"[vpn-resolver] {component}: NESSUN binario trovato. " +
                $"Nomi={string.Join(",", exeNames)} File presenti={string.Join(",", present)}");
            throw new VpnComponentMissingException(component, exeNames, candidates, present);
        }

        /// <summary>
        /// Nomi di tutti i file presenti nelle cartelle di ricerca: aiutano a scoprire com'e' fatto
        /// un pacchetto quando i nomi noti mancano.
        /// </summary>
        public IReadOnlyList<string> PresentFiles()
        {
            return SearchDirectories()
                .SelectMany(SafeList)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Listing errors such as access denied become an empty list, so an unreadable folder does
        /// not break the report.
        /// </summary>
        private IEnumerable<string> SafeList(string dir)
        {
            try
            {
                return _listFiles(dir);
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private static IEnumerable<string> DefaultListFiles(string dir)
        {
            if (!Directory.Exists(dir))
                return Array.Empty<string>();
            // A missing folder yields no names.
            return Directory.EnumerateFiles(dir).Select(Path.GetFileName)!;
        }
    }

    /// <summary>
    /// Componente (WireGuard o OpenVPN) locato: quale nome e' stato usato e con quale percorso.
    /// </summary>
    public sealed class VpnBinaryResolution
    {
        public VpnBinaryResolution(string component, string path, string fileName)
        {
            Component = component;
            Path = path;
            FileName = fileName;
        }

        /// <summary>Nome "logico" del componente ("AmneziaWG" / "OpenVPN"); va nel log al posto dell'exe.</summary>
        public string Component { get; }
        public string Path { get; }
        public string FileName { get; }
    }

    /// <summary>Il componente (e ogni suo nome alternativo) non e' presente nel pacchetto.</summary>
    public sealed class VpnComponentMissingException : Exception
    {
        public VpnComponentMissingException(
            string component,
            IReadOnlyList<string> fileNames,
            IReadOnlyList<string> searchedPaths,
            IReadOnlyList<string>? presentFiles = null)
            : base(BuildMessage(component, fileNames, searchedPaths, presentFiles))
        {
            Component = component;
            FileNames = fileNames;
            SearchedPaths = searchedPaths;
            PresentFiles = presentFiles ?? Array.Empty<string>();
        }

        public string Component { get; }
        /// <summary>Nomi di eseguibile accettati per questo componente.</summary>
        public IReadOnlyList<string> FileNames { get; }
        /// <summary>Primo nome accettato (compatibilita').</summary>
        public string FileName => FileNames.Count > 0 ? FileNames[0] : "";
        public IReadOnlyList<string> SearchedPaths { get; }
        public IReadOnlyList<string> PresentFiles { get; }

        private static string BuildMessage(
            string component,
            IReadOnlyList<string> fileNames,
            IReadOnlyList<string> searchedPaths,
            IReadOnlyList<string>? presentFiles)
        {
            var names = string.Join(", ", fileNames);
            var paths = string.Join(" | ", searchedPaths);
            // A null or empty list is written as "(nessuno)".
            var present = presentFiles != null && presentFiles.Count > 0
                ? string.Join(", ", presentFiles)
                : "(nessuno)";
            return
                $"Componente VPN '{component}' non incluso nel pacchetto. " +
                $"Eseguibili cercati: {names}. Percorsi controllati: {paths}. " +
                $"File presenti nelle cartelle di ricerca: {present}.";
        }
    }
}
