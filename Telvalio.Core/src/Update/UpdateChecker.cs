using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Telvalio.Core.Update
{
    /// <summary>
    /// Compara la versione corrente con il feed pubblicato (manifesto versioni) e
    /// decide se e quale aggiornamento proporre.
    ///
    /// Nessun effetto collaterale locale (download/install sono fuori da questa classe):
    /// qui si risponde solo a "c'è un update? quale? obbligatorio?".
    /// </summary>
    public sealed class UpdateChecker
    {
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _http;
        private readonly string _feedUrl;
        private readonly string _channel;

        public UpdateChecker(HttpClient http, string feedUrl, string channel = "stable")
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            if (string.IsNullOrWhiteSpace(feedUrl)) throw new ArgumentException("feedUrl richiesto", nameof(feedUrl));
            _feedUrl = feedUrl.Trim();
            _channel = string.IsNullOrWhiteSpace(channel) ? "stable" : channel.Trim();
        }

        /// <summary>
        /// Scarica il feed e valuta l'update. Errori di rete/parse → <see cref="UpdateCheckResult.Failed"/>;
        /// solo l'annullamento viene propagato.
        /// <paramref name="arch"/> = architettura del processo; il feed è chiave-per-arch.
        /// </summary>
        public async Task<UpdateCheckResult> CheckAsync(AppVersion currentVersion, string arch, CancellationToken ct = default)
        {
            // The arch is normalized before the request, so an empty value falls back to "x64" and
            // "amd64" or "aarch64" find the same feed entry as "x64" or "arm64".
            var archKey = NormalizeArch(arch);
            try
            {
                string json;
                using (var resp = await _http.GetAsync(_feedUrl, ct).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        return UpdateCheckResult.Failed(currentVersion, $"HTTP {(int)resp.StatusCode} dal feed update");
                    }
                    json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                // Evaluate normalizes the arch again; that is harmless because normalizing an
                // already normalized key returns it unchanged.
                return Evaluate(json, currentVersion, archKey);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation is rethrown; an HttpClient timeout falls to the
                // general catch below and becomes a Failed result.
                throw; // lascia propagare l'annullamento
            }
            catch (Exception ex)
            {
                // Any other network or read error becomes a Failed result instead of an exception,
                // so callers only handle the status.
                return UpdateCheckResult.Failed(currentVersion, ex.Message);
            }
        }

        /// <summary>
        /// Cuore della decisione (puro, niente I/O). Esposto per test senza HttpClient.
        /// </summary>
        public UpdateCheckResult Evaluate(string feedJson, AppVersion currentVersion, string arch)
        {
            var archKey = NormalizeArch(arch);

            UpdateFeed feed;
            try
            {
                feed = JsonSerializer.Deserialize<UpdateFeed>(feedJson, JsonOpts);
            }
            catch (Exception ex)
            {
                return UpdateCheckResult.Failed(currentVersion, $"Feed update non valido: {ex.Message}");
            }

            if (feed?.Channels == null || feed.Channels.Count == 0)
            {
                return UpdateCheckResult.Failed(currentVersion, "Feed update privo di canali");
            }
            // The channel name must match the feed key exactly, since the deserialized dictionary
            // uses the default case-sensitive comparer.
            if (!feed.Channels.TryGetValue(_channel, out var channel) || channel == null)
            {
                return UpdateCheckResult.Failed(currentVersion, $"Canale '{_channel}' non presente nel feed");
            }
            // Architecture keys are matched exactly against the normalized form, so the feed must
            // use lowercase keys such as "x64" and "arm64".
            if (!channel.TryGetValue(archKey, out var rel) || rel == null)
            {
                return UpdateCheckResult.Failed(currentVersion, $"Architettura '{archKey}' non presente nel canale '{_channel}'");
            }

            if (!AppVersion.TryParse(rel.Version, out var available))
            {
                return UpdateCheckResult.Failed(currentVersion, $"Versione pubblicata non valida: {rel.Version ?? "(vuota)"}");
            }
            if (string.IsNullOrWhiteSpace(rel.Url))
            {
                return UpdateCheckResult.Failed(currentVersion, "URL pacchetto mancante nel feed");
            }
            // A release without a hash is rejected even when newer, so nothing is ever offered
            // that cannot be checked after download.
            if (string.IsNullOrWhiteSpace(rel.Sha256))
            {
                return UpdateCheckResult.Failed(currentVersion, "SHA-256 mancante nel feed (verifica obbligatoria)");
            }

            // Equal or older published versions mean up to date, so a rollback in the feed never
            // offers a downgrade.
            if (available <= currentVersion)
            {
                return UpdateCheckResult.UpToDate(currentVersion);
            }

            var absoluteUrl = ResolvePackageUrl(rel.Url);
            var mandatory = rel.Mandatory;
            // An explicit mandatory flag wins; the minimum version is consulted only when the flag
            // is false, and an unparsable minimum is ignored.
            if (!mandatory && AppVersion.TryParse(rel.MinSupportedVersion, out var minSupported))
            {
                // Update obbligatorio se la versione corrente è sotto il minimo supportato.
                mandatory = currentVersion < minSupported;
            }

            return UpdateCheckResult.Available(currentVersion, available, rel, absoluteUrl, mandatory);
        }

        /// <summary>
        /// Il feed può usare url assoluti o relativi alla cartella del feed.
        /// </summary>
        public string ResolvePackageUrl(string url)
        {
            if (IsHttpAbsolute(url)) return url;
            if (Uri.TryCreate(_feedUrl, UriKind.Absolute, out var feed) &&
                Uri.TryCreate(feed, url, out var combined))
            {
                return combined.ToString();
            }
            // If neither form resolves, the raw value is returned unchanged.
            return url;
        }

        private static bool IsHttpAbsolute(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u)
               && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

        /// <summary>"x64"/"arm64"; accetta "amd64", "X64", ecc.</summary>
        public static string NormalizeArch(string arch)
        {
            // A missing architecture is treated as x64.
            if (string.IsNullOrWhiteSpace(arch)) return "x64";
            var a = arch.Trim().ToLowerInvariant();
            // Unknown values pass through lowercased and trimmed, so they are looked up as given
            // in the feed.
            return a switch
            {
                "arm64" or "aarch64" => "arm64",
                "x64" or "amd64" or "x86_64" => "x64",
                _ => a
            };
        }
    }
}
