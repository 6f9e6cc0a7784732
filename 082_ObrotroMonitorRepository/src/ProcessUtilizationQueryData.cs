using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// This is a non-persistent class
    /// </summary>
    public class ProcessUtilizationQueryData
    {
        /// <summary>
        /// Date of query.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Process Id.
        /// </summary>
        public long ProcessKey { get; set; }

        /// <summary>
        /// Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Average processor load in a specified period expressed as a percentage.
        /// </summary>
        public double AverageProcessorLoad { get; set; }
        /// <summary>
        /// Peak processor load in a specified period expressed as a percentage.
        /// </summary>
        public double ProcessorLoadPeak { get; set; }
        /// <summary>
        /// Average memory utilization in a specified period expressed as a percentage
        /// </summary>
        public double AverageMemoryUtilization { get; set; }
        /// <summary>
        /// Peak memory utilization in a specified period expressed in bytes.
        /// </summary>
        public double MemoryUtilizationPeak { get; set; }

        /// <summary>
        /// Machine SID.
        /// </summary>
        public string MachineSid { get; set; }
    }

    /// <summary>
    /// This is a non-persistent class
    /// </summary>
    internal class ProcessUtilizationQueryTrendData
    {
        /// <summary>
        /// Date of query.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Process Id.
        /// </summary>
        public long ProcessId { get; set; }

        /// <summary>
        /// Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Average processor load in a specified period expressed as a percentage.
        /// </summary>
        public double AvgPercentCpu { get; set; }
        /// <summary>
        /// Average memory utilization in a specified period expressed as a percentage
        /// </summary>
        public double AvgPercentMemory { get; set; }
    }
}
