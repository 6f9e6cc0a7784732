namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the RalveVanMcs capability.
    /// </summary>
    internal sealed class RalveVanMcsCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RalveVanMcsCapabilitiesProvider"/> class.
        /// </summary>
        public RalveVanMcsCapabilitiesProvider() : base(WellKnownProductId.RalveVanMcs)
        {
        }
    }
}
