using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Common;


namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Returns the most recent chart window, which ends at the last run of the low priority raw
        /// data task. With no recorded run, or with zero intervals, the start and end are the same.
        /// </summary>
        public IQueryable<TrendItem> GetLogOnCountTrendLatest(int intervalLength, int numberOfIntervals)
        {
            // Use the date of the latest trend calculation as the query frame to display on the charts
            DateTime latestDateQueryEnd = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.RawDataLowPriority, DatabaseContext.VirtualSiteContext);

            // Move the start back by the amount determined by the timeline we wish to display running off midnight.
            var timeSpanFromLatestDate = latestDateQueryEnd <= DateTime.MinValue
                ? TimeSpan.FromMinutes(0)
                : TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);

            // The window ends at the latest processed date and starts numberOfIntervals - 1
            // intervals earlier, so the end point is included. For example, 60-minute intervals
            // with 24 intervals span 23 hours.
            return GetLogOnCountTrend(latestDateQueryEnd - timeSpanFromLatestDate, latestDateQueryEnd, intervalLength);
        }

        /// <summary>
        /// Returns a grouped list of logons happening at each interval, for a period.
        /// The intervalLength is how long 1 data point is. Therefore a intervalLength of 60 will
        /// return a data point of the total number of logons throughout 1 hour.
        /// 
        /// <param name="endDate">The end of the period to query.</param>
        /// <param name="startDate">The start of the period to query</param>
        /// <param name="intervalLength">How long each interval is in minutes</param>
        /// </summary>
        public IQueryable<TrendItem> GetLogOnCountTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups)
        {
            // validate the inputs, throwing exceptions if they are bad
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            // Rejects a range that would give too many intervals for the chosen interval length.
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            int granularity = TrendHelper.GetGranularity(intervalLength);

            // A value of -1 means every hour is included. Any other value keeps only the rows
            // whose hour matches it.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // An empty desktopGroups collection means every group is included. The results are
            // limited to the delegated admin's scope and to rows with at least one logon.
            IQueryable<SessionActivitySummary> sessions =
             DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(sessionSummary => desktopGroups.Contains(sessionSummary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // Seconds are dropped after the data is in memory, so every row sits on a whole minute
            // before grouping. Rows that fall in the same interval are summed.
            List<TrendItem> trendItems = sessions.Select(sessionSummary => new { Minute = sessionSummary.SummaryDate, LogOnCount = sessionSummary.TotalLogOnCount })
                // converting to use LINQ-to-objects here as EF doesn't understand the DateTimeKind
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.LogOnCount })
                .ToList()
                .GroupBy(
                    logonCount => logonCount.Minute.AddTicks(((logonCount.Minute - intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1))
                .Select(
                    countGrouping => new TrendItem
                    {
                        Date = countGrouping.Key,
                        Value = countGrouping.Sum(u => u.LogOnCount)
                    })
                .ToList();

            // The sparse sums are handed on to be laid out across the full requested timeline.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItems, false, DatabaseContext.TaskLogs, DataManagementTask.RawDataLowPriority, DatabaseContext.VirtualSiteContext);
        }
    }
}
