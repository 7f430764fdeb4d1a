using System.Collections.Generic;
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Localization
{
    /// <summary>
    /// Risolve le chiavi di testo usando il bundle traduzioni scaricato dal server
    /// (<see cref="TranslationBundle"/>): niente dizionari hard-coded nel client.
    ///
    /// Catena di fallback per-chiave, in ordine:
    /// <list type="number">
    ///   <item>valore nella lingua richiesta (es. <c>it</c>);</item>
    ///   <item>valore in <c>en</c>;</item>
    ///   <item>valore in <c>it</c>;</item>
    ///   <item>valore in qualunque altra lingua disponibile per quella chiave;</item>
    ///   <item>null (nessun testo per la chiave).</item>
    /// </list>
    /// </summary>
    public sealed class LocalizationResolver
    {
        private string _locale = "en";
        private TranslationBundle? _bundle;

        public string Locale => _locale;

        /// <summary>Revisione corrente del bundle caricato.</summary>
        public string? BundleRevision => _bundle?.Revision;

        public void SetBundle(TranslationBundle? bundle)
        {
            _bundle = bundle;
        }

        public void SetLocale(string? locale)
        {
            // Locales are lowercased and trimmed, so bundle locale keys must be lowercase to
            // match; a blank value resets to "en".
            _locale = string.IsNullOrWhiteSpace(locale) ? "en" : locale.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Restituisce il testo per la chiave dotted nella lingua corrente.
        /// Null se la chiave non esiste o non ha alcun valore disponibile.
        /// </summary>
        public string? Resolve(string dottedKey)
        {
            if (_bundle == null || string.IsNullOrEmpty(dottedKey))
            {
                return null;
            }
            // A missing key or a key mapped to null both give null, never an exception.
            if (!_bundle.Entries.TryGetValue(dottedKey, out var byLocale) || byLocale == null)
            {
                return null;
            }

            foreach (var candidate in FallbackChain(_locale))
            {
                // Empty strings are skipped so an untranslated blank entry falls through to the
                // next language.
                if (byLocale.TryGetValue(candidate, out var value) && !string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }

            // Ultima spiaggia: prendi la prima voce non vuota tra le locale disponibili.
            foreach (var kv in byLocale)
            {
                if (!string.IsNullOrEmpty(kv.Value))
                {
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Catena: lingua richiesta → en → it. Nessun doppio passaggio se la
        /// lingua richiesta è già l’inglese o l’italiano.
        /// </summary>
        public static IEnumerable<string> FallbackChain(string locale)
        {
            // For "de" the chain is de, en, it; for "en" it is en, it; for "it" it is it, en.
            yield return locale;
            if (locale != "en")
            {
                yield return "en";
            }
            if (locale != "it")
            {
                yield return "it";
            }
        }
    }
}
