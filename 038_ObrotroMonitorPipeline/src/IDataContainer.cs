namespace Obrotro.Monitor.Pipeline
{
    /// <summary>
    /// Represents a transport object for a pipeline data contract
    /// </summary>
    public interface IDataContainer
    {
        /// <summary>
        /// Identifies which pipeline and provider produced this container.
        /// </summary>
        string PipelineName { get; set; }
        string ProviderName { get; set; }
    }
}
