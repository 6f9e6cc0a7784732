namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// A named worker that can be started and stopped.
    /// </summary>
    public interface IMonitorWorker
    {
        /// <summary>
        /// Starts the worker.
        /// </summary>
        void StartWorker();

        /// <summary>
        /// Stops the worker.
        /// </summary>
        void StopWorker();

        /// <summary>
        /// Gets the worker name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Indicates if the worker is running
        /// </summary>
        bool Running { get; }
    }
}
