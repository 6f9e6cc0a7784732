using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is the construction time, moved forward by a millisecond when needed so each row has its own key.
    /// </summary>
    [DataServiceKey("Id")]
    public class MachineUsage
    {
        public MachineUsage ()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public Guid MachineId { get; set; }

        public string MachineName { get; set; }

        public int PeakConcurrentDesktopInstances { get; set; }

        public int TotalDesktopInstances { get; set; }

        public int TotalDesktopLaunches { get; set; }

        public double DesktopUsageDurationInHours { get; set; }

        public double AverageDesktopUsageInHours { get; set; }

        /// <summary>
        /// This is nullable so a row can omit the distinct user count.
        /// </summary>
        public int? DistinctUsers { get; set; }
    }
}
