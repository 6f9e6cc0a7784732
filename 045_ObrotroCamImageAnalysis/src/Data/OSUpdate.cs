namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines an operating system update.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class OSUpdate
    {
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
        /// Gets or sets the Microsoft knowledge base identifier.
        /// </summary>
        [DataMember]
        public string KnowledgeBaseId { get; set; }

        /// <summary>
        /// Gets or sets the Microsoft knowledge base URL.
        /// </summary>
        [DataMember]
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification = "The property is part of a data contract.")]
        public string KnowledgeBaseUrl { get; set; }
        
        /// <summary>
        /// Gets or sets the severity.
        /// </summary>
        [DataMember]
        public string Severity { get; set; }
    }
}
