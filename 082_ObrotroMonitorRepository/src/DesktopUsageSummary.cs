using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is the construction time, moved forward by a millisecond when needed so each row has its own key.
    /// </summary>
    [DataServiceKey("Id")]
    public class DesktopUsageSummary
    {
        public DesktopUsageSummary ()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public int DesktopUsageCount { get; set; }

        public int PeakConcurrentDesktopInstances { get; set; }

        public int TotalDesktopInstances { get; set; }

        public int TotalDesktopLaunches { get; set; }

        public double DesktopUsageDurationInHours { get; set; }

        public double AverageDesktopUsageInHours { get; set; }
        /// <summary>
        /// Null means no distinct user count was supplied for this summary.
        /// </summary>
        public int? DistinctUsers { get; set; }
    }
}
