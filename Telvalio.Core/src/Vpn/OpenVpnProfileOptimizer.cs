using System.Linq;
using System.Text.RegularExpressions;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Riscrive un profilo OpenVPN per le reti restrittive: ogni riga <c>remote</c> punta al primo
    /// host trovato su TCP 443 e le righe <c>proto</c> vengono tolte.
    /// </summary>
    public static class OpenVpnProfileOptimizer
    {
        /// <summary>
        /// Matches "remote host port [udp|tcp]" on a trimmed line. A remote line with any other
        /// trailing field does not match and is kept unchanged.
        /// </summary>
        private static readonly Regex RemoteLine =
            new Regex(@"^remote\s+(\S+)\s+\d+(\s+(udp|tcp))?\s*$", RegexOptions.IgnoreCase);

        private static readonly Regex ProtoLine =
            new Regex(@"^proto\s+\S+\s*$", RegexOptions.IgnoreCase);

        public static string ForChina(string ovpn)
        {
            if (string.IsNullOrEmpty(ovpn))
                return ovpn;

            // CRLF is normalized to LF, so the result always uses LF line endings.
            var lines = ovpn.Replace("\r\n", "\n").Split('\n');

            string? host = null;
            foreach (var line in lines)
            {
                var match = RemoteLine.Match(line.Trim());
                if (match.Success)
                {
                    host = match.Groups[1].Value;
                    break;
                }
            }

            // Senza una riga remote riconoscibile il profilo resta com'e'.
            if (host == null)
                return ovpn;

            // Every matching remote line, whatever its host, becomes the first host on TCP 443, so
            // the rewritten profile can repeat the same remote line.
            var rewritten = lines
                .Where(l => !ProtoLine.IsMatch(l.Trim()))
                .Select(l => RemoteLine.IsMatch(l.Trim()) ? "remote " + host + " 443 tcp" : l);

            return string.Join("\n", rewritten);
        }
    }
}
