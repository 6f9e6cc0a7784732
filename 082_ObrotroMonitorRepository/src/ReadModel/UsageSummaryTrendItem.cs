using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The average concurrent sessions at a trend time.
    /// </summary>
    public class UsageSummaryTrendItem
    {
        public DateTime Date { get; set; }

        public int Value { get; set; }
    }
}
