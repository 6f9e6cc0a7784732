namespace Obrotro.Cam.ImageAnalysis.DataLoaders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;
    using Obrotro.Cam.ImageAnalysis.Internal;

    /// <summary>
    /// Defines a well-known product.
    /// </summary>
    internal sealed class WellKnownProduct
    {
        /// <summary>
        /// Defines the names of the upgrade code keys.
        /// </summary>
        private static readonly IEnumerable<string> UpgradeCodeElementNames = new[] {"UpgradeCode", SystemInformation.Is64BitOperatingSystem ? "UpgradeCode64" : "UpgradeCode32"};
        
        /// <summary>
        /// Defines the products.
        /// </summary>
        private static readonly Internal.Lazy<IDictionary<WellKnownProductId, WellKnownProduct>> Products = new Internal.Lazy<IDictionary<WellKnownProductId, WellKnownProduct>>(Load);
        
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public WellKnownProductId Id { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the upgrade code.
        /// </summary>
        public string UpgradeCode { get; private set; }

        /// <summary>
        /// Gets all well-known products.
        /// </summary>
        /// <returns>All products.</returns>
        public static IEnumerable<WellKnownProduct> GetAll()
        {
            return Products.Value.Values;
        }

        /// <summary>
        /// Gets well-known products by the well-known product identifier.
        /// </summary>
        /// <returns>The product matching the specified identifier.</returns>
        public static WellKnownProduct GetById(WellKnownProductId id)
        {
            return Products.Value[id];
        }
        
        /// <summary>
        /// Prevents a default instance of the <see cref="WellKnownProduct"/> class from being created.
        /// </summary>
        private WellKnownProduct()
        {
        }

        /// <summary>
        /// Loads well-known products from resources.
        /// </summary>
        /// <returns>Well-known products.</returns>
        private static IDictionary<WellKnownProductId, WellKnownProduct> Load()
        {
            // The resource name is built from this type's namespace, so moving the class to
            // another namespace breaks the lookup unless the resource moves with it.
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(WellKnownProduct).Namespace + ".WellKnownProductData.xml");
            if (stream == null)
            {
                throw new InvalidOperationException();
            }

            using (var reader = XmlReader.Create(stream))
            {
                var document = XDocument.Load(reader);
                if (document.Root == null)
                {
                    throw new InvalidOperationException();
                }

                // Each product element must have Id, Name and an upgrade code; a missing or empty
                // value throws from Create and aborts the whole load.
                var products = document.Root.Elements(XName.Get("WellKnownProduct")).Select(Create).ToList();
                var actualIdentifiers = products.Select(x => x.Id).OrderBy(x => x);
                var expectedIdentifiers = ((WellKnownProductId[])Enum.GetValues(typeof(WellKnownProductId))).OrderBy(x => x);
                // The file must list each enum value exactly once; duplicates or omissions fail
                // here, so GetById never misses a key and ToDictionary never sees a duplicate.
                if (!actualIdentifiers.SequenceEqual(expectedIdentifiers))
                {
                    throw new InvalidOperationException();
                }

                // Any exception in this method is stored by the lazy wrapper and rethrown on every
                // later access.
                return products.ToDictionary(x => x.Id);
            }
        }
        
        /// <summary>
        /// Creates a new <see cref="WellKnownProduct"/> instance from the specified source.
        /// </summary>
        /// <param name="element">The source element.</param>
        /// <returns>The well-known product.</returns>
        private static WellKnownProduct Create(XElement element)
        {
            // Upgrade codes are normalized to the braced GUID format, for example
            // "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}", whatever form the file uses; a malformed
            // value throws.
            return new WellKnownProduct
            {
                Id = (WellKnownProductId)Enum.Parse(typeof(WellKnownProductId), XmlHelper.GetChildElementValue(element, "Id")),
                Name = XmlHelper.GetChildElementValue(element, "Name"),
                UpgradeCode = new Guid(XmlHelper.GetChildElementValue(element, UpgradeCodeElementNames)).ToString("B")
            };
        }
    }
}
