using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A connection of a delivery type in one minute: its duration, or its failure code.
    /// </summary>
    public class MinutelySuccessfulConnectionDuration
    {
        public long Id { get; set; }

        public DateTime SummaryMinute { get; set; }

        public string DeliveryType { get; set; }

        public int? DurationSecs { get; set; }

        public string FailureCode { get; set; }
    }
}
