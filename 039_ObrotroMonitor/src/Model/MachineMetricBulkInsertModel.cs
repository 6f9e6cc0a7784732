using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold  Machine Metric.
    /// </summary>
    [TableInfo(Name ="MachineMetric")]
    public class MachineMetricBulkInsertModel
    {
        /// <summary>
        /// Initializes a new instance of the MachineMetricBulkInsertModel class.
        /// This class is a ghost for MachineMetric class model for bulk inserts
        /// </summary>
        public MachineMetricBulkInsertModel()
        {
            // Default constructor
        }

        /// <summary>
        /// Date and Time at which Machine Metric has been collected
        /// </summary>
        public DateTime CollectedDate { get; set; }

        /// <summary>
        /// Input Output Operations Per Second by the Machine
        /// </summary>
        public Int64 Iops { get; set; }

        /// <summary>
        /// Latency measurement by the Machine
        /// </summary>
        public double Latency { get; set; }

        /// <summary>
        /// Machine Id (GUID) in Monitoring DB for the Machine
        /// </summary>
        public Guid MachineId { get; set; }
    }
}
