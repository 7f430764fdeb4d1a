/*
 * Appends entries to a daily, UTC-dated file named app-yyyyMMdd.log in a logs folder under the
 * given directory, and can read back the last lines of that file. Writing and reading both go
 * through _gate, and every I/O failure is swallowed, so neither one throws.
 */
using System.Text;
using Telvalio.Core.Diagnostics;

namespace Telvalio.App.Platform;

public sealed class FileLogger : IAppLogger
{
    private readonly string _logDir;
    /// <summary>
    /// The size is checked before each append, so a file is rotated only on the call after it
    /// passes this limit (default 2 MiB).
    /// </summary>
    private readonly long _maxBytesPerFile;
    private string? _currentPath;
    private readonly object _gate = new();
    private DateTime _currentDay = DateTime.MinValue;
    private readonly bool _alsoConsole;

    public FileLogger(string appDataDir, bool alsoConsole = false, long maxBytesPerFile = 2_097_152)
    {
        _logDir = Path.Combine(appDataDir, "logs");
        _maxBytesPerFile = maxBytesPerFile;
        _alsoConsole = alsoConsole;
        // A failure here is ignored, because RollIfNeeded creates the folder again on each new
        // day.
        try { Directory.CreateDirectory(_logDir); } catch { }
    }

    public string LogDirectory => _logDir;

    /// <summary>Restituisce il path del file di log corrente (per UI/diagnostica).</summary>
    public string? CurrentLogFile
    {
        get { lock (_gate) return _currentPath; }
    }

    /// <summary>Legge le ultime N righe del log corrente per mostrarle in UI.</summary>
    public string ReadRecentLines(int maxLines = 200)
    {
        try
        {
            string? file;
            lock (_gate) file = _currentPath;
            // Before the first Log call, or between a rotation and the next append, the newest
            // app-*.log by write time is read instead, and that can be a rotated file.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                // prova a prendere il file più recente nella cartella
                if (!Directory.Exists(_logDir)) return "";
                var latest = new DirectoryInfo(_logDir).GetFiles("app-*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (latest is null) return "";
                file = latest.FullName;
            }
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            var text = sr.ReadToEnd();
            // The empty element after the final newline counts toward maxLines, and TrimEnd then
            // drops it, so 250 entries with maxLines 200 return the last 199.
            var lines = text.Split('\n');
            if (lines.Length <= maxLines) return string.Join("\n", lines).TrimEnd();
            return string.Join("\n", lines.Skip(lines.Length - maxLines)).TrimEnd();
        }
        catch { return ""; }
    }

    public void Log(LogLevel level, string message, Exception? error = null)
    {
        var formatted = Format(level, message, error);
        lock (_gate)
        {
            try
            {
                RollIfNeeded();
                File.AppendAllText(_currentPath!, formatted, Encoding.UTF8);
            }
            catch
            {
                // log errors must never crash the app
            }
        }
        if (_alsoConsole)
        {
            try { Console.Write(formatted); } catch { }
        }
    }

    private void RollIfNeeded()
    {
        var day = DateTime.UtcNow.Date;
        // A new path is chosen on the first call and whenever the UTC date changes, and that call
        // skips the size check.
        if (_currentPath is null || day != _currentDay)
        {
            _currentDay = day;
            _currentPath = Path.Combine(_logDir, $"app-{day:yyyyMMdd}.log");
            Directory.CreateDirectory(_logDir);
            return;
        }
        try
        {
            var info = new FileInfo(_currentPath);
            if (info.Exists && info.Length > _maxBytesPerFile)
            {
                // Rotate: rename current to <name>-<HHmmss>.log
                var rotated = Path.Combine(_logDir, $"app-{_currentDay:yyyyMMdd}-{DateTime.UtcNow:HHmmss}.log");
                // After the move, the next append creates a fresh file under the daily name. If
                // the target name already exists, the move fails silently and writing continues
                // into the large file.
                File.Move(_currentPath, rotated);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static string Format(LogLevel level, string message, Exception? error)
    {
        var sb = new StringBuilder();
        sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        sb.Append(" [").Append(level.ToString().ToUpperInvariant()).Append("] ");
        sb.Append(message);
        if (error is not null)
        {
            // Only the exception's type name and message are written, not its stack trace or inner
            // exceptions.
            sb.Append(" | ").Append(error.GetType().Name).Append(": ").Append(error.Message);
        }
        sb.AppendLine();
        return sb.ToString();
    }

    public void Dispose() { /* nessun handle persistente aperto */ }
}
