namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the WebInterface capability.
    /// </summary>
    internal sealed class WebInterfaceCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebInterfaceCapabilitiesProvider"/> class.
        /// </summary>
        public WebInterfaceCapabilitiesProvider() : base(WellKnownProductId.WebInterface)
        {
        }
    }
}
