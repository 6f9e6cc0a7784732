using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The peak concurrent sessions of a delivery type in one minute.
    /// </summary>
    public class MinutelySessionConcurrencySummary
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public string DeliveryType { get; set; }

        public int PeakConcurrentSessions { get; set; }
    }
}
