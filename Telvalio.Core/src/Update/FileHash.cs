using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Telvalio.Core.Update
{
    /// <summary>
    /// Utility di integrità per download aggiornamenti: l'hash SHA256 del file scaricato va SEMPRE
    /// verificato contro l'hash pubblicato prima di proporre l'installazione (anti-MITM / file corrotti).
    /// Il formato atteso è hex minuscolo, eventualmente con prefisso "sha256:".
    /// </summary>
    public static class FileHash
    {
        /// <summary>Calcola l'SHA256 di uno stream e lo restituisce in hex minuscolo senza prefissi.</summary>
        public static string Sha256Hex(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            using var sha256 = SHA256.Create();
            // Reads from the stream's current position to its end. The caller rewinds it if
            // needed.
            var digest = sha256.ComputeHash(stream);
            return ToHex(digest);
        }

        /// <summary>Calcola l'SHA256 di un file su disco.</summary>
        public static string Sha256HexFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path richiesto", nameof(path));
            // FileShare.Read lets other readers open the file while it is being hashed, but blocks
            // writers.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Sha256Hex(fs);
        }

        /// <summary>Calcola l'SHA256 di un array di byte.</summary>
        public static string Sha256HexBytes(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using var sha256 = SHA256.Create();
            return ToHex(sha256.ComputeHash(data));
        }

        /// <summary>
        /// Confronta due hash senza dipendenze da culture o maiuscole/prefissi: case-insensitive e tollerante a "sha256:".
        /// Restituisce false se uno dei due è null/vuoto: anche uno dei due mancante = MANCATA verifica.
        /// </summary>
        public static bool Matches(string? expectedHex, string? actualHex)
        {
            var a = Normalize(expectedHex);
            var b = Normalize(actualHex);
            // An empty side, after normalizing, never matches, so a missing published hash fails
            // the check.
            if (a.Length == 0 || b.Length == 0) return false;
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        private static string Normalize(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
            var s = hex.Trim();
            // The prefix is stripped only when more text follows it. "sha256:" alone stays as it
            // is and then loses its colon below.
            if (s.Length > "sha256:".Length && s.Substring(0, "sha256:".Length).ToLowerInvariant() == "sha256:")
                s = s.Substring("sha256:".Length);
            // Drops the common separators, so "AB-CD" and "ab:cd" both become "abcd".
            s = s.Replace(" ", string.Empty).Replace("-", string.Empty).Replace(":", string.Empty);
            return s.ToLowerInvariant();
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Two lower-case digits per byte, giving 64 characters for a SHA-256 digest, which
            // matches what Normalize produces.
            foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
