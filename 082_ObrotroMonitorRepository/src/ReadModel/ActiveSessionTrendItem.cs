using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The active application instances at a trend time.
    /// </summary>
    public class ActiveSessionTrendItem
    {
        public DateTime Date { get; set; }

        public int ActiveAppInstanceCount { get; set; }
    }
}
