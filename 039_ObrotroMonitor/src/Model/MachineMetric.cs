namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold  Machine Metric.
    /// </summary>
    public class MachineMetric: MachineMetricBulkInsertModel
    {
        /// <summary>
        /// Gets or sets Machine in Machine Metric.
        /// </summary>
        public virtual Machine Machine { get; set; }

    }
}
