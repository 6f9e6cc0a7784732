namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines an analyzer error.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Error
    {
        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        [DataMember]
        public string Exception { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the exception type.
        /// </summary>
        [DataMember]
        public string ExceptionTypeName { get; set; }
        
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
    }
}
