using System;
using System.Collections.Generic;
using System.Data.Services.Common;
using Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Keyed by failure type, so a result set holds one trend per machine failure type.
    /// </summary>
    [DataServiceKey("MachineFailureType")]
    public class MachineFailureTrend
    {
        public MachineFailureTrend()
        {
            machineFailureType = 0;
        }

        /// <summary>
        /// Stored as the enum but exposed as an int through the public property.
        /// </summary>
        MachineFaultStateCode machineFailureType;

        /// <summary>
        /// Gets or sets the machine failure type.
        /// </summary>
        public int MachineFailureType
        {
            get
            {
                return (int) machineFailureType;
            }
            set
            {
                // Any int is accepted, including values outside the defined fault state codes.
                machineFailureType = (MachineFaultStateCode) value;
            }
        }

        /// <summary>
        /// Gets or sets the failure total count.
        /// </summary>
        public int TotalFailureCount { get; set; }

        /// <summary>
        /// Gets or sets the failure last date.
        /// </summary>
        public DateTime TotalFailureDate { get; set; }

        /// <summary>
        /// Gets or sets the failure trend.
        /// </summary>
        public IList<TrendItem> FailureTrend { get; set; }

        /// <summary>
        /// Gets or sets info per delivery group for current failure type
        /// </summary>
        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown { get; set; }
    }
}
