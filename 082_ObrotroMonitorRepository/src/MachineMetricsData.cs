/*
 * Holds one machine's metrics row: session count, processor and memory average and peak, disk IOPS
 * and latency, and warning and critical alert counts, keyed by a DateTime Id from
 * ServiceKeyTime.Next.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class MachineMetricsData
    {
        public MachineMetricsData()
        {
            // The key is the local creation time (each row its own), not the time of the measurement.
            Id = ServiceKeyTime.Next();
            // Alert counts start at zero, the same value an int has by default.
            WarningAlerts = 0;
            CriticalAlerts = 0;
        }

        public DateTime Id { get; set; }
		
        /// <summary>
        /// MachineId is a string here, not a Guid.
        /// </summary>
        public string MachineId { get; set; }
		
        public string MachineName { get; set; }
         public int TotalSessionCount { get; set; }

        public int AverageProcessorLoad { get; set; }
        public int ProcessorLoadPeak { get; set; }

        public long AverageMemoryUtilization { get; set; }
        public long MemoryUtilizationPeak { get; set; }

        public int WarningAlerts { get; set; }
        public int CriticalAlerts { get; set; }

        public double AverageDiskIops { get; set; }
        public double AverageDiskLatency { get; set; }

        /// <summary>
        /// DesktopGroupId is nullable, so a row can be stored with no group.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        public double PeakDiskIops { get; set; }
    }
}
