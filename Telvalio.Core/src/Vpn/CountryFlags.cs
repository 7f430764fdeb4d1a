using System.Text;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Converte una bandiera in un'etichetta da PIASTRINA, SENZA usare emoji: la piastrina mostra
    /// il codice ISO a due lettere (o le iniziali del nome) come testo normale.
    /// </summary>
    public static class CountryFlags
    {
        // Inizio degli indicatori regionali nel piano supplementare: ogni emoji di bandiera sono
        // due code point, uno per ISO a lettera.
        private const int RegionalIndicatorBase = 0x1F1E6;

        /// <summary>
        /// These bounds serve both the two-letter check and the offset arithmetic. A letter maps to
        /// an indicator by its distance from 'A'.
        /// </summary>
        private const char AsciiA = 'A', AsciiZ = 'Z';

        /// <summary>
        /// Ricava lo schema ISO da qualunque forma arrivi: emoji Unicode, codice a due lettere
        /// (maiuscole o minuscole), oppure null/whitespace. Vuoto quando non e' deducibile.
        /// </summary>
        public static string ToIsoCode(string flag)
        {
            // Null, empty and whitespace-only input all return the empty string, which ChipLabel
            // reads as "no code".
            if (string.IsNullOrWhiteSpace(flag))
                return string.Empty;

            var trimmed = flag.Trim();

            // Codice ISO a due lettere: restituito in maiuscolo.
            if (trimmed.Length == 2 && IsAsciiLetter(trimmed[0]) && IsAsciiLetter(trimmed[1]))
                return trimmed.ToUpperInvariant();

            // Altrimenti prende i primi due indicatori regionali. Piu' permissivo di
            // ==2 code point per usare la prima bandiera di un elenco senza dover troncare le frasi.
            var sb = new StringBuilder(2);
            // The loop walks by code point, not by char, because each regional indicator is a
            // surrogate pair of two UTF-16 chars.
            for (var i = 0; i < trimmed.Length;)
            {
                var cp = char.ConvertToUtf32(trimmed, i);
                i += char.IsSurrogatePair(trimmed, i) ? 2 : 1;
                // 0x1F1FF is the base plus 25, so only the 26 letter indicators pass and every
                // other character is skipped.
                if (cp < RegionalIndicatorBase || cp > 0x1F1FF)
                    continue;
                // Example: 0x1F1EE minus 0x1F1E6 is 8, and 'A' plus 8 is 'I'.
                var letter = (char)(AsciiA + (cp - RegionalIndicatorBase));
                sb.Append(letter);
                if (sb.Length == 2)
                    break;
            }

            // A lone indicator returns the empty string, never a one-letter code.
            return sb.Length == 2 ? sb.ToString() : string.Empty;
        }

        /// <summary>
        /// Ricostruisce il carattere emoji della bandiera dall'ISO a due lettere. Resta qui per
        /// usi fuori cerchio (diagnostica, log); le piastrine non lo usano.
        /// </summary>
        public static string ToEmoji(string isoCode)
        {
            if (string.IsNullOrWhiteSpace(isoCode))
                return string.Empty;
            // Lower case is accepted. Example: "it" becomes "IT", then 'I' minus 'A' is 8, giving
            // code point 0x1F1EE.
            var iso = isoCode.Trim().ToUpperInvariant();
            if (iso.Length != 2 || !IsAsciiLetter(iso[0]) || !IsAsciiLetter(iso[1]))
                return string.Empty;

            var sb = new StringBuilder();
            sb.Append(char.ConvertFromUtf32(RegionalIndicatorBase + (iso[0] - AsciiA)));
            sb.Append(char.ConvertFromUtf32(RegionalIndicatorBase + (iso[1] - AsciiA)));
            return sb.ToString();
        }

        /// <summary>
        /// Testo da mostrare nella piastrina: per le bandiere l'ISO iniziale (stesso elenco delle
        /// emoji), altrimenti le prime lettere iniziali del paese/continente, senza emoji mai.
        /// Se non si capisce nulla, un punto neutro.
        /// </summary>
        public static string ChipLabel(string flag, string fallbackName = null)
        {
            var code = ToIsoCode(flag);
            if (!string.IsNullOrEmpty(code))
                return code;

            if (!string.IsNullOrWhiteSpace(fallbackName))
            {
                var sb = new StringBuilder();
                // The fallback takes the first two letters of the name, not word initials, and
                // skips digits, spaces and punctuation. Example: " new york" gives "NE".
                var trimmed = fallbackName.Trim();
                foreach (var ch in trimmed)
                {
                    if (!char.IsLetter(ch))
                        continue;
                    sb.Append(char.ToUpperInvariant(ch));
                    // Due lettere bastano alla piastrina, oltre appesantisce il cerchio.
                    if (sb.Length == 2)
                        break;
                }
                if (sb.Length > 0)
                    return sb.ToString();
            }

            // This neutral dot is returned when neither the flag nor the name yields a letter.
            return "•";
        }

        private static bool IsAsciiLetter(char c)
        {
            // Invariant upper-casing keeps the check independent of culture. Letters outside A to
            // Z fail it.
            var upper = char.ToUpperInvariant(c);
            return upper >= AsciiA && upper <= AsciiZ;
        }
    }
}
