using System.Text;
using Telvalio.Core.Api.Models;

namespace Telvalio.Core.Vpn
{
    /// <summary>
    /// Converte il dettaglio strutturato del backend in testo ordinato secondo lo standard del driver.
    ///
    /// Qui non si serializza il dizionario dell'API ma si rispetta l'ordine canonico delle sezioni.
    /// </summary>
    public static class VpnConfigRenderer
    {
        /// <summary>
        /// Sections are written as Interface then Peer. DNS, MTU, PresharedKey and
        /// PersistentKeepalive are written only when set.
        /// </summary>
        public static string ToWireGuardConf(WireGuardConfigDto dto)
        {
            var sb = new StringBuilder();

            sb.AppendLine("[Interface]");
            sb.AppendLine("PrivateKey = " + dto.Interface.PrivateKey);
            sb.AppendLine("Address = " + dto.Interface.Address);
            if (dto.Interface.Dns.Count > 0)
                sb.AppendLine("DNS = " + string.Join(", ", dto.Interface.Dns));
            if (dto.Interface.Mtu.HasValue)
                sb.AppendLine("MTU = " + dto.Interface.Mtu.Value);

            // I parametri di offuscamento sono opzionali: si emettono solo se presenti.
            AppendIf(sb, "Jc", dto.Jc);
            AppendIf(sb, "Jmin", dto.Jmin);
            AppendIf(sb, "Jmax", dto.Jmax);
            AppendIf(sb, "S1", dto.S1);
            AppendIf(sb, "S2", dto.S2);
            AppendIf(sb, "H1", dto.H1);
            AppendIf(sb, "H2", dto.H2);
            AppendIf(sb, "H3", dto.H3);
            AppendIf(sb, "H4", dto.H4);

            // The blank line separates the Interface and Peer sections.
            sb.AppendLine();
            sb.AppendLine("[Peer]");
            sb.AppendLine("PublicKey = " + dto.Peer.PublicKey);
            if (!string.IsNullOrEmpty(dto.Peer.PresharedKey))
                sb.AppendLine("PresharedKey = " + dto.Peer.PresharedKey);
            sb.AppendLine("Endpoint = " + dto.Peer.Endpoint);
            // An empty AllowedIPs list still writes the key, with nothing after the equals sign.
            sb.AppendLine("AllowedIPs = " + string.Join(", ", dto.Peer.AllowedIPs));
            if (dto.Peer.PersistentKeepalive.HasValue)
                sb.AppendLine("PersistentKeepalive = " + dto.Peer.PersistentKeepalive.Value);

            return sb.ToString();
        }

        /// <summary>
        /// Il backend restituisce gia' il profilo completo della sua variante: si usa cosi' com'e'.
        /// </summary>
        public static string ToOpenVpnConf(OpenVpnConfigDto dto) => dto.Ovpn;

        /// <summary>
        /// A null value omits the key entirely rather than writing an empty one.
        /// </summary>
        private static void AppendIf(StringBuilder sb, string key, int? value)
        {
            if (value.HasValue)
                sb.AppendLine(key + " = " + value.Value);
        }

        private static void AppendIf(StringBuilder sb, string key, long? value)
        {
            if (value.HasValue)
                sb.AppendLine(key + " = " + value.Value);
        }
    }
}
