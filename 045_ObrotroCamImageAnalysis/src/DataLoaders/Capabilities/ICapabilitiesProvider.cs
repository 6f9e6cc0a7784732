namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    using System.Collections.Generic;
    using Obrotro.Cam.ImageAnalysis.Data;

    /// <summary>
    /// Provides the capabilities of one product.
    /// </summary>
    internal interface ICapabilitiesProvider
    {
        /// <summary>
        /// Gets the capabilities of the product, none when it is not installed.
        /// </summary>
        /// <returns>The capabilities.</returns>
        IEnumerable<ICapability> GetCapabilities();
    }
}
