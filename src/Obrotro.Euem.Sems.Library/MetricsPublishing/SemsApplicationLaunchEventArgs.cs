/*
 * Describes one application launch event: the process, the published name and the launch times.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsApplicationLaunchEventArgs : SemsMetricEventArgs
    {
        public uint LaunchId { get; set; }

        public uint ProcessId { get; set; }

        public string ProcessPath { get; set; }

        public string PublishedApplicationName { get; set; }

        /// <summary>
        /// Nullable, unlike IdleDetectedTime, so either time may be absent.
        /// </summary>
        public DateTime? LaunchRequestTime { get; set; }

        public DateTime? CreateProcessTime { get; set; }

        public DateTime IdleDetectedTime { get; set; }
    }
}
