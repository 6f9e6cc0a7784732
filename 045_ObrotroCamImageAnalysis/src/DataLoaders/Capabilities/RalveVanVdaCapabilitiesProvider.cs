namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the RalveVanVda capability.
    /// </summary>
    internal sealed class RalveVanVdaCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RalveVanVdaCapabilitiesProvider"/> class.
        /// </summary>
        public RalveVanVdaCapabilitiesProvider() : base(WellKnownProductId.RalveVanVda)
        {
        }
    }
}
