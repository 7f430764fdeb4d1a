namespace Telvalio.Core.Vpn
{
    /// <summary>Configurazione pronta per il tunnel: protocollo, opzione server e testo renderizzato.</summary>
    public sealed class VpnTunnelConfig
    {
        /// <summary>
        /// Values are stored as given, without checks. RenderedConfig is the text handed to the
        /// tunnel unchanged.
        /// </summary>
        public VpnTunnelConfig(VpnProtocol protocol, string optionId, string renderedConfig)
        {
            Protocol = protocol;
            OptionId = optionId;
            RenderedConfig = renderedConfig;
        }

        public VpnProtocol Protocol { get; }
        public string OptionId { get; }
        public string RenderedConfig { get; }
    }
}
