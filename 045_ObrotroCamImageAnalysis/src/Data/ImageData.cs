namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines image data.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class ImageData
    {
        /// <summary>
        /// Gets or sets the computer name.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets the IP addresses.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string IPAddresses { get; set; }
        
        /// <summary>
        /// Gets or sets the architecture.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Architecture { get; set; }

        /// <summary>
        /// Gets or sets the number of processors.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? CPUs { get; set; }

        /// <summary>
        /// Gets or sets the physical memory size.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int? MemoryMB { get; set; }

        /// <summary>
        /// Gets or sets the operating system name.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OSName { get; set; }

        /// <summary>
        /// Gets or sets the operating system version.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OSVersion { get; set; }
        
        /// <summary>
        /// Gets or sets the operating system service pack level.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OSServicePackLevel { get; set; }
        
        /// <summary>
        /// Gets or sets the operating system product type.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string OSProductType { get; set; }

        /// <summary>
        /// Gets or set the operating system updates.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<OSUpdate> OSUpdates { get; set; }

        /// <summary>
        /// Gets or sets the Obrotro product capabilities.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "The property is part of a data contract.")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "The property is part of a data contract.")]
        public CapabilityCollection Capabilities { get; set; }

        /// <summary>
        /// Gets or sets the Obrotro product capability properties.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<CapabilityProperty> Properties { get; set; }
        
        /// <summary>
        /// Gets or sets the application shortcuts.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<DiscoveredApplication> DiscoveredApplications { get; set; }

        /// <summary>
        /// Gets or sets the file types.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<DiscoveredApplicationFileType> FileTypes { get; set; }

        /// <summary>
        /// Gets or sets the product patches.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<Product> Products { get; set; }
        
        /// <summary>
        /// Gets or sets the error details.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<Error> Errors { get; set; }
    }
}
