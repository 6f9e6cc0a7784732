namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines a collection of capabilities.
    /// </summary>
    [CollectionDataContract(Namespace = "", ItemName = "Capability")]
    public sealed class CapabilityCollection : List<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CapabilityCollection"/> class.
        /// </summary>
        public CapabilityCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CapabilityCollection"/> class.
        /// </summary>
        /// <param name="collection">The collection whose elements are copied to the new collection.</param>
        public CapabilityCollection(IEnumerable<string> collection) : base(collection)
        {
        }
    }
}
