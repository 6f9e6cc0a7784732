/*
 * Carries one time bucket's logon summary as plain settable properties: a logon count and, for
 * each logon phase, the sum of that phase's durations in whole seconds.
 */
using System;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// The summed logon durations, in seconds, and logon count of one bucket.
    /// </summary>
    public class LogOnSummaryDataResult
    {
        public DateTime Time { get; set; }

        /// <summary>
        /// This is summed over every logon in the bucket, so a per-logon average is this total
        /// divided by LogOnCount, which needs a nonzero count.
        /// </summary>
        public long TotalDurationInSeconds { get; set; }

        public int LogOnCount { get; set; }

        public long TotalBrokeringDurationInSeconds { get; set; }

        public long TotalVmStartDurationInSeconds { get; set; }

        public long TotalHdxDurationInSeconds { get; set; }

        public long TotalAuthenticationDurationInSeconds { get; set; }

        public long TotalGpoDurationInSeconds { get; set; }

        public long TotalLogOnScriptsDurationInSeconds { get; set; }

        public long TotalProfileLoadDurationInSeconds { get; set; }

        public long TotalInteractiveDurationInSeconds { get; set; }
    }
}
