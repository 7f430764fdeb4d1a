using System.Net;
using System.Text;
using Telvalio.App.Localization;
using Telvalio.App.Platform;
using Telvalio.Core.Config;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Storage;
using Telvalio.Core.Update;
using Xunit;

namespace Telvalio.Tests;

public class AppServicesTests
{
    private static HttpResponseMessage Bundle(string text, string etag)
    {
        // The revision is set to the ETag, so one value identifies the bundle.
        var resp = FakeBackend.Ok(new { bundle = new { revision = etag, entries = new Dictionary<string, object> { ["tray_open"] = new { en = text, it = text } } } });
        resp.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue(etag);
        return resp;
    }

    [Fact]
    public async Task Translations_load_the_cache_refresh_it_and_keep_it_on_304()
    {
        var kv = new MemoryKeyValueStore();
        var store = new TranslationsStore(kv);
        var backend = new FakeBackend().On("GET /api/mobile/v1/translations", () => Bundle("Apri", "\"v1\""));
        var provider = new LocalizationProvider();
        var service = new TranslationsService(Fixtures.Api(backend, Fixtures.SignedIn()), store, provider);

        service.LoadCachedIntoProvider();
        // With nothing cached yet, Get returns the key itself.
        Assert.Equal("tray_open", provider.Get("tray_open"));
        await service.RefreshAsync();
        Assert.Equal("Apri", provider.Get("tray_open"));

        string? sentEtag = null;
        // This handler replaces the earlier one for the same route and applies to the requests
        // that follow.
        backend.On("GET /api/mobile/v1/translations", (req, _) =>
        {
            sentEtag = req.Headers.IfNoneMatch.Single().Tag;
            return new HttpResponseMessage(HttpStatusCode.NotModified);
        });
        // A new provider and service over the same store act as an app restart. Only the cached
        // bundle and ETag carry over.
        var restarted = new LocalizationProvider();
        var next = new TranslationsService(Fixtures.Api(backend, Fixtures.SignedIn()), store, restarted);
        next.LoadCachedIntoProvider();
        await next.RefreshAsync();

        Assert.Equal("\"v1\"", sentEtag);
        Assert.Equal("Apri", restarted.Get("tray_open"));
        // A 304 leaves the stored ETag unchanged.
        Assert.Equal("\"v1\"", store.Etag);
    }

    [Fact]
    public async Task Translations_refresh_without_a_session_keeps_the_cache()
    {
        var backend = new FakeBackend();
        var provider = new LocalizationProvider();
        // The token store is empty, so RefreshAsync makes no request. Lookups still fall back to
        // the key, even when given a format argument.
        var service = new TranslationsService(Fixtures.Api(backend, new MemoryTokenStore()), new TranslationsStore(new MemoryKeyValueStore()), provider);

        await service.RefreshAsync();

        Assert.Empty(backend.Calls);
        Assert.Equal("server_picker_country_count", provider.Get("server_picker_country_count", 3));
    }

