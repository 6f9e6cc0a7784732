namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class represent Session metrics.
    /// </summary>
    public class SessionMetrics: SessionMetricsBulkInsertModel
    {
        /// <summary>
        /// Gets or sets Session Metrics Session.
        /// </summary>
        public virtual Session Session { get; set; }
    }
}
