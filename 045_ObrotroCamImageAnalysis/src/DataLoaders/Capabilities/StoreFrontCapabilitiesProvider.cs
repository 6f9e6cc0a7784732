namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    using System.Collections.Generic;
    using System.Linq;
    using Obrotro.Cam.ImageAnalysis.Data;
    using Obrotro.Cam.ImageAnalysis.Internal;

    /// <summary>
    /// Provides the StoreFront capability. StoreFront's installer is no MSI package: it is found by its Uninstall
    /// key's DisplayVersion, as the meta installer (081) finds it.
    /// </summary>
    internal sealed class StoreFrontCapabilitiesProvider : ICapabilitiesProvider
    {
        /// <summary>
        /// StoreFront's key under the Uninstall key.
        /// </summary>
        private const string UninstallKeyName = "{79FFED9F-5F4C-4BEC-B86E-6CD532CEC46D}";

        /// <summary>
        /// Gets the capabilities of StoreFront, none when it is not installed.
        /// </summary>
        /// <returns>The capabilities.</returns>
        public IEnumerable<ICapability> GetCapabilities()
        {
            var version = InstalledProducts.GetDisplayVersion(UninstallKeyName);
            return version == null ? Enumerable.Empty<ICapability>() : InstalledProductCapabilitiesProvider.GetCapabilities("StoreFront", version);
        }
    }
}
