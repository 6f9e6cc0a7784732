using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// Id is only a key for WCF Data Services and holds the creation time, so it carries no
    /// meaning.
    /// </summary>
    [DataServiceKey("Id")]
    public class ApplicationUsage
    {
        public ApplicationUsage()
        {
            // Two instances made within the clock's resolution still get different Ids.
            this.Id = ServiceKeyTime.Next();
        }

        public DateTime Id
        {
            get;
            set;
        }

        public Guid ApplicationId
        {
            get;
            set;
        }

        /// <summary>
        /// Application Name
        /// </summary>
        public string ApplicationName
        {
            get;
            set;
        }

        /// <summary>
        /// Application folder
        /// </summary>
        public string ApplicationFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Peak number of concurrent application instances for this application
        /// </summary>
        public int PeakConcurrentApplicationInstances
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of application instances for this application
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
        /// Total duration of usage of this application instance in hours
        /// </summary>
        public double ApplicationUsageDurationInHours
        {
            get;
            set;
        }

        /// <summary>
        /// Distinct users for this application
        /// </summary>
        public Int32? DistinctUsers
        {
            get;
            set;
        }
    }
}
