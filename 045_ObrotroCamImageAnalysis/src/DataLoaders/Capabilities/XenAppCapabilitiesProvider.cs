namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    /// <summary>
    /// Provides the XenApp capability.
    /// </summary>
    internal sealed class XenAppCapabilitiesProvider : InstalledProductCapabilitiesProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XenAppCapabilitiesProvider"/> class.
        /// </summary>
        public XenAppCapabilitiesProvider() : base(WellKnownProductId.XenApp)
        {
        }
    }
}
