/*
 * Holds session and user statistics for one desktop group, keyed by the group's Id. It includes
 * average, peak and unique counts, average hours per day, and per-time fields: time, hour of day,
 * weekday, per-hour duration and a machine breakdown.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository.V2
{
    [DataServiceKey("Id")]
    public class SessionSummary
    {
        public SessionSummary()
        {
            this.AverageSessionCount = 0.0;
        }

        public DesktopGroupDataTransfer DesktopGroup
        {
            get;
            set;
        }

        public double AverageSessionCount
        {
            get;
            set;
        }

        public double AverageUserCount
        {
            get;
            set;
        }

        public int PeakUserCount
        {
            get;
            set;
        }

        public int PeakSessionCount
        {
            get;
            set;
        }

        public int UniqueUserCount
        {
            get;
            set;
        }

        public double AverageHoursPerDay
        {
            get;
            set;
        }

        /// <summary>
        /// Id is read from DesktopGroup and has no setter. DesktopGroup must therefore be set
        /// before anything reads the key.
        /// </summary>
        public Guid Id
        {
            get { return DesktopGroup.Id; }
        }
    

        public int Value { get; set; }

        public DateTime Time { get; set; }

        public DesktopGroupBreakdown Machines { get; set; }

        public int HourOfDay { get; set; }

        public int DayOfWeek { get; set; }

        public double PerHourTotalDuration { get; set; }
    }
}
