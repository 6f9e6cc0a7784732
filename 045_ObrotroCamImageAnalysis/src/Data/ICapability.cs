namespace Obrotro.Cam.ImageAnalysis.Data
{
    /// <summary>
    /// Defines a Obrotro product capability or capability property.
    /// </summary>
    public interface ICapability
    {
        /// <summary>
        /// Gets the key. The key is case and culture sensitive.
        /// </summary>
        string Key { get; }
    }
}
