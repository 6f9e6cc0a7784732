using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Hourly Summary values for Process Utilization.
    /// </summary>
    public class ProcessUtilizationHourSummary
    {
        /// <summary>
        /// Initializes a new instance of the ProcessUtilizationHourSummary.
        /// </summary>
        public ProcessUtilizationHourSummary()
        {
            // Default constructor
        }

        /// <summary>
        /// Gets or sets Date of Process Utilization hourly Summary.
        /// </summary>
        public DateTime SummaryDate { get; set; }

        /// <summary>
        /// Gets or sets Process Key which is within Process Utilization Hourly Summary.
        /// </summary>
        public int ProcessKey { get; set; }

        /// <summary>
        /// Gets or sets Process Info associated with Process Utilization Hour Summary.
        /// </summary>
        public virtual ProcessInfo ProcessInfo { get; set; }

        /// <summary>
        /// Gets or sets Machine Id for the Hour Summary.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Gets or sets Machine Object for the Hour Summary.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets Average CPU utilization in the hour.
        /// </summary>
        public double AvgPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Peak CPU Utilization in the hour.
        /// </summary>
        public double PeakPercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Average Memory utilization in the hour.
        /// </summary>
        public double AvgPercentMemory { get; set; }

        /// <summary>
        /// Gets or sets Peak Memory utilization in the hour.
        /// </summary>
        public double PeakPercentMemory { get; set; }
    }
}
