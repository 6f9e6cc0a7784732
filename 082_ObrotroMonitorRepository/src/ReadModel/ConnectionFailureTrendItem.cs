using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The failures of a failure code in an hour.
    /// </summary>
    public class ConnectionFailureTrendItem
    {
        public DateTime TotalFailureDate { get; set; }

        public int ConnectionFailureCode { get; set; }

        public int PresentationCodes { get; set; }

        public int TotalFailureCount { get; set; }
    }
}
