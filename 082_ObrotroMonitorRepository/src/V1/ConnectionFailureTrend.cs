namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using Obrotro.Fma.Monitor.BrokerCodes;

    /// <summary>
    /// FailureTrend
    /// </summary>
    [DataServiceKey("ConnectionFailureCode")]
    public class ConnectionFailureTrend
    {
        /// <summary>
        /// ConnectionFailureCode
        /// </summary>
        private SessionFailureCode connectionFailureCode;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionFailureTrend"/> class.
        /// </summary>
        public ConnectionFailureTrend()
        {
            // Stored as the SessionFailureCode enum but exposed as int for the data service. Any
            // int is accepted through the cast without a range check.
            this.connectionFailureCode = default(SessionFailureCode);
        }

        /// <summary>
        /// Gets or sets ConnectionFailureCode
        /// </summary>
        /// <value>ConnectionFailureCode.</value>
        public int ConnectionFailureCode
        {
            // Key for the data service, so each failure code should appear once per result set.
            get { return (int)this.connectionFailureCode; }
            set { this.connectionFailureCode = (SessionFailureCode)value; }
        }

        /// <summary>
        /// Gets or sets the failure trend.
        /// </summary>
        /// <value>
        /// The failure trend.
        /// </value>
        public IList<TrendItem> FailureTrend { get; set; }

        /// <summary>
        /// Gets or sets the total failure count.
        /// </summary>
        /// <value>
        /// The total failure count.
        /// </value>
        public int TotalFailureCount { get; set; }

        /// <summary>
        /// Gets or sets the total failure date.
        /// </summary>
        /// <value>
        /// The total failure date.
        /// </value>
        public DateTime TotalFailureDate { get; set; }

        /// <summary>
        /// Gets or sets the desktop group breakdown.
        /// </summary>
        /// <value>
        /// The desktop group breakdown.
        /// </value>
        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown { get; set; }
    }
}
