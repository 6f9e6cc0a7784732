using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The peak concurrent application instances in one minute.
    /// </summary>
    public class MinutelyApplicationInstanceConcurrencySummary
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public int PeakConcurrentInstances { get; set; }

        public int PeakConcurrentApplicationInstances { get; set; }
    }
}
