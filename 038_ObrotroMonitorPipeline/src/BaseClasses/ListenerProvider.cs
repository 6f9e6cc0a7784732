namespace Obrotro.Monitor.Pipeline.BaseClasses
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// Provides a provider implementation that receives event notifications through ETW and
    /// dispatches these events to the appropriate sinks.
    /// </summary>
    public abstract class ListenerProvider : Provider
    {
        /// <summary>
        /// Gets or sets the maximum size of the out collection.
        /// </summary>
        /// <value>The maximum size of the out collection.</value>
        public int MaxOutCollectionSize { get; set; }

        /// <summary>
        /// Gets or sets the out queue timeout.
        /// </summary>
        /// <value>The out queue timeout.</value>
        public int OutQueueTimeout { get; set; }

        /// <summary>
        /// Processes the new data.
        /// </summary>
        /// <param name="data">The data.</param>
        public abstract void ProcessNewData(Collection<EventPayload> data);
    }
}
