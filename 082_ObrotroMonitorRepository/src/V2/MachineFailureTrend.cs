/*
 * Describes the trend for one machine fault state code and is keyed by that code. It holds a total
 * failure count and date, trend items over time, and a breakdown per desktop group.
 */
using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("MachineFailureType")]
    public class MachineFailureTrend
    {
        /// <summary>
        /// Stored as MachineFaultStateCode and exposed as an int. Any int is cast in without a
        /// check, and a new trend starts at the enum's zero value.
        /// </summary>
        private MachineFaultStateCode machineFailureType;

        public MachineFailureTrend()
        {
            this.machineFailureType = default(MachineFaultStateCode);
        }

        public int MachineFailureType
        {
            get
            {
                return (int)this.machineFailureType;
            }
            set
            {
                this.machineFailureType = (MachineFaultStateCode)value;
            }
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

        public IList<TrendItem> FailureTrend
        {
            get;
            set;
        }

        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown
        {
            get;
            set;
        }
    }
}
