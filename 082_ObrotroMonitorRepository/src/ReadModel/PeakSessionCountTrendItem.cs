using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The peak concurrent sessions at a trend time.
    /// </summary>
    public class PeakSessionCountTrendItem
    {
        public DateTime Date { get; set; }

        public int Value { get; set; }
    }
}
