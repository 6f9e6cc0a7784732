using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The summed logon durations, in seconds, and the logon count of a desktop group at a summary time.
    /// </summary>
    public class LogOnSummary
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public int SummaryLevel { get; set; }

        public int Hour { get; set; }

        public Guid DesktopGroupUid { get; set; }

        public long LogOnDuration { get; set; }

        public int LogOnCount { get; set; }

        public long? BrokeringDuration { get; set; }

        public long? VmStartDuration { get; set; }

        public long? HdxDuration { get; set; }

        public long? AuthenticationDuration { get; set; }

        public long? GpoDuration { get; set; }

        public long? LogonScriptsDuration { get; set; }

        public long? ProfileLoadDuration { get; set; }

        public long? InteractiveSessionStartupDuration { get; set; }
    }
}
