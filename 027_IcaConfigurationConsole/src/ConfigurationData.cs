namespace Obrotro.Ica.Tools.IcaConfiguration
{
    /// <summary>The ports that a configure run opens in the firewall.</summary>
    public class ConfigurationData
    {
        public bool EnableFirewallPorts { get; set; }

        public bool EnableUDPPorts { get; set; }

        public bool EnableRealTimeTransport { get; set; }

        public bool EnableSSLPort { get; set; }

        public bool EnableDTLSPort { get; set; }

        public bool EnableFrameHawkPort { get; set; }

        public bool EnableUpsServerPort { get; set; }
    }
}
