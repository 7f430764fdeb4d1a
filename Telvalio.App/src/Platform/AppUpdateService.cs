using System.Diagnostics;
using System.Net.Http;
using Telvalio.Core.Config;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Update;

namespace Telvalio.App.Platform;

/// <summary>
/// Auto-update: checks the feed of the configured channel, downloads the installer under
/// &lt;root&gt;/updates and keeps it only when its SHA-256 matches the feed's.
/// </summary>
public sealed class AppUpdateService
{
    private readonly HttpClient _http;
    private readonly AppSettings _settings;
    private readonly IAppLogger _logger;
    private readonly string _root;
    private readonly string _arch;

    public AppUpdateService(HttpClient http, AppSettings settings, IAppLogger logger, string root, string arch)
    {
        _http = http;
        _settings = settings;
        _logger = logger;
        _root = root;
        _arch = arch;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.ResolvedUpdateFeedUrl);

    /// <summary>The version of this assembly, the same one the app shows.</summary>
    public static AppVersion CurrentVersion()
    {
        var v = typeof(AppUpdateService).Assembly.GetName().Version;
        AppVersion.TryParse(v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}", out var current);
        return current;
    }

    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default) =>
        new UpdateChecker(_http, _settings.ResolvedUpdateFeedUrl, _settings.UpdateChannel)
            .CheckAsync(CurrentVersion(), _arch, ct);

    /// <summary>Path of the verified installer, or null when the download fails or its hash differs.</summary>
    public async Task<string?> DownloadAsync(UpdateCheckResult result, IProgress<double>? progress, CancellationToken ct = default)
    {
        if (!result.HasUpdate || result.PackageUrl is null || result.Release is null) return null;

        var dir = Path.Combine(_root, "updates");
        var name = Path.GetFileName(new Uri(result.PackageUrl).LocalPath);
        var target = Path.Combine(dir, string.IsNullOrEmpty(name) ? "setup.exe" : name);
        var partial = target + ".part";
        try
        {
            Directory.CreateDirectory(dir);
            using (var resp = await _http.GetAsync(result.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? result.Release.SizeBytes;
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var dst = File.Create(partial);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0) progress?.Report((double)done / total.Value);
                }
            }

            var actual = FileHash.Sha256HexFile(partial);
            if (!FileHash.Matches(result.Release.Sha256, actual))
            {
                _logger.Warn($"Update v{result.AvailableVersion} scartato: SHA-256 {actual} diverso da quello del feed.");
                File.Delete(partial);
                return null;
            }

            File.Move(partial, target, overwrite: true);
            _logger.Info($"Update v{result.AvailableVersion} scaricato e verificato: {target}");
            return target;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.Warn("Download aggiornamento non riuscito: " + ex.Message);
            try { File.Delete(partial); } catch { }
            return null;
        }
    }

    /// <summary>Starts the installer in silent mode; false when it could not be started.</summary>
    public bool LaunchInstaller(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path, "/silent") { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Avvio installer fallito", ex);
            return false;
        }
    }
}
