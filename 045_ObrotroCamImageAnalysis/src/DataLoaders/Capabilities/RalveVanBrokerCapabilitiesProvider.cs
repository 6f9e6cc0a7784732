namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the RalveVanBroker capability.
    /// </summary>
    internal sealed class RalveVanBrokerCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RalveVanBrokerCapabilitiesProvider"/> class.
        /// </summary>
        public RalveVanBrokerCapabilitiesProvider() : base(WellKnownProductId.RalveVanBroker)
        {
        }
    }
}
