using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// This is a non-persistent class
    /// </summary>
    public class MachineMetricQueryData
    {
        /// <summary>
        /// Machine Id.
        /// </summary>
        public Guid MachineId { get; set; }
        /// <summary>
        /// Desktop Group Id.
        /// </summary>
        public Guid DesktopGroupId { get; set; }
        /// <summary>
        /// Machine name.
        /// </summary>
        public string MachineName { get; set; }
        /// <summary>
        /// Machine SID.
        /// </summary>
        public string MachineSid { get; set; }
        /// <summary>
        /// Average disk I/O in a specified period.
        /// </summary>
        public long AverageDiskIops { get; set; }
        /// <summary>
        /// Peak disk I/O in a specified period.
        /// </summary>
        public long PeakDiskIops { get; set; }
        /// <summary>
        /// Average disk latency in milliseconds in a specified period.
        /// </summary>
        public double AverageDiskLatency { get; set; }
    }
}
