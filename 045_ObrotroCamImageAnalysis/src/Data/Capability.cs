namespace Obrotro.Cam.ImageAnalysis.Data
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines a Obrotro product capability.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class Capability : ICapability
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets the key. The key is case and culture sensitive.
        /// </summary>
        public string Key { get { return Name; } }
    }
}
