using System.Text.Json;
using Telvalio.Core.Config;

namespace Telvalio.App.Platform;

public static class SettingsLoader
{
    private const string EnvApiBaseUrl = "TELVALIO_API_BASE_URL";
    private const string EnvUpdateFeedUrl = "TELVALIO_UPDATE_FEED_URL";
    private const string EnvUpdateChannel = "TELVALIO_UPDATE_CHANNEL";

    /// <summary>
    /// Order: defaults, then appsettings.json in baseDir, then environment variables; each later
    /// source wins.
    /// </summary>
    public static AppSettings Load(string baseDir)
    {
        string apiBaseUrl = "";
        string userAgent = AppSettings.DefaultUserAgent;
        string? wg = null;
        string? ovpn = null;
        string? updateFeedUrl = null;
        string? updateChannel = null;
        var path = Path.Combine(baseDir, "appsettings.json");
        if (File.Exists(path))
        {
            try
            {
                // Any parse error keeps every default, even for keys that were valid.
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var root = doc.RootElement;
                // Keys are matched case-sensitively and only string values are taken; other types
                // leave the default.
                if (root.TryGetProperty("apiBaseUrl", out var b) && b.ValueKind == JsonValueKind.String)
                {
                    // The file value is not trimmed, unlike the environment overrides below.
                    apiBaseUrl = b.GetString() ?? "";
                }
                if (root.TryGetProperty("userAgent", out var u) && u.ValueKind == JsonValueKind.String)
                {
                    // A JSON null is skipped by the kind check, so the default user agent
                    // survives.
                    userAgent = u.GetString() ?? userAgent;
                }
                if (root.TryGetProperty("wireGuardExePath", out var wgp) && wgp.ValueKind == JsonValueKind.String)
                {
                    wg = wgp.GetString();
                }
                if (root.TryGetProperty("openVpnExePath", out var ovp) && ovp.ValueKind == JsonValueKind.String)
                {
                    ovpn = ovp.GetString();
                }
                if (root.TryGetProperty("updateFeedUrl", out var ufp) && ufp.ValueKind == JsonValueKind.String)
                {
                    updateFeedUrl = ufp.GetString();
                }
                if (root.TryGetProperty("updateChannel", out var ucp) && ucp.ValueKind == JsonValueKind.String)
                {
                    updateChannel = ucp.GetString();
                }
            }
            catch
            {
                // file malformato: mantieni defaults
            }
        }
        // Override da environment variables: utile per override server-side senza
        // ricompilare l'installer. Nessun fallback hardcoded: se non e' ne' nel
        // json ne' nell'env, l'app non distribuisce alcun API base URL.
        var fromEnv = Environment.GetEnvironmentVariable(EnvApiBaseUrl);
        // Blank or whitespace-only variables do not override; set values are trimmed.
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            apiBaseUrl = fromEnv.Trim();
        }
        // Permette override del feed update e canale via env per CI/test/beta.
        var envFeed = Environment.GetEnvironmentVariable(EnvUpdateFeedUrl);
        if (!string.IsNullOrWhiteSpace(envFeed))
        {
            updateFeedUrl = envFeed.Trim();
        }
        var envChannel = Environment.GetEnvironmentVariable(EnvUpdateChannel);
        if (!string.IsNullOrWhiteSpace(envChannel))
        {
            updateChannel = envChannel.Trim();
        }
        // A whitespace-only value from the file still reaches this check and throws.
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            // Lancia in modo esplicito: l'app non deve distribuire mai un API base URL "default".
            // L'installer Windows deve scrivere appsettings.json prima di mostrare il login.
            throw new InvalidOperationException(
                "API base URL non configurato. Imposta 'apiBaseUrl' in appsettings.json oppure la variabile d'ambiente TELVALIO_API_BASE_URL.");
        }
        // The executable paths and update values may be null here; only apiBaseUrl is guaranteed
        // non-blank.
        return new AppSettings(apiBaseUrl, userAgent, wg, ovpn, updateFeedUrl, updateChannel);
    }
}
