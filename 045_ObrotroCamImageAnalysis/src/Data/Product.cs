namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines a product.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Product
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the patches.
        /// </summary>
        [DataMember]
        public IEnumerable<Hotfix> Hotfixes { get; set; }
    }
}
