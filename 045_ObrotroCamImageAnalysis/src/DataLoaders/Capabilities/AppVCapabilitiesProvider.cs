namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the AppV capability.
    /// </summary>
    internal sealed class AppVCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AppVCapabilitiesProvider"/> class.
        /// </summary>
        public AppVCapabilitiesProvider() : base(WellKnownProductId.AppV)
        {
        }
    }
}
