namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines an application-independent serializable data structure for describing a file type.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class DiscoveredApplicationFileType
    {
        /// <summary>
        /// Gets or sets the name of the file type.
        /// </summary>
        [DataMember]
        public string Name { get; set; }
        
        /// <summary>
        /// Gets or sets the description of the file type.
        /// </summary>
        [DataMember]
        public string Description { get; set; }
        
        /// <summary>
        /// Gets or sets the extension.
        /// </summary>
        [DataMember]
        public string ExtensionName { get; set; }
        
        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        [DataMember]
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the perceived type.
        /// </summary>
        [DataMember]
        public string PerceivedType { get; set; }
        
        /// <summary>
        /// Gets or sets the "open" verb handler command.
        /// </summary>
        [DataMember]
        public string HandlerOpen { get; set; }
        
        /// <summary>
        /// Gets or sets the "open" verb handler executable name command.
        /// </summary>
        [DataMember]
        public string HandlerOpenExecutableName { get; set; }
        
        /// <summary>
        /// Gets or sets the "open" verb handler command arguments.
        /// </summary>
        [DataMember]
        public string HandlerOpenArguments { get; set; }
        
        /// <summary>
        /// Gets or sets the "edit" verb handler command.
        /// </summary>
        [DataMember]
        public string HandlerEdit { get; set; }
        
        /// <summary>
        /// Gets or sets the "edit" verb handler execute executable name command.
        /// </summary>
        [DataMember]
        public string HandlerEditExecutableName { get; set; }
        
        /// <summary>
        /// Gets or sets the "edit" verb handler command arguments.
        /// </summary>
        [DataMember]
        public string HandlerEditArguments { get; set; }
        
        /// <summary>
        /// Gets or sets the "print" verb handler command.
        /// </summary>
        [DataMember]
        public string HandlerPrint { get; set; }
        
        /// <summary>
        /// Gets or sets the "printto" verb handler command.
        /// </summary>
        [DataMember]
        public string HandlerPrintTo { get; set; }
    }
}
