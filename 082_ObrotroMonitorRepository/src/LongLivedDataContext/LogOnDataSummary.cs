/*
 * Holds one summary row per desktop group and period: logon counts, total and per-step logon
 * durations, machine and session counts and connection failures. Granularity is a plain int and is
 * not interpreted here.
 */
using System;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// An hourly or daily summary of a desktop group's logons, sessions and connection failures.
    /// </summary>
    public class LogOnDataSummary
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public int Granularity { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public double TotalDuration { get; set; }

        public int TotalLogOnCount { get; set; }

        /// <summary>
        /// The step durations are nullable while TotalDuration and TotalLogOnCount are not, so a
        /// step with no figure can hold null where the totals always hold a number.
        /// </summary>
        public double? BrokeringDuration { get; set; }

        public double? VMStartDuration { get; set; }

        public double? HdxDuration { get; set; }

        public double? AuthenticationDuration { get; set; }

        public double? GpoDuration { get; set; }

        public double? LogOnScriptsDuration { get; set; }

        public double? ProfileLoadDuration { get; set; }

        public double? InteractiveDuration { get; set; }

        public int NumberOfMachines { get; set; }

        public double SessionCount { get; set; }

        public double TotalConnectionFailuresCount { get; set; }
    }
}