    private static (AppUpdateService, FakeBackend, string) Updates(string publishedSha)
    {
        var installer = Encoding.UTF8.GetBytes("installer bytes");
        // "real" publishes the installer's true SHA-256; any other string is published as is.
        var sha = publishedSha == "real" ? FileHash.Sha256HexBytes(installer) : publishedSha;
        var backend = new FakeBackend()
            .On("GET /updates/feed.json", () => FakeBackend.Json(200, new
            {
                channels = new Dictionary<string, object>
                {
                    ["stable"] = new Dictionary<string, object> { ["x64"] = new { version = "9.1.0", url = "pkg/Telvalio-Setup.exe", sha256 = sha } },
                },
            }))
            .On("GET /updates/pkg/Telvalio-Setup.exe", () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) });
        var root = Fixtures.TempDir();
        var settings = new AppSettings(Fixtures.BaseUrl, "", updateFeedUrl: "updates/feed.json");
        // Both the feed URL and the installer URL are relative. The download is requested at
        // /updates/pkg/Telvalio-Setup.exe.
        return (new AppUpdateService(new HttpClient(backend), settings, NullAppLogger.Instance, root, "x64"), backend, root);
    }

    [Fact]
    public async Task Update_is_checked_on_the_feed_and_the_verified_installer_downloaded()
    {
        var (updates, _, root) = Updates("real");

        Assert.True(updates.IsConfigured);
        var result = await updates.CheckAsync();
        var path = await updates.DownloadAsync(result, null);

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal(Path.Combine(root, "updates", "Telvalio-Setup.exe"), path);
        Assert.Equal("installer bytes", File.ReadAllText(path!));
    }

    [Fact]
    public async Task Installer_with_another_hash_is_refused_and_removed()
    {
        // This is a well-formed 64-character hex digest that differs from the installer's hash.
        var (updates, _, root) = Updates(new string('0', 64));

        var path = await updates.DownloadAsync(await updates.CheckAsync(), null);

        Assert.Null(path);
        // The refused download is deleted, leaving the updates folder empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "updates")));
        // Without updateFeedUrl the service reports that it is not configured.
        Assert.False(new AppUpdateService(new HttpClient(), new AppSettings(Fixtures.BaseUrl, ""), NullAppLogger.Instance, root, "x64").IsConfigured);
    }

    [Fact]
    public void File_logger_writes_the_utc_day_file_and_reads_back_recent_lines()
    {
        var root = Fixtures.TempDir();
        var logger = new FileLogger(root);

        for (var i = 1; i <= 5; i++) logger.Info("riga " + i);
        logger.Error("guasto", new InvalidOperationException("motore assente"));

        Assert.Equal(Path.Combine(root, "logs", $"app-{DateTime.UtcNow:yyyyMMdd}.log"), logger.CurrentLogFile);
        var recent = logger.ReadRecentLines(3).Split('\n');
        Assert.Equal(2, recent.Length);
        Assert.EndsWith("[INFO] riga 5", recent[0]);
        // The exception type and message go on the same line as the error text, after " | ".
        Assert.EndsWith("[ERROR] guasto | InvalidOperationException: motore assente", recent[1]);
        // A second logger on the same root reads the same day file, so recent lines survive a
        // restart.
        Assert.Contains("riga 5", new FileLogger(root).ReadRecentLines());
    }

    [Fact]
    public void Settings_come_from_the_file_then_the_environment_and_need_an_api_base_url()
    {
        var dir = Fixtures.TempDir();
        // With no appsettings.json and no environment value, Load throws because an API base URL
        // is required.
        Assert.Throws<InvalidOperationException>(() => SettingsLoader.Load(dir));

        File.WriteAllText(Path.Combine(dir, "appsettings.json"),
            "{\"apiBaseUrl\":\"https://file.example.com/\",\"openVpnExePath\":\"C:\\\\ovpn\\\\openvpn.exe\",\"updateChannel\":\"beta\"}");
        var fromFile = SettingsLoader.Load(dir);
        // The trailing slash is trimmed from the file's base URL.
        Assert.Equal(("https://file.example.com", @"C:\ovpn\openvpn.exe", "beta"), (fromFile.ApiBaseUrl, fromFile.OpenVpnExePath, fromFile.UpdateChannel));

        // The environment variable overrides the file and is trimmed of spaces.
        Environment.SetEnvironmentVariable("TELVALIO_API_BASE_URL", " http://127.0.0.1:5080 ");
        try
        {
            Assert.Equal("http://127.0.0.1:5080", SettingsLoader.Load(dir).ApiBaseUrl);
        }
        finally
        {
            // The variable is cleared in finally so later tests in the process do not pick it up.
            Environment.SetEnvironmentVariable("TELVALIO_API_BASE_URL", null);
        }
    }
}
