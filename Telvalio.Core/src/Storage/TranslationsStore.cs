using System;
using System.Text.Json;
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Storage
{
    /// <summary>
    /// Cache del bundle traduzioni server-driven.
    ///
    /// Salva l'ultimo bundle ricevuto, il relativo ETag e la sua revisione.
    ///
    /// Le chiavi sono tenute in namespace dedicato (<c>translations.*</c>) per non
    /// interferire con <see cref="BootstrapStore"/> / <see cref="VpnConfigStore"/>.
    /// </summary>
    public sealed class TranslationsStore
    {
        private const string KeyBundle = "translations.bundle";
        private const string KeyEtag = "translations.etag";
        private const string KeyRevision = "translations.revision";

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly IKeyValueStore _store;

        public TranslationsStore(IKeyValueStore store)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>Etag dell'ultimo fetch (utile per <c>If-None-Match</c>).</summary>
        public string? Etag => _store.Get(KeyEtag);

        /// <summary>Revisione salvata del bundle.</summary>
        public string? Revision => _store.Get(KeyRevision);

        /// <summary>Carica il bundle salvato, o null se non c'e' o e' illeggibile.</summary>
        public TranslationBundle? Load()
        {
            var raw = _store.Get(KeyBundle);
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize<TranslationBundle>(raw, JsonOpts);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The bundle is written first; revision and etag only overwrite stored values when
        /// non-empty, so a missing etag keeps the previous one.
        /// </summary>
        public void Save(TranslationBundle bundle, string? etag)
        {
            if (bundle == null) throw new ArgumentNullException(nameof(bundle));
            _store.Set(KeyBundle, JsonSerializer.Serialize(bundle, JsonOpts));
            // Mantieni rev/etag sincronizzati col bundle.
            if (!string.IsNullOrEmpty(bundle.Revision))
            {
                _store.Set(KeyRevision, bundle.Revision);
            }
            if (!string.IsNullOrEmpty(etag))
            {
                _store.Set(KeyEtag, etag);
            }
        }

        /// <summary>
        /// All three keys go together so an etag never survives without its bundle, which would
        /// make a later If-None-Match request return nothing to rebuild from.
        /// </summary>
        public void Clear()
        {
            _store.Remove(KeyBundle);
            _store.Remove(KeyEtag);
            _store.Remove(KeyRevision);
        }
    }
}
