/*
 * Builds session-count trend series from the session activity summary rows that the delegated
 * admin filter lets through. Each trend method checks its inputs, then uses TrendHelper to get the
 * query window, the granularity, an hour filter and an interval offset. It sums counts per summary
 * date in the database, then in memory cuts each date to the minute, puts it in an interval bucket
 * aligned to the offset, and keeps the largest count in each bucket. TrendHelper.GroupByTimeline
 * then fits these items to the requested timeline.
 */
using System;
using System.Linq;
using System.Data.Entity;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Collections.ObjectModel;
using System.Transactions;
using Obrotro.Fma.Monitor.BrokerCodes;
using System.Collections.Generic;



namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        private IList<DesktopGroupDataTransfer> _allDesktopGroups;
        /// <summary>
        /// Passed to DelegatedAdminHelper.Filter in both trend queries to limit which summary rows
        /// are counted.
        /// </summary>
        private IUserObjects _delegatedAdminUser;
        private const int SECONDS_PER_HOUR = 3600;
        private bool _isApplicationDataEnabled = false;

        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isApplicationDataEnabled) : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = isApplicationDataEnabled;
        }

        /// <summary>
        /// Same as the three-argument constructor, except application data is always enabled.
        /// </summary>
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser) : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = true;
        }

        public IQueryable<TrendItem> GetConcurrentSessionsTrendLatest(int intervalLength, int numberOfIntervals)
        {
            // The end of the latest interval is the latest date with data, taken from the task
            // logs of the GenerateSessionActivitySummaries task.
            var latestIntervalEndDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.GenerateSessionActivitySummaries, DatabaseContext.VirtualSiteContext);

            // Goes back numberOfIntervals - 1 intervals so that the last interval ends at the
            // latest date. For example, intervalLength 60 and numberOfIntervals 24 give a start
            // 1380 minutes (23 hours) earlier. When the latest date is DateTime.MinValue, or
            // numberOfIntervals is not positive, the start equals the end, and nothing is
            // subtracted from MinValue.
            var startDate = latestIntervalEndDate - ((latestIntervalEndDate > DateTime.MinValue) ? TimeSpan.FromMinutes((numberOfIntervals > 0) ? intervalLength * (numberOfIntervals - 1) : 0) : TimeSpan.FromMinutes(0));//NOSONAR
            return GetConcurrentSessionsTrend(startDate, latestIntervalEndDate, intervalLength);
        }

        public IQueryable<TrendItem> GetConcurrentSessionsTrend(DateTime startDate, DateTime? endDate, int intervalLength)
        {
            // All three checks run before any query is built or run.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);

            // Aim: On Weekly view, we need data for particular day in hourly window. We therefore need to extract
            // which hour is passed as the startTime. By default, it will be set to -1

            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // Used below as the base that each minute is measured from when it is put into an
            // interval bucket.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Keeps rows with SummaryDate in [queryStartDate, queryEndDate) and the matching
            // granularity, only for hourToQuery unless it is AllDay, and groups them by
            // SummaryDate so that counts from all permitted rows are summed per date.
            var sessionSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // The sum runs in the database. After ToList, each date is cut to whole minutes, then
            // moved back to the start of its bucket. For example, with intervalLength 15, offset
            // 10:05 and minute 10:37, the gap is 32 minutes, 32 mod 15 = 2, so the key is 10:35.
            // Each bucket's value is its peak summed count, not a total.
            var sessionTrendData = sessionSummaries
                .Select(sessionSummaryTime => new { Minute = sessionSummaryTime.Key, Count = sessionSummaryTime.Sum(x => x.ConcurrentSessionCount) })
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), Count = x.Count })
                .ToList()
                .GroupBy(sessionCount => (sessionCount.Minute).AddTicks(((sessionCount.Minute).Subtract(intervalOffset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                .Select(sessionCountGroup => new TrendItem() { Date = sessionCountGroup.Key, Value = sessionCountGroup.Max(sc => sc.Count) })
                .ToList();

            // Gets the caller's startDate and endDate, not the widened query dates.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, sessionTrendData, false, DatabaseContext.TaskLogs, DataManagementTask.GenerateSessionActivitySummaries, DatabaseContext.VirtualSiteContext);
        }

        public IQueryable<TrendItem> GetSessionCountTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroupFilter,
            Collection<SessionSupportCode> sessionSupportFilter, Collection<ConnectionState> connectionStateFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);

            // Aim: On Weekly view, we need data for particular day in hourly window. We therefore need to extract
            // which hour is passed as the startTime. By default, it will be set to -1

            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // used to align data points
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Connection states pick which per-row counts are summed. An empty filter uses only
            // the concurrent count; a filter with Connected and Disconnected adds those two counts
            // together.
            bool includeConnected = connectionStateFilter.Contains(ConnectionState.Connected);
            bool includeDisconnected = connectionStateFilter.Contains(ConnectionState.Disconnected);
            bool includeConcurrent = connectionStateFilter.Count == 0;
            // Session support values become integers so they can be compared with each catalog's
            // SessionSupport value inside the query.
            var sessionSupportFilterInteger = new Collection<int>(sessionSupportFilter.Cast<int>().ToList());

            // An empty desktop group filter or session support filter puts no limit on rows.
            // Otherwise a row is kept only if its desktop group is in the list, and only if that
            // group has a machine whose catalog matches one of the session support values.
            var sessionSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(sessionSummary => desktopGroupFilter.Contains(sessionSummary.DesktopGroup.Id) || desktopGroupFilter.Count == 0)
                .Where(sessionSummary => sessionSummary.DesktopGroup.Machines.Any(x => sessionSupportFilterInteger.Contains(x.Catalog.SessionSupport)) || sessionSupportFilter.Count == 0)
                .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // The chosen counts are added per summary date in the database. The minute cut, the
            // offset-aligned bucketing and the per-bucket maximum then work the same way as in
            // GetConcurrentSessionsTrend.
            var sessionTrendData = sessionSummaries
                .Select(sessionSummaryTime => new
                {
                    Minute = sessionSummaryTime.Key,
                    Count = (includeConcurrent ? sessionSummaryTime.Sum(x => x.ConcurrentSessionCount) : 0)
                    + (includeConnected ? sessionSummaryTime.Sum(x => x.ConnectedSessionCount) : 0)
                    + (includeDisconnected ? sessionSummaryTime.Sum(x => x.DisconnectedSessionCount) : 0)
                })
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), Count = x.Count })
                .ToList()
                .GroupBy(sessionCount => (sessionCount.Minute).AddTicks(((sessionCount.Minute).Subtract(intervalOffset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                .Select(sessionCountGroup => new TrendItem() { Date = sessionCountGroup.Key, Value = sessionCountGroup.Max(sc => sc.Count) })
                .ToList();

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, sessionTrendData, false, DatabaseContext.TaskLogs, DataManagementTask.GenerateSessionActivitySummaries, DatabaseContext.VirtualSiteContext);
        }
    }
}
