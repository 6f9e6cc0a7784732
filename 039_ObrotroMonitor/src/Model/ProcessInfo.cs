using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Process Information.
    /// </summary>
    public class ProcessInfo: ProcessInfoBulkInsertModel
    {
        /// <summary>
        /// Gets or sets Machine who has Monitored the Process ID.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// Gets or sets Session which was created for Process ID.
        /// </summary>
        public virtual Session Session { get; set; }

        /// <summary>
        /// Gets or sets Process Utilization in Monitoring.
        /// </summary>
        public virtual IList<ProcessUtilization> ProcessUtilization { get; set; }

        /// <summary>
        /// Gets or sets Process Utilization Minute Summary for Graph Operations.
        /// </summary>
        public virtual IList<ProcessUtilizationMinuteSummary> ProcessUtilizationMinuteSummary { get; set; }

        /// <summary>
        /// Gets or sets Process Utilization Hourly Summary for Graph Operations.
        /// </summary>
        public virtual IList<ProcessUtilizationHourSummary> ProcessUtilizationHourSummary { get; set; }

        /// <summary>
        /// Gets or sets Process Utilization Daily Summary for Graph Operations.
        /// </summary>
        public virtual IList<ProcessUtilizationDaySummary> ProcessUtilizationDaySummary { get; set; }
    }
}
