using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Class to hold Process Utilization values.
    /// </summary>
    [TableInfo(Name = "ProcessUtilization")]
    public class ProcessUtilizationBulkInsertModel
    {
        /// <summary>
        /// Initializes a new instance of the ProcessUtilizationBulkInsertModel class.
        /// This class is a ghost for ProcessUtilization class model for bulk inserts
        /// </summary>
        public ProcessUtilizationBulkInsertModel()
        {
            // Default constructor
        }

        /// <summary>
        /// Gets or sets Date at which Process Utilization had been collected.
        /// </summary>
        public DateTime CollectedDate { get; set; }

        /// <summary>
        /// Gets or sets percentage of process resouce utilized.
        /// </summary>
        public double PercentCpu { get; set; }

        /// <summary>
        /// Gets or sets Percentage of Memory utilized by Process.
        /// </summary>
        public double PercentMemory { get; set; }

        /// <summary>
        /// Gets or sets Process Key from ProcessInfo Table.
        /// </summary>
        public int ProcessKey { get; set; }

        /// <summary>
        /// Gets or sets Machine in which Process Utilization has been monitored.
        /// </summary>
        public Guid MachineId { get; set; }
    }
}
