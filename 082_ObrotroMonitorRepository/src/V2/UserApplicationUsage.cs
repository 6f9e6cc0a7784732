using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// Id is the creation time and is only used as the data service key. Instances made at the same
    /// moment still each get their own key.
    /// </summary>
    [DataServiceKey("Id")]
    public class UserApplicationUsage
    {
        public UserApplicationUsage()
        {
            this.Id = ServiceKeyTime.Next();
        }

        public DateTime Id
        {
            get;
            set;
        }

        /// <summary>
        /// Logged in user name
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of application instances for this user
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
        /// Total duration of usage of application instances for this user in hours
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
