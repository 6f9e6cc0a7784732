using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// Id is the creation time and is only used as the data service key.
    /// </summary>
    [DataServiceKey("Id")]
    public class UserApplicationUsageSummary
    {
        public UserApplicationUsageSummary()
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
        public int UserApplicationUsageCount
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
        /// Total number of hours of usage of application instances per day
        /// </summary>
        public double AverageApplicationUsageInHours
        {
            get;
            set;
        }
    }
}
