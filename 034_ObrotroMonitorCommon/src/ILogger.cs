namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Interface used to configure the logger
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Gets or sets the message logger.
        /// </summary>
        /// <value>
        /// The message logger.
        /// </value>
        Logger MessageLogger { get; set; }

        /// <summary>
        /// Gets or sets the error logger.
        /// </summary>
        /// <value>
        /// The error logger.
        /// </value>
        Logger ErrorLogger { get; set; }
    }
}
