namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Represents some base object for exposing a name field
    /// </summary>
    public interface INamed
    {
        /// <summary>
        /// Name used to identify the object in the pipeline.
        /// </summary>
        string Name { get; set; }
    }
}
