namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines a patch.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Hotfix
    {
        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        [DataMember]
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        [DataMember]
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        [DataMember]
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the product publisher.
        /// </summary>
        [DataMember]
        public string ProductPublisher { get; set; }

        /// <summary>
        /// Gets or sets the product upgrade code.
        /// </summary>
        [DataMember]
        public string ProductUpgradeCode { get; set; }

        /// <summary>
        /// Gets or sets the product package name.
        /// </summary>
        [DataMember]
        public string ProductPackageName { get; set; }
        
        /// <summary>
        /// Gets or sets the patch code.
        /// </summary>
        [DataMember]
        public string PatchCode { get; set; }

        /// <summary>
        /// Gets or sets the patch name.
        /// </summary>
        [DataMember]
        public string PatchName { get; set; }
        
        /// <summary>
        /// Gets or sets the patch state.
        /// </summary>
        [DataMember]
        public string PatchState { get; set; }
    }
}
