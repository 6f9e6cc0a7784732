/*
 * Carries one client startup measurement: which application launched, how, and whether in a shared
 * session, plus one nullable duration for each name in the client startup metric list and two
 * timestamps.
 */
using System;

namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    public class SemsClientStartupTimesEventArgs : SemsMetricEventArgs
    {
        public string ApplicationName { get; set; }

        public bool IsSharedSession { get; set; }

        public string LaunchType { get; set; }

        /// <summary>
        /// Null marks a duration that was not reported, as distinct from zero.
        /// </summary>
        public uint? Aecd { get; set; }

        public uint? Bucc { get; set; }

        public uint? Cfdcd { get; set; }

        public uint? Cocd { get; set; }

        public uint? Ifdcd { get; set; }

        public uint? Lpwd { get; set; }

        public uint? Nrcd { get; set; }

        public uint? Nrwd { get; set; }

        public uint? Recd { get; set; }

        public uint? Rewd { get; set; }

        public uint? Sccd { get; set; }

        public uint? Scd { get; set; }

        public uint? Slcd { get; set; }

        public uint? Trwd { get; set; }

        /// <summary>
        /// Sctw and Sctm are timestamps rather than durations, and either may also be absent.
        /// </summary>
        public DateTime? Sctw { get; set; }

        public DateTime? Sctm { get; set; }
    }
}
