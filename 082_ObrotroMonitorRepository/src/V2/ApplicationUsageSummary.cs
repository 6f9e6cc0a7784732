using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// A single summary record. Id is set to the creation time only so that the WCF Data Services
    /// key is filled in.
    /// </summary>
    [DataServiceKey("Id")]
    public class ApplicationUsageSummary
    {
        public ApplicationUsageSummary()
        {
            this.Id = ServiceKeyTime.Next();
        }

        public DateTime Id
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of unique application usage
        /// </summary>
        public int ApplicationUsageCount
        {
            get;
            set;
        }

        /// <summary>
        /// Peak number of concurrent application instances
        /// </summary>
        public int PeakConcurrentApplicationInstances
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of application instances
        /// </summary>
        public int TotalApplicationInstances
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of application launches
        /// </summary>
        public int TotalApplicationLaunches
        {
            get;
            set;
        }

        /// <summary>
        /// Total duration of usage of application instances in hours
        /// </summary>
        public double ApplicationUsageDurationInHours
        {
            get;
            set;
        }

        /// <summary>
        /// Distinct users
        /// </summary>
        public Int32? DistinctUsers
        {
            get;
            set;
        }
    }
}
