using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// This is a non-persistent class
    /// </summary>
    public class ResourceUtilizationQueryData
    {
        /// <summary>
        /// Date of query.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Desktop Group Id.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        /// <summary>
        /// Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Session support: 1- single session, 2- multi session, 3- reserved.
        /// </summary>
        public int SessionSupport { get; set; }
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
        /// Total session count on the specified date .
        /// </summary>
        public Int16 TotalSessionCount { get; set; }

        /// <summary>
        /// Machine SID.
        /// </summary>
        public string MachineSid { get; set; }
    }

    /// <summary>
    /// This is a non-persistent class
    /// </summary>
    internal class ResourceUtilizationQueryTrendData
    {
        /// <summary>
        /// Date of query.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }

        /// <summary>
        /// Desktop Group Id.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        /// <summary>
        /// Session support: 1- single session, 2- multi session, 3- reserved.
        /// </summary>
        public int SessionSupport { get; set; }

        /// <summary>
        /// CPU utilization of the corresponding machine for the time interval.
        /// </summary>
        public double AvgPercentCpu { get; set; }

        /// <summary>
        /// Average memory utlization of the corresponding machine for the time interval.
        /// </summary>
        public double AvgUsedMemory { get; set; }

        /// <summary>
        /// Physical memory of the corresponding machine.
        /// </summary>
        public double TotalMemory { get; set; }
        
        /// <summary>
        /// Total session count of the corresponding machine for the time interval.
        /// </summary>
        public Int16 TotalSessionCount { get; set; }
    }
}
