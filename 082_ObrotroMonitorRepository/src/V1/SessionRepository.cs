/*
 * Builds session-count trend series from stored session activity summaries. Each trend method
 * validates its range and interval, gets query bounds, granularity, hour and interval offset from
 * TrendHelper, and queries SessionActivitySummaries narrowed by DelegatedAdminHelper for the user
 * given to the constructor. Counts are summed per summary timestamp in the database, then pulled
 * into memory, cut to whole minutes and bucketed into intervalLength-minute slots aligned to the
 * start date. Each bucket keeps its peak value, and TrendHelper.GroupByTimeline shapes the final
 * series. GetConcurrentSessionsTrendLatest only works out a window ending at the latest summarized
 * data and passes it to GetConcurrentSessionsTrend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Data.Entity;
using Obrotro.Monitor.InterService;
using System.Collections.ObjectModel;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V1;
namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository :BaseRepository
    {
        IList<DesktopGroupDataTransfer> _allDesktopGroups;
        IUserObjects _delegatedAdminUser;
        /// <summary>
        /// The delegated admin user is kept for the life of the repository and applied to every
        /// summary query, so each trend only covers what that user is filtered to.
        /// </summary>
        public SessionRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser): base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
        }

        /// <summary>
        /// Provides Concurrent sessions for past "numberOfIntervals" at "intervalLength"
        /// </summary>
        /// <param name="intervalLength"></param>
        /// <param name="numberOfIntervals"></param>
        /// <returns></returns>
        public IQueryable<TrendItem> GetConcurrentSessionsTrendLatest(int intervalLength, int numberOfIntervals)
        {
            // The window is anchored to the latest date the Summarization task logged data for,
            // not to the current clock.
            DateTime latestDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.Summarization);
            // The window spans numberOfIntervals buckets, so it reaches back (n-1) intervals from
            // the latest one; for example, 15-minute intervals with 10 intervals go back 135
            // minutes. When no data date exists (MinValue), the span stays zero, because
            // subtracting from DateTime.MinValue would throw.
            TimeSpan extraRange = latestDate > DateTime.MinValue ? TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals-1) : 0) : TimeSpan.FromMinutes(0);
            return GetConcurrentSessionsTrend(latestDate - extraRange, latestDate, intervalLength);
        }

        /// <summary>
        /// Returns ConcurrentSession Trends fr the given date range and interval length
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="intervalLength"></param>
        /// <returns></returns>

        public IQueryable<TrendItem> GetConcurrentSessionsTrend(DateTime startDate, DateTime? endDate, int intervalLength)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate,endDate,intervalLength,DatabaseContext.VirtualSiteContext);
            // The raw start and end dates are kept for the final timeline call, while these
            // derived values only bound and shape the database query.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            //Group the session averages by day. select it into ConcurrentSessionTrend objects
            var query = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                                                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate
                                                                       && sessionSummary.SummaryDate >= queryStartDate
                                                                       && sessionSummary.Granularity == granularity
                                                                       && (sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay))
                                                .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // The grouped sums are computed in the database, and ToList brings them into memory so
            // the DateTime construction and tick arithmetic below run there.
            var trendsGroupedAndTimeShifted = query
                .Select(sessionSummaryTime => new { Minute = sessionSummaryTime.Key, Count = sessionSummaryTime.Sum(x => x.ConcurrentSessionCount) })
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Count }) //Reduce to minute trends
                .ToList()
                .GroupBy(sessionCount =>
                {
                    // Shifting by intervalOffset aligns buckets to the requested start rather than
                    // to whole multiples of the interval. For example, with a 15-minute interval
                    // and a 5-minute offset, 08:37 becomes 08:32, whose remainder is 2 minutes, so
                    // it falls into the 08:35 bucket; with no offset it would land in 08:30.
                    DateTime targetIntervalStart = sessionCount.Minute; //Make the start time of the interval
                    DateTime timeOfDay = sessionCount.Minute;
                    timeOfDay = timeOfDay.Subtract(intervalOffset);
                    // The remainder of the shifted ticks modulo the interval length in ticks is
                    // how far the minute lies past its bucket start, and subtracting it gives the
                    // bucket key.
                    return targetIntervalStart.AddTicks((timeOfDay.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1);
                }) //Group the minute trends
                .Select(sessionCountGroup =>
                {
                    // Within a bucket, the largest per-minute total is reported rather than the
                    // sum, so an interval's value is its peak, not an accumulation across minutes.
                    return new TrendItem()
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.Count) //Take the 'maximum' concurrent 
                    };
                })
                .ToList();
            /*
             *  Sample IIS OData Uris
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:33&interval=15&numberOfIntervals=10 (relative to datepart)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T11:33&endDate=2012-05-11T15:33&interval=15 (timepart on enddate ignored, round down stepsize)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11&endDate=2012-05-14&interval=240 (date range)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:00&endDate=2012-05-11&interval=240 (datepart used)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:33&endDate=2012-05-11T15:33&interval=60 ( Every 60 mins task returns for every hour 08:00, 09:00, ... ,15:00))
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11&endDate=2012-05-11&interval=15 (gets a days worth of data at increments of 15
             */
            return TrendHelper.GroupByTimeline(startDate,endDate,intervalLength,trendsGroupedAndTimeShifted, false, DatabaseContext.TaskLogs, DataManagementTask.Summarization);
        }

        /// <summary>
        /// Fetch Session Count filtering by desktop groups, RA level, session state.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="intervalLength"></param>
        /// <param name="desktopGroupFilter"></param>
        /// <param name="sessionSupportFilter"></param>
        /// <param name="connectionStateFilter"></param>
        /// <returns></returns>
        public IQueryable<TrendItem> GetSessionCountTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroupFilter, Collection<SessionSupportCode> sessionSupportFilter, Collection<ConnectionState> connectionStateFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // These are the same derivations as in GetConcurrentSessionsTrend, so both methods
            // bucket identical dates in the same way.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Each filter collection must be non-null. An empty collection means no filtering on
            // that dimension.
            var includeConnected = connectionStateFilter.Contains(ConnectionState.Connected);
            var includeDisconnected = connectionStateFilter.Contains(ConnectionState.Disconnected);
            // With no connection states given, the concurrent count is used. If states are given
            // but include neither Connected nor Disconnected, every bucket's count becomes 0.
            var includeConcurrent = connectionStateFilter.Count == 0;
            // The enum values are converted to ints so they can be compared with the catalog's
            // integer SessionSupport column inside the query.
            var sessionSupportFilterInteger =
               new Collection<int>(sessionSupportFilter.Cast<int>().ToList());

            // A summary passes the desktop-group filter when its group's Id is listed. It passes
            // the session-support filter when any machine in its desktop group belongs to a
            // catalog with a listed SessionSupport value.
            var query = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                                            .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate
                                                                     && sessionSummary.SummaryDate >= queryStartDate
                                                                     && sessionSummary.Granularity == granularity
                                                                     && (sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                                                                     && (desktopGroupFilter.Contains(sessionSummary.DesktopGroup.Id) || desktopGroupFilter.Count == 0)
                                                                     && (sessionSummary.DesktopGroup.Machines.Any(x => sessionSupportFilterInteger.Contains(x.Catalog.SessionSupport)) || sessionSupportFilter.Count ==0))  
                                            .GroupBy(sessionSummary => sessionSummary.SummaryDate);

            // When both Connected and Disconnected are requested, their sums are added per
            // timestamp. When only one is requested, the other part contributes 0.
            var trendsGroupedAndTimeShifted = query
                .Select(sessionSummaryTime => new { Minute = sessionSummaryTime.Key, Count = includeConcurrent ? sessionSummaryTime.Sum(x => x.ConcurrentSessionCount) : ((includeConnected ? sessionSummaryTime.Sum(x => x.ConnectedSessionCount) : 0) +(includeDisconnected ? sessionSummaryTime.Sum(x => x.DisconnectedSessionCount) : 0)) })
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), x.Count })//Reduce to minute trends
                .ToList()
                .GroupBy(sessionCount =>
                {
                    DateTime targetIntervalStart = sessionCount.Minute; //Make the start time of the interval
                    DateTime timeOfDay = sessionCount.Minute;
                    timeOfDay = timeOfDay.Subtract(intervalOffset);
                    // The bucket key is computed exactly as in GetConcurrentSessionsTrend: the
                    // minute, minus its offset-shifted remainder modulo the interval.
                    return targetIntervalStart.AddTicks((timeOfDay.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1);
                })//Group the minute trends
                .Select(sessionCountGroup =>
                {
                    // Each bucket reports the peak per-minute count under the chosen
                    // connection-state rule.
                    return new TrendItem()
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.Count) //Take the 'maximum' concurrent 
                    };
                })
                .ToList();
            /*
             *  Sample IIS OData Uris
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:33&interval=15&numberOfIntervals=10 (relative to datepart)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T11:33&endDate=2012-05-11T15:33&interval=15 (timepart on enddate ignored, round down stepsize)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11&endDate=2012-05-14&interval=240 (date range)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:00&endDate=2012-05-11&interval=240 (datepart used)
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11T08:33&endDate=2012-05-11T15:33&interval=60 ( Every 60 mins task returns for every hour 08:00, 09:00, ... ,15:00))
             *  /v1/ConcurrentSessionTrends?startDate=2012-05-11&endDate=2012-05-11&interval=15 (gets a days worth of data at increments of 15
             */
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendsGroupedAndTimeShifted, false, DatabaseContext.TaskLogs, DataManagementTask.Summarization);

        }
    }
}
