using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The HDX connection statistics of a session in one minute (the current record of the session holds its latest state).
    /// </summary>
    public class MinutelyCollatedHdxConnectionStatistic
    {
        public long Id { get; set; }

        public DateTime SummaryMinute { get; set; }

        public Guid SessionId { get; set; }

        public string FailureCode { get; set; }

        public Guid DesktopGroupId { get; set; }

        public bool IsCurrent { get; set; }

        public DateTime SessionStartTime { get; set; }

        public DateTime SessionEndTime { get; set; }
    }
}
