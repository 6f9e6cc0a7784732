/*
 * Builds session-count trend series from session activity summary rows, limited to what the
 * delegated admin user may see. Both trend queries validate their inputs and derive a query
 * window, granularity, hour and interval offset through TrendHelper. They sum counts per summary
 * timestamp in the database, then truncate the timestamps to the minute in memory. Next they
 * bucket the timestamps into intervals aligned to the start date's offset and keep the peak count
 * per bucket. The result goes to TrendHelper.GroupByTimeline. GetConcurrentSessionsTrendLatest
 * only works out a start and end date from the latest session-data collection run and delegates to
 * GetConcurrentSessionsTrend.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        private IList<DesktopGroupDataTransfer> _allDesktopGroups;
        /// <summary>
        /// Passed to DelegatedAdminHelper.Filter as the first step of every summary query, so all
        /// counts are scoped to this user.
        /// </summary>
        private IUserObjects _delegatedAdminUser;
        const int SECONDS_PER_HOUR = 3600;     // 60Min x 60 Sec
        private bool _isApplicationDataEnabled;
        private bool _isDesktopUsageDataEnabled;
        private bool _isLogOnPerformanceV2DataEnabled;

        /// <summary>
        /// Leaves the log-on performance v2 flag at its default of false.
        /// </summary>
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isApplicationDataEnabled, bool isDesktopUsageDataEnabled) : base(dbContext) {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = isApplicationDataEnabled;
            _isDesktopUsageDataEnabled = isDesktopUsageDataEnabled;
        }
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isApplicationDataEnabled, bool isDesktopUsageDataEnabled, bool isLogOnPerformanceV2DataEnabled) : base(dbContext) {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = isApplicationDataEnabled;
            _isDesktopUsageDataEnabled = isDesktopUsageDataEnabled;
            _isLogOnPerformanceV2DataEnabled = isLogOnPerformanceV2DataEnabled;
        }

        /// <summary>
        /// Desktop usage and log-on performance v2 flags stay false with this overload.
        /// </summary>
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isApplicationDataEnabled) : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = isApplicationDataEnabled;
        }

        /// <summary>
        /// This overload turns on application and desktop usage data, while the log-on performance
        /// v2 flag stays false.
        /// </summary>
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser)
            : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
            _isApplicationDataEnabled = true;
            _isDesktopUsageDataEnabled = true;
        }

        /// <summary>
        /// Gets concurrent sessions trend data until the last trend provider run date. 
        /// </summary>
        /// <param name="intervalLength">Trend Interval length</param>
        /// <param name="numberOfIntervals">number of intervals for the trend</param>
        /// <returns>Concurrent session Trend data until the last trend provider run date</returns>
        public IQueryable<TrendItem> GetConcurrentSessionsTrendLatest(int intervalLength, int numberOfIntervals)
        {
            // Default the end date to the last trend provider run gathering session data
            DateTime endDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.CollectSessionData, DatabaseContext.VirtualSiteContext);
            // calculate timespan from number of iterations and length of an interval (in minutes)
            TimeSpan timeSpan = endDate > DateTime.MinValue ?
                // Set start date to requested number of intervals as max for trend line from the last trend run date
                TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0) :
                // if last trend run date is invalid use zero timespan
                TimeSpan.FromMinutes(0);
            // With intervalLength 60 and numberOfIntervals 24 the span is 23 × 60 = 1380 minutes,
            // so the start is 23 hours before the end and both ends count as points. When no run
            // date is found, the span is zero and the start equals DateTime.MinValue, which avoids
            // subtracting from MinValue, which would throw.
            return GetConcurrentSessionsTrend(endDate - timeSpan, endDate, intervalLength);
        }

        //This function is using for trend over time.
        public IQueryable<TrendItem> GetConcurrentSessionsTrend(DateTime startDate, DateTime? endDate, int intervalLength)
        {
            // Validation runs before any query is built, so bad dates or interval lengths fail
            // without touching the database.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Rows are kept within the half-open range [queryStartDate, queryEndDate) at the
            // matching granularity, and only at hourToQuery unless it is the all-day marker.
            // Grouping by SummaryDate lets rows sharing a timestamp be added together.
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // The Sum runs in the database. The first ToList materializes it, so the DateTime
            // constructor that drops the seconds runs in memory rather than in the query
            // translation.
            var sessionCountList = sessions.Select(sessionSummaryTime => new
            {
                Minute = sessionSummaryTime.Key,
                Count = sessionSummaryTime.Sum(x => x.ConcurrentSessionCount)
            }).ToList().Select(x => new
            {
                Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                x.Count
            }).ToList().GroupBy(sessionCount =>
            {
                // Bucket key: take the minute's distance from the offset-shifted origin modulo the
                // interval, then step back by that remainder. With a 15-minute interval and a
                // 5-minute offset, 10:22 becomes 10:17, and 617 minutes mod 15 is 2, so the key is
                // 10:20 and buckets start at 10:05, 10:20, 10:35. The modulus is over absolute
                // ticks.
                var offsetMinute = sessionCount.Minute.Subtract(intervalOffset);
                return sessionCount.Minute.AddTicks(-(offsetMinute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)));
            })
            .Select(sessionCountGroup => new TrendItem
            {
                Date = sessionCountGroup.Key,
                Value = sessionCountGroup.Max(sc => sc.Count)
            }).ToList();

            // The bucketed peaks go to GroupByTimeline together with the session-data collection
            // task logs, which shape the final timeline.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, sessionCountList, false, DatabaseContext.TaskLogs, DataManagementTask.CollectSessionData, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Same pipeline as GetConcurrentSessionsTrend, with added desktop group, session support
        /// and connection state filters.
        /// </summary>
        public IQueryable<TrendItem> GetSessionCountTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroupFilter, Collection<SessionSupportCode> sessionSupportFilter, Collection<ConnectionState> connectionStateFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);


            // An empty connection state filter gives the concurrent total. Otherwise the connected
            // and/or disconnected sums are added, so a filter naming neither state yields 0 for
            // every timestamp.
            var includeConnected = connectionStateFilter.Contains(ConnectionState.Connected);
            var includeDisconnected = connectionStateFilter.Contains(ConnectionState.Disconnected);
            var includeConcurrent = connectionStateFilter.Count == 0;

            // The enum values are cast to int so Contains compares against the integer
            // SessionSupport column inside the query.
            var sessionSupportFilterInteger = new Collection<int>(sessionSupportFilter.Cast<int>().ToList());

            // An empty desktopGroupFilter or sessionSupportFilter means no restriction. A row
            // matches the session support filter when any machine in its desktop group has a
            // catalog with one of the listed values.
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(
                    sessionSummary => desktopGroupFilter.Contains(sessionSummary.DesktopGroup.Id) ||
                                        desktopGroupFilter.Count == 0)
                .Where(
                    sessionSummary =>
                        sessionSummary.DesktopGroup.Machines.Any(x => sessionSupportFilterInteger.Contains(x.Catalog.SessionSupport)) ||
                        sessionSupportFilter.Count == 0)
                .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // The choice between concurrent and connected/disconnected sums is made from flags
            // captured outside the query, and all of it is still evaluated in the database before
            // the ToList.
            var sessionCountList = sessions.Select(sessionSummaryTime => new
            {
                Minute = sessionSummaryTime.Key,
                Count =
                        includeConcurrent ? sessionSummaryTime.Sum(x => x.ConcurrentSessionCount) :
                        (includeConnected ? sessionSummaryTime.Sum(x => x.ConnectedSessionCount) : 0) +
                        (includeDisconnected ? sessionSummaryTime.Sum(x => x.DisconnectedSessionCount) : 0)
            }).ToList().Select(x => new
            {
                Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0),
                x.Count
            }).ToList().GroupBy(sessionCount =>
            {
                // The same offset-aligned bucketing as the concurrent trend, keeping the largest
                // per-minute count in each interval.
                var offsetMinute = sessionCount.Minute.Subtract(intervalOffset);
                return sessionCount.Minute.AddTicks(-(offsetMinute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)));
            })
           .Select(sessionCountGroup => new TrendItem
           {
               Date = sessionCountGroup.Key,
               Value = sessionCountGroup.Max(sc => sc.Count)
           }).ToList();

            // Filtered buckets are laid onto the timeline in the same way as the unfiltered
            // concurrent trend.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, sessionCountList, false, DatabaseContext.TaskLogs, DataManagementTask.CollectSessionData, DatabaseContext.VirtualSiteContext);
        }
    }
}
