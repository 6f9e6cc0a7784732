/*
 * Describes the trend for one connection failure code and is keyed by that code. It holds trend
 * items over time, a total failure count and date, and a breakdown per desktop group. The code is
 * stored as a SessionFailureCode enum but read and written as an int.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("ConnectionFailureCode")]
    public class ConnectionFailureTrend
    {
        /// <summary>
        /// Backing field for ConnectionFailureCode. Both directions are plain casts, so any int is
        /// stored, even one that matches no named member.
        /// </summary>
        private SessionFailureCode connectionFailureCode;

        public ConnectionFailureTrend()
        {
            // The default of an enum is its zero value, so a new trend reports code 0 until one is
            // set.
            this.connectionFailureCode = default(SessionFailureCode);
        }

        public int ConnectionFailureCode
        {
            get
            {
                return (int)this.connectionFailureCode;
            }
            set
            {
                this.connectionFailureCode = (SessionFailureCode)value;
            }
        }
        
        public IList<TrendItem> FailureTrend
        {
            get;
            set; 
        }

        public int TotalFailureCount
        {
            get;
            set;
        }

        public DateTime TotalFailureDate
        {
            get;
            set;
        }

        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown
        {
            get;
            set;
        }
        
    

        public DateTime Time { get; set; }

        public int Hour { get; set; }

        public int Granularity { get; set; }

        public IList<TrendItem> Breakdown { get; set; }
    }
}
