namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using Obrotro.Fma.Monitor.BrokerCodes;


    /// <summary>
    /// FailureTrend
    /// </summary>
    [DataServiceKey("MachineFailureType")]
    public class MachineFailureTrend
    {
        /// <summary>
        /// MachineFailureType
        /// </summary>
        private MachineFaultStateCode machineFailureType;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MachineFailureTrend"/> class.
        /// </summary>
        public MachineFailureTrend()
        {
            // Exposed as int for the data service. Out-of-range values are stored without
            // checking.
            this.machineFailureType = default(MachineFaultStateCode);
        }

        /// <summary>
        /// Gets or sets the machine failure type.
        /// </summary>
        /// <value>The machine failure type.</value>
        public int MachineFailureType
        {
            // Key for the data service, so each machine failure type should appear once per result
            // set.
            get { return (int)this.machineFailureType; }
            set { this.machineFailureType = (MachineFaultStateCode)value; }
        }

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
        /// Gets or sets the failure trend.
        /// </summary>
        /// <value>
        /// The failure trend.
        /// </value>
        public IList<TrendItem> FailureTrend { get; set; }

        /// <summary>
        /// Gets or sets the desktop group breakdown.
        /// </summary>
        /// <value>
        /// The desktop group breakdown.
        /// </value>
        public IList<DesktopGroupBreakdown> DesktopGroupBreakdown { get; set; }
    }
}
