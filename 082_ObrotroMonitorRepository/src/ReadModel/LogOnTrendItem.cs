using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The logons with errors of a day; null for a day without data.
    /// </summary>
    public class LogOnTrendItem
    {
        public DateTime Date { get; set; }

        public int? Value { get; set; }
    }
}
