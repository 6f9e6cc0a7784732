using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Each entity is keyed by its failure code, so a result set holds at most one trend per code
    /// and duplicates collide on the key.
    /// </summary>
    [DataServiceKey("ConnectionFailureCode")]
    public class ConnectionFailureTrend
    {
        public ConnectionFailureTrend()
        {
            connectionFailureCode = 0;
        }

        /// <summary>
        /// The enum is held privately and exposed as an int, so the data service serializes a plain
        /// number.
        /// </summary>
        SessionFailureCode connectionFailureCode;

        /// <summary>
        /// Gets or sets the failure code.
        /// </summary>
        public int ConnectionFailureCode
        {
            get
            {
                return (int) connectionFailureCode;
            }
            set
            {
                // The cast accepts any int, including values that name no defined failure code.
                connectionFailureCode = (SessionFailureCode) value;
            }
        }

        /// <summary>
        /// Gets or sets the failure trend.
        /// </summary>
        public IList<TrendItem> FailureTrend { get; set; }

        /// <summary>
        /// Gets or sets the total failure count.
        /// </summary>
        public int TotalFailureCount { get; set; }

        /// <summary>
        /// Gets or sets the last failure date.
        /// </summary>
        public DateTime TotalFailureDate { get; set; }

        /// <summary>
        /// Gets or sets info per delivery group for current failure type
        /// </summary>
        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown { get; set; }
    

        public DateTime? Date { get; set; }

        public IEnumerable<object> FailureCounts { get; set; }
    }
}
