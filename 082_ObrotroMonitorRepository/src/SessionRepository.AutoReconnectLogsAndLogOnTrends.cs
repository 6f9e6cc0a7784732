/*
 * Reads session data for a monitoring view. It returns a paged, sorted list of auto-reconnect
 * events joined to client details, and logon trends that put per-period session summaries into
 * fixed-length intervals. Each query first narrows its source through DelegatedAdminHelper.Filter
 * with the shared _delegatedAdminUser and checks its dates through ValidationHelper. The trend
 * methods get their query bounds, granularity, hour and offset from TrendHelper, fetch matching
 * SessionActivitySummaries rows, bucket them in memory and pass the buckets to
 * TrendHelper.GroupByTimeline. GetLogOnDurationTrendLatest works out a window ending at the latest
 * summarised date and then calls GetLogOnDurationTrend.
 */
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Linq.Dynamic.Core;
using static Obrotro.Monitor.Model.MonitorConstants;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// To Get the Session Auto Reconnect Logs
        /// </summary>
        /// <param name="startDate">Beginning date range of the data capture</param>
        /// <param name="endDate">Ending date range of the data capture</param>
        /// <param name="sessionAutoReconnectType">Filter on Auto Reconnect Type</param>
        /// <param name="sessionIdFilter">Session Id</param>
        /// <param name="sortField">Field on which the results are to be sorted</param>
        /// <param name="sortOrder">Sort Order</param>
        /// <param name="offset">Start Offset</param>
        /// <param name="count">Number of records to return</param>
        /// <returns>Session Auto Recoonect Logs</returns>
        public IQueryable<SessionAutoReconnectLog> GetSessionAutoReconnectLogs(DateTime startDate, DateTime? endDate, SessionAutoReconnectType? sessionAutoReconnectType, Guid? sessionIdFilter,
            SessionAutoReconnectSortBy sortField, SortOrderType sortOrder, int offset, int count)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // The delegated-admin filter is applied to the source set before anything else, so
            // every later condition and the join only see rows it lets through; the start bound is
            // inclusive.
            var results = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionAutoReconnects).Where(a => a.EventTimestamp >= startDate);

            // A null end leaves the range open; a given end is inclusive, unlike the half-open
            // range the trend queries use.
            if(endDate != null)
            {
                results = results.Where(a => a.EventTimestamp <= endDate);
            }

            // Each optional filter is added only when its argument is non-null, so a null session
            // id or type means all of them, and the added filters combine with AND.
            if (sessionIdFilter != null)
            {
                results = results.Where(a => a.SessionKey == sessionIdFilter);
            }

            if (sessionAutoReconnectType != null)
            {
                // The nullable enum is cast to int so it can be compared with the stored numeric
                // type.
                results = results.Where(a => a.AutoReconnectType == (int)sessionAutoReconnectType);
            }

            // GroupJoin followed by SelectMany over DefaultIfEmpty is a left outer join: an
            // auto-reconnect with no matching connection still yields one row, with empty client
            // address and name, while one matching several connections yields one row per match.
            // The sort clause is built as text from the two enum names for
            // System.Linq.Dynamic.Core, so each sortField name must match a
            // SessionAutoReconnectLog property. Skip and Take come after sorting and take lambdas,
            // so EF6 sends offset and count as query parameters.
            var autoReconnectLogs = results
                                        .GroupJoin(this.DatabaseContext.Connections,
                                        autoreconnects => autoreconnects.ConnectionId,
                                        connection => connection.Id,
                                        (autoreconnects, partialResults) => new
                                        {
                                            autoreconnects = autoreconnects,
                                            partialResults = partialResults
                                        })
                                        .SelectMany(h__TransparentIdentifier0 => h__TransparentIdentifier0.partialResults.DefaultIfEmpty(), (h__TransparentIdentifier0, result) => new SessionAutoReconnectLog()
                                        {
                                            EventTimestamp = h__TransparentIdentifier0.autoreconnects.EventTimestamp,
                                            AutoReconnectType =h__TransparentIdentifier0.autoreconnects.AutoReconnectType,
                                            ClientIPAddress = result == null ? String.Empty : result.ClientAddress,
                                            ClientName = result == null ? String.Empty : result.ClientName
                                        })
                                        .OrderBy(sortField.ToString() + " " + sortOrder.ToString()).Skip(() => offset).Take(() => count).ToList();


            // ToList has already run the query, so the returned IQueryable wraps an in-memory list
            // and any operators a caller adds run in memory, not in the database.
            return autoReconnectLogs.AsQueryable();

        }

        /// <summary>
        /// Get LogOn duration, Trend for length of time (number of intervals x interval length)
        /// ending on last date available in database
        /// </summary>
        /// <param name="intervalLength">Length of interval in minuutes</param>
        /// <param name="numberOfIntervals">Number of intervals</param>
        /// <returns>Trend items</returns>
        public IQueryable<TrendItem> GetLogOnDurationTrendLatest(int intervalLength, int numberOfIntervals)
        {
            // Latest date with data according to the SessionSummary task logs; DateTime.MinValue
            // is treated as no data.
            var latestTimestamp = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.SessionSummary, DatabaseContext.VirtualSiteContext);
            // The span covers one interval fewer than requested because both ends are interval
            // starts: 24 intervals of 60 minutes give 23 hours, so a latest timestamp of 12:00
            // gives a start of 13:00 the day before. No data, or zero or negative intervals, give
            // a zero span.
            var timeSpan = latestTimestamp > DateTime.MinValue ? TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0) : TimeSpan.FromMinutes(0);
            var startDate = latestTimestamp - timeSpan;
            var endDate = latestTimestamp;
            // With no data both dates stay DateTime.MinValue and are still passed on to the trend
            // query.
            return GetLogOnDurationTrend(startDate, endDate,
                                         intervalLength);
        }

        /// <summary>
        /// Get LogOn duration, Trend for length of time (number of intervals x interval length) between two timestamps
        /// </summary>
        /// <param name="startDate">Beginning date range of the data capture</param>
        /// <param name="endDate">Ending date range of the data capture</param>
        /// <param name="intervalLength">Length of interval in minutes</param>
        /// <returns>Trend items</returns>
        public IQueryable<TrendItem> GetLogOnDurationTrend(DateTime startDate, DateTime? endDate,
                                                           int intervalLength)
        {
            // Same setup as GetLogOnCountTrend; the two differ in the zero-logon filter, the value
            // computed and the nullForNoData flag.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            // These bounds are used below as a half-open range, with the start inclusive and the
            // end exclusive.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Only summary rows stored at the granularity chosen for this interval length are
            // read.
            var granularity = TrendHelper.GetGranularity(intervalLength);

            // When hourToQuery equals ETrendDetails.AllDay every row passes the hour test;
            // otherwise only rows whose SummaryDate is in that hour are kept.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Rows with zero logons are not filtered out here; they add zero to both sums of their
            // bucket.
            var logonDurations =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay);
            // ToList fetches the rows so the bucket arithmetic runs in memory. Each row moves back
            // by the remainder of (Minute − intervalOffset) ticks over the interval ticks; % and *
            // share precedence, so the remainder is negated before AddTicks. With 15-minute
            // intervals and a 7-minute remainder, 10:37 lands in the 10:30 bucket. The value is
            // total duration over total logons, a weighted average: rows of 120 over 2 and 60 over
            // 1 give 180 / 3 = 60. A quotient that is NaN, as 0/0 is in floating point, becomes
            // null.
            var groupedTrendItems = logonDurations
                                                    .Select(
                                                        sessionSummary =>
                                                        new
                                                        {
                                                            Minute =
                                                        sessionSummary.SummaryDate,
                                                            Duration = sessionSummary.TotalLogOnDuration,
                                                            LogOns = sessionSummary.TotalLogOnCount
                                                        }).ToList()
                                                    .GroupBy(logonDuration => logonDuration.Minute.AddTicks(
                                                                                (logonDuration.Minute.
                                                                                    Subtract(intervalOffset).Ticks)
                                                                                %
                                                                                (intervalLength*TimeSpan.TicksPerMinute)*
                                                                                -1)).Select(
                                                                                    durationGrouping =>
                                                                                    new TrendItem
                                                                                        {
                                                                                            Date = durationGrouping.Key,
                                                                                            Value =
                                                                                        !double.IsNaN(durationGrouping.Sum(u => u.Duration) /
                                                                                        durationGrouping.Sum(
                                                                                            u => u.LogOns))
                                                                                            ? durationGrouping.Sum(u => u.Duration) /
                                                                                        durationGrouping.Sum(u => u.LogOns)
                                                                                            : null
                                                                                        });

            // nullForNoData is true here but false for the count trend, so an interval without
            // logons has no duration here and a count of 0 there.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, groupedTrendItems.ToList(), true, DatabaseContext.TaskLogs, DataManagementTask.SessionSummary, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Get LogOn count, Trend for length of time (number of intervals x interval length) between two timestamps
        /// </summary>
        /// <param name="startDate">Beginning date range of the data capture</param>
        /// <param name="endDate">Ending date range of the data capture</param>
        /// <param name="intervalLength">Length of interval in minutes</param>
        /// <returns>Trend items</returns>
        public IQueryable<TrendItem> GetLogOnCountTrend(DateTime startDate, DateTime? endDate,
                                                        int intervalLength)
        {
            // Same validation, bounds, granularity, hour and offset as the duration trend.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);

            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Unlike the duration query, rows with no logons are dropped in the database, so an
            // interval whose rows all have zero logons yields no item before GroupByTimeline.
            var logonCounts =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                                .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0);

            // Rows are fetched and bucketed with the same tick arithmetic as the duration trend,
            // and each bucket's value is the plain sum of its counts; for example, rows of 3 and 4
            // logons in one interval give 7.
            var groupedTrendItems = logonCounts.Select(
                                                        sessionSummary =>
                                                        new
                                                        {
                                                            Minute = sessionSummary.SummaryDate,
                                                            LogOnCount = sessionSummary.TotalLogOnCount
                                                        }).ToList()
                                                .GroupBy(logonCount => logonCount.Minute.AddTicks(
                                                                                (logonCount.Minute.
                                                                                    Subtract(intervalOffset).Ticks)
                                                                                %
                                                                                (intervalLength*TimeSpan.TicksPerMinute)*
                                                                                -1))
                                                .Select(
                                                    countGrouping =>
                                                    new TrendItem
                                                        {
                                                            Date = countGrouping.Key,
                                                            Value =
                                                                countGrouping.Sum(u => u.LogOnCount)
                                                        });

            // The buckets are made into a list before GroupByTimeline places them on the timeline
            // from startDate to endDate.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, groupedTrendItems.ToList(), false, DatabaseContext.TaskLogs, DataManagementTask.SessionSummary, DatabaseContext.VirtualSiteContext);
        }
    }
}
