using System;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The failures of one failure code and the connections of a desktop group on a summary date.
    /// </summary>
    public class DesktopGroupConnectionFailureCount
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public Guid DesktopGroup { get; set; }

        public int ConnectionFailureCode { get; set; }

        public int ConnectionFailureCount { get; set; }

        public int TotalConnectionCount { get; set; }
    }
}
