using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is the construction time, moved forward by a millisecond when needed so that result
    /// rows built in the same clock tick each get their own key.
    /// </summary>
    [DataServiceKey("Id")]
    public class DesktopUsage
    {
        public DesktopUsage ()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public Guid DeliveryGroupId { get; set; }

        public string DeliveryGroupName { get; set; }

        public int PeakConcurrentDesktopInstances { get; set; }

        public int TotalDesktopInstances { get; set; }

        public int TotalDesktopLaunches { get; set; }

        public double DesktopUsageDurationInHours { get; set; }

        public double AverageDesktopUsageInHours { get; set;}
        /// <summary>
        /// This is nullable so that a row can leave the distinct user count unset.
        /// </summary>
        public int? DistinctUsers { get; set; }
    }
}
