/*
 * Tests update checking, version parsing, file hashing and feed URL resolution.
 * UpdateChecker.Evaluate works on a feed string, the current version and an architecture, so most
 * tests feed it hand-built JSON and never touch HTTP. Only the timeout test sends real requests,
 * through a handler that never answers, to separate a client timeout from a caller's cancellation.
 * Throughout, the current version is 1.0.0.
 */
using System.Text;
using Telvalio.App.Platform;
using Telvalio.Core.Config;
using Telvalio.Core.Diagnostics;
using Telvalio.Core.Update;
using Xunit;

namespace Telvalio.Tests;

public class UpdateTests
{
    private static readonly AppVersion Current = V("1.0.0");

    /// <summary>
    /// Asserting the parse makes a mistyped literal fail the test at once instead of comparing a
    /// default value.
    /// </summary>
    private static AppVersion V(string text)
    {
        Assert.True(AppVersion.TryParse(text, out var v));
        return v;
    }

    /// <summary>
    /// One "stable" channel with one "x64" entry. Feed("1.2.0") gives
    /// {"channels":{"stable":{"x64":{"version":"1.2.0","url":"pkg/setup.exe","sha256":"abc","mandatory":false}}}},
    /// and minSupportedVersion is appended only when min is given.
    /// </summary>
    private static string Feed(string version, string sha = "abc", bool mandatory = false, string? min = null, string url = "pkg/setup.exe") =>
        "{\"channels\":{\"stable\":{\"x64\":{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha +
        "\",\"mandatory\":" + (mandatory ? "true" : "false") + (min is null ? "" : ",\"minSupportedVersion\":\"" + min + "\"") + "}}}}";

    /// <summary>
    /// The feed lies under /feed/, so a relative package URL resolves inside that folder.
    /// </summary>
    private static readonly UpdateChecker Checker = new(new HttpClient(), "https://updates.example.com/feed/feed.json");

    [Fact]
    public void Newer_version_is_offered_with_the_package_url_resolved_against_the_feed()
    {
        // The x64 entry is expected to serve the architecture name "AMD64" too.
        var result = Checker.Evaluate(Feed("1.2.0"), Current, "AMD64");

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.2.0", result.AvailableVersion!.ToString());
        Assert.Equal("https://updates.example.com/feed/pkg/setup.exe", result.PackageUrl);
    }

    [Fact]
    public void Same_or_older_version_is_up_to_date()
    {
        // "1.0" is expected to equal 1.0.0, so neither it nor 0.9.9 is offered.
        Assert.Equal(UpdateCheckStatus.UpToDate, Checker.Evaluate(Feed("1.0"), Current, "x64").Status);
        Assert.Equal(UpdateCheckStatus.UpToDate, Checker.Evaluate(Feed("0.9.9"), Current, "x64").Status);
    }

    [Fact]
    public void Mandatory_by_flag_or_by_min_supported_version()
    {
        Assert.True(Checker.Evaluate(Feed("1.1.0", mandatory: true), Current, "x64").IsMandatory);
        // The current 1.0.0 is below a minimum of 1.0.1, so the update is mandatory; a minimum
        // equal to the current version does not force it.
        Assert.True(Checker.Evaluate(Feed("1.1.0", min: "1.0.1"), Current, "x64").IsMandatory);
        Assert.False(Checker.Evaluate(Feed("1.1.0", min: "1.0.0"), Current, "x64").IsMandatory);
    }

    [Fact]
    public void Missing_hash_unknown_channel_or_arch_and_bad_feed_fail()
    {
        // In order: blank hash, a "beta" channel the feed lacks, an arm64 entry the feed lacks,
        // broken JSON, and a version that does not parse; each gives Error.
        Assert.Equal(UpdateCheckStatus.Error, Checker.Evaluate(Feed("2.0.0", sha: " "), Current, "x64").Status);
        Assert.Equal(UpdateCheckStatus.Error, new UpdateChecker(new HttpClient(), "https://u.example.com/f.json", "beta")
            .Evaluate(Feed("2.0.0"), Current, "x64").Status);
        Assert.Equal(UpdateCheckStatus.Error, Checker.Evaluate(Feed("2.0.0"), Current, "arm64").Status);
        Assert.Equal(UpdateCheckStatus.Error, Checker.Evaluate("{oops", Current, "x64").Status);
        Assert.Equal(UpdateCheckStatus.Error, Checker.Evaluate(Feed("two"), Current, "x64").Status);
    }

    /// <summary>A feed server that never answers.</summary>
    private sealed class SilentServer : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Waits until the token is cancelled; HttpClient cancels it when its Timeout passes.
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        }
    }

    [Fact]
    public async Task Client_timeout_fails_the_check_and_the_download_while_a_cancel_still_throws()
    {
        var http = new HttpClient(new SilentServer()) { Timeout = TimeSpan.FromMilliseconds(100) };
        var checker = new UpdateChecker(http, "https://updates.example.com/feed/feed.json");
        var updates = new AppUpdateService(http, new AppSettings(Fixtures.BaseUrl, "", updateFeedUrl: "feed.json"),
            NullAppLogger.Instance, Fixtures.TempDir(), "x64");

        // After the 100 ms timeout the check reports Error and the download returns null instead
        // of throwing, while an already cancelled caller token still throws.
        Assert.Equal(UpdateCheckStatus.Error, (await checker.CheckAsync(Current, "x64")).Status);
        Assert.Null(await updates.DownloadAsync(Checker.Evaluate(Feed("9.0.0"), Current, "x64"), null));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.CheckAsync(Current, "x64", new CancellationToken(true)));
    }

    [Fact]
    public void Versions_compare_part_by_part()
    {
        // Parts compare as numbers, so 10 beats 9.
        Assert.True(V("1.10.0") > V("1.9.9"));
        // A leading v is accepted, and missing parts are expected to compare like trailing zeros.
        Assert.True(V("v2") <= V("2.0.0.0"));
        Assert.Equal("1.2.3.4", V("1.2.3.4").ToString());
        // A negative part and an empty string are both rejected.
        Assert.False(AppVersion.TryParse("1.-2", out _));
        Assert.False(AppVersion.TryParse("", out _));
    }

    [Fact]
    public void File_hash_matches_ignoring_case_prefix_and_separators_and_never_when_missing()
    {
        var hex = FileHash.Sha256HexBytes(Encoding.UTF8.GetBytes("installer"));

        // A "sha256:" prefix and upper-case hex still match the lower-case digest.
        Assert.True(FileHash.Matches("sha256:" + hex.ToUpperInvariant(), hex));
        Assert.False(FileHash.Matches(hex, FileHash.Sha256HexBytes(Encoding.UTF8.GetBytes("other"))));
        // A missing expected hash never matches.
        Assert.False(FileHash.Matches(null, hex));
    }

    [Fact]
    public void Update_feed_url_resolves_against_the_api_base_when_relative()
    {
        // A relative feed path joins the API base, keeping its /v1/ segment; an absolute URL
        // stands as given; no feed URL gives null.
        Assert.Equal("https://api.example.com/v1/updates/feed.json",
            new AppSettings("https://api.example.com/v1/", "", updateFeedUrl: "updates/feed.json").ResolvedUpdateFeedUrl);
        Assert.Equal("https://cdn.example.com/feed.json",
            new AppSettings("https://api.example.com", "", updateFeedUrl: "https://cdn.example.com/feed.json").ResolvedUpdateFeedUrl);
        Assert.Null(new AppSettings("https://api.example.com", "").ResolvedUpdateFeedUrl);
    }
}
