using System.Globalization;
using Telvalio.Core.Api;
using Telvalio.Core.Storage;

namespace Telvalio.App.Localization;

/// <summary>
/// Feeds the provider: the cached bundle at start, then a conditional fetch (ETag / revision) that
/// replaces the cache only when the server sends a new bundle.
/// </summary>
public sealed class TranslationsService
{
    private readonly ApiClient _api;
    private readonly TranslationsStore _store;
    private readonly LocalizationProvider _provider;

    public TranslationsService(ApiClient api, TranslationsStore store, LocalizationProvider provider)
    {
        _api = api;
        _store = store;
        _provider = provider;
        _provider.SetLocale(CurrentLocale());
    }

    /// <summary>Lingua dell'interfaccia: quella di Windows (Auto).</summary>
    public static string CurrentLocale() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public void LoadCachedIntoProvider() => _provider.SetBundle(_store.Load());

    /// <summary>Not awaited by the callers: the cached bundle already shows.</summary>
    public void RefreshInBackground() => _ = RefreshAsync();

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // Without a cached bundle the ETag is not sent, so the server cannot answer 304 with
            // nothing to rebuild from.
            var cached = _store.Load();
            var result = await _api.GetTranslationsAsync(
                locale: _provider.Locale,
                knownRevision: cached is null ? null : _store.Revision,
                etag: cached is null ? null : _store.Etag,
                ct: ct).ConfigureAwait(false);
            if (!result.IsModified || result.Bundle is null)
            {
                return; // 304: la cache resta valida
            }

            result.Bundle.Revision ??= result.Revision;
            _store.Save(result.Bundle, result.Etag);
            _provider.SetBundle(result.Bundle);
        }
        catch (Exception)
        {
            // Offline or not signed in yet: the cached texts stay.
        }
    }
}
