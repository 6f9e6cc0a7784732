using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The date parts and bucket choices of the trend queries: a period of more than a day is bucketed by day, a
    /// period of one day by hour.
    /// </summary>
    public static class QueryHelper
    {
        /// <summary>The date part of hour counts (SqlFunctions.DateDiff).</summary>
        public const string HOUR = "hour";

        /// <summary>The date part of session durations, in days, so that their sum over the days is a session count.</summary>
        public const string EndDate = "day";

        public static bool DatesUseDayTimeFilter(DateTime? from, DateTime? to)
        {
            return from.HasValue && to.HasValue && to.Value - from.Value > TimeSpan.FromDays(1);
        }

        public static bool TimeFilterUseDayFilter(TimeFilter timeFilter)
        {
            return timeFilter.Days > 1;
        }

        public static bool TimeFilterUseHourFilter(TimeFilter timeFilter)
        {
            return timeFilter.Days == 1;
        }

        /// <summary>The hours of a day, 0 to 23.</summary>
        public static IEnumerable<int> GetHourList()
        {
            return Enumerable.Range(0, 24);
        }

        /// <summary>The days of a week, Sunday to Saturday.</summary>
        public static IEnumerable<DayOfWeek> GetDayOfWeekList()
        {
            return Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>();
        }
    }
}
