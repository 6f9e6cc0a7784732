using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Minute Summary values for Process Utilization.
    /// </summary>
    public class ProcessUtilizationMinuteSummary
    {
        /// <summary>
        /// Initializes a new instance of the ProcessUtilizationMinuteSummary.
        /// </summary>
        public ProcessUtilizationMinuteSummary()
        {
            // Default constructor
        }

        /// <summary>
        /// Gets or sets Date of Day Process Utilization minute Summary.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets Process Key which is within Process Utilization Minute Summary.
        /// </summary>
        public int ProcessKey { get; set; }

        /// <summary>
        /// Gets or sets Process Info associated with Process Utilization Minute Summary.
        /// </summary>
        public virtual ProcessInfo ProcessInfo { get; set; }

        /// <summary>
        /// Gets or sets Machine Id for the minute Summary.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets Machine Object for the minute Summary.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets Average CPU utilization in the minute.
        /// </summary>
        public double AvgPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Peak CPU Utilization in the minute.
        /// </summary>
        public double PeakPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Average Memory utilization in the minute.
        /// </summary>
        public double AvgPercentMemory { get; set; }

        /// <summary>
        /// Gets or sets Peak Memory utilization in the minute.
        /// </summary>
        public double PeakPercentMemory { get; set; }
    }
}
