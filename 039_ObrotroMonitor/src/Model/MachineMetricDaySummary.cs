using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Day Summary values for Metric Information about Machine Object.
    /// </summary>
    public class MachineMetricDaySummary
    {
        /// <summary>
        /// Initializes a new instance of the MachineMetricDaySummary.
        /// </summary>
        public MachineMetricDaySummary()
        {
            // Default constructor
        }

        /// <summary>
        /// Gets or sets Date of Day Summary
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets Machine for which Day Summary has been calculated
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Navigation for MachineId; this summary has no TableInfo attribute, unlike the bulk
        /// insert models.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or Sets Average IOPS for Given day.
        /// </summary>
        public double AvgIops { get; set; }

        /// <summary>
        /// Gets or Sets Peak IOPS for given day.
        /// </summary>
        public Int64 PeakIops { get; set; }

        /// <summary>
        /// Gets or Sets Average Latency for Given day.
        /// </summary>
        public double AvgLatency { get; set; }
    }
}
