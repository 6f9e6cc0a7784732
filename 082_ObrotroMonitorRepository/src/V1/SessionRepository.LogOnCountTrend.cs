/*
 * Builds log-on count trends from session activity summary rows. The latest variant derives a
 * window ending at the newest hourly-summary data and passes it to a trend overload. The filtered
 * variant validates its inputs and derives query bounds, granularity, hour and offset from the
 * start date and interval length. It then filters summaries by delegated-admin scope, date,
 * granularity, hour and desktop group, and loads them. Finally it snaps each time to its interval
 * start, sums counts per interval and passes the items to TrendHelper.GroupByTimeline.
 */
namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Entity.Infrastructure;
    using System.Linq;
    using System.Security.Principal;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.V1;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Repository.V1.Helpers;
    using Obrotro.Monitor.Repository.VShared;
    using TrendHelper = Obrotro.Monitor.Repository.V1.Helpers.TrendHelper;
    using DelegatedAdminHelper = Obrotro.Monitor.Repository.V1.Helpers.DelegatedAdminHelper;
    using SessionActivitySummary = Obrotro.Monitor.Model.V1.SessionActivitySummary;

    public partial class SessionRepository : BaseRepository
    {
        public IQueryable<TrendItem> GetLogOnCountTrendLatest(int intervalLength, int numberOfIntervals)
        {
            DateTime endDate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.HourlySummaryTask);
            // The window spans numberOfIntervals minus one intervals, so both ends are counted: 24
            // intervals of 60 minutes give 1380 minutes. When endDate is DateTime.MinValue the
            // duration is zero, because subtracting anything from MinValue would throw.
            TimeSpan duration = endDate > DateTime.MinValue ? TimeSpan.FromMinutes(numberOfIntervals > 0 ? (intervalLength * (numberOfIntervals - 1)) : 0) : TimeSpan.FromMinutes(0);

            return this.GetLogOnCountTrend(endDate - duration, endDate, intervalLength);
        }

        public IQueryable<TrendItem> GetLogOnCountTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups)
        {
            // Bad dates, interval lengths or interval counts fail here, before any query is built.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);

            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // An empty desktopGroups collection matches every group, and hourToQuery equal to
            // ETrendDetails.AllDay turns off the hour filter. Rows with no log-ons are dropped.
            IQueryable<SessionActivitySummary> unboundQuery = DelegatedAdminHelper.Filter(this._delegatedAdminUser, this.DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(sessionSummary => desktopGroups.Contains(sessionSummary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // The database query runs at the first ToList. Seconds are then cut in memory, so
            // later grouping works on whole minutes.
            var originalTrend = unboundQuery.Select(sessionSummary => new
            {
                Minute = sessionSummary.SummaryDate,
                LogOnCount = sessionSummary.TotalLogOnCount
            }).ToList().Select(d => new
            {
                Minute = new DateTime(d.Minute.Year, d.Minute.Month, d.Minute.Day, d.Minute.Hour, d.Minute.Minute, 0), // Just in case summarytask summarizes data between seconds
                LogOnCount = d.LogOnCount
            }).ToList();
            // Subtracting the tick remainder moves each time back to the start of its interval,
            // measured from intervalOffset. With 15-minute intervals and a 5-minute offset, 10:37
            // minus 5 minutes is 10:32, which leaves 2 minutes, so the row moves to 10:35.
            var alignToIntervalStart = originalTrend.Select(logonCount => new
            {
                // Push the original summarydate to the start of the interval it resides in
                Minute = logonCount.Minute.AddTicks(-((logonCount.Minute.Subtract(intervalOffset).Ticks) % (intervalLength * TimeSpan.TicksPerMinute))),
                logonCount.LogOnCount
            });
            var groupedTrend = alignToIntervalStart.GroupBy(d => d.Minute);
            var trendItems = groupedTrend.Select(countGrouping => new TrendItem
            {
                Date = countGrouping.Key,
                Value = countGrouping.Sum(u => u.LogOnCount)
            }).ToList();

            // The timeline is built from the caller's startDate and endDate, not from the widened
            // query bounds.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItems, false, this.DatabaseContext.TaskLogs, DataManagementTask.HourlySummaryTask);
        }
    }
}
