namespace Obrotro.Cam.ImageAnalysis.DataLoaders.Capabilities
{
    using System.Collections.Generic;
    using System.Linq;
    using Obrotro.Cam.ImageAnalysis.Data;
    using Obrotro.Cam.ImageAnalysis.Internal;

    /// <summary>
    /// Provides the capability of a well-known product, found by its upgrade code, and its version.
    /// </summary>
    internal abstract class InstalledProductCapabilitiesProvider : ICapabilitiesProvider
    {
        /// <summary>
        /// The well-known product.
        /// </summary>
        private readonly WellKnownProductId _productId;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstalledProductCapabilitiesProvider"/> class.
        /// </summary>
        /// <param name="productId">The well-known product.</param>
        protected InstalledProductCapabilitiesProvider(WellKnownProductId productId)
        {
            _productId = productId;
        }

        /// <summary>
        /// Gets the capabilities of the product, none when it is not installed.
        /// </summary>
        /// <returns>The capabilities.</returns>
        public IEnumerable<ICapability> GetCapabilities()
        {
            var product = InstalledProducts.Find(WellKnownProduct.GetById(_productId));
            return product == null ? Enumerable.Empty<ICapability>() : GetCapabilities(product.Name, product.Version);
        }

        /// <summary>
        /// Gets the capability of an installed product and, when it is known, the product's version.
        /// </summary>
        /// <param name="name">The product's name.</param>
        /// <param name="version">The product's version.</param>
        /// <returns>The capabilities.</returns>
        internal static IEnumerable<ICapability> GetCapabilities(string name, string version)
        {
            yield return new Capability { Name = name };
            if (version != null)
            {
                yield return new CapabilityProperty { Name = name + "Version", Value = version };
            }
        }
    }
}
