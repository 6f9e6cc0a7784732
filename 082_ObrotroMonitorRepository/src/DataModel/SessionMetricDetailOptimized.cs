using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The summed logon step durations and logon count of an hour, with its hour of day and day of week.
    /// </summary>
    public class SessionMetricDetailOptimized
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public int HourOfDay { get; set; }

        public int DayOfWeek { get; set; }

        public long? TotalLogOnDuration { get; set; }

        public int? TotalLogOnCount { get; set; }

        public long? TotalBrokeringDuration { get; set; }

        public long? TotalVmStartDuration { get; set; }

        public long? TotalHdxDuration { get; set; }

        public long? TotalAuthenticationDuration { get; set; }

        public long? TotalProfileLoadDuration { get; set; }

        public long? TotalGpoDuration { get; set; }

        public long? TotalLogOnScriptsDuration { get; set; }

        public long? TotalInteractiveDuration { get; set; }
    }
}
