/*
 * Carries one server startup measurement: a nullable int duration for each server metric name,
 * plus the start and end timestamps.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsServerStartupTimesEventArgs : SemsMetricEventArgs
    {
        public int? Casd { get; set; }

        public int? Consd { get; set; }

        public int? Cosd { get; set; }

        public int? Dmsd { get; set; }

        public int? Lsesd { get; set; }

        public int? Pcsd { get; set; }

        public int? Plsd { get; set; }

        public int? Pncosd { get; set; }

        public int? Scsd { get; set; }

        public int? Sssd { get; set; }

        /// <summary>
        /// Null when the time was not reported.
        /// </summary>
        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }
    }
}
