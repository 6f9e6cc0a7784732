namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using Obrotro.Cam.ImageAnalysis.Internal;

    /// <summary>
    /// Defines an application-independent serializable data structure for describing a discovered application.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class DiscoveredApplication
    {
        private byte[] _iconData;

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods", Justification = "The property is part of a data contract.")]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Windows list rules specify the application as approved.
        /// </summary>
        [DataMember]
        public bool IsWindowsResource { get; set; }

        /// <summary>
        /// Gets or sets the start menu folder.
        /// </summary>
        [DataMember]
        public string StartMenuFolder { get; set; }

        /// <summary>
        /// Gets or sets the executable name.
        /// </summary>
        [DataMember]
        public string Executable { get; set; }

        /// <summary>
        /// Gets or sets the arguments.
        /// </summary>
        [DataMember]
        public string Arguments { get; set; }

        /// <summary>
        /// Gets or sets the working directory.
        /// </summary>
        [DataMember]
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the vendor name.
        /// </summary>
        [DataMember]
        public string Vendor { get; set; }
        
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the icon data.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays", Justification = "The property is part of a data contract.")]
        public byte[] IconData
        {
            // A value set directly takes priority; otherwise the provider is asked on every read
            // and its result is not cached, so serializing calls it again each time.
            get { return _iconData ?? (IconDataProvider == null ? null : IconDataProvider.GetData()); }
            set { _iconData = value; }
        }

        /// <summary>
        /// Gets or sets the icon data provider.
        /// </summary>
        internal IconDataProvider IconDataProvider { get; set; }
    }
}
