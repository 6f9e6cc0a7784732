/*
 * Builds time-series trends of average log-on duration, log-on count and connection failures. Each
 * trend method validates its dates and interval, and widens the range to the query bounds from
 * TrendHelper. The log-on trends read session activity summaries through the delegated admin
 * filter, while the failure trend reads its rows through LoadTrendData. The rows are then bucketed
 * in memory by interval start, and each bucket is summed or averaged. TrendHelper.GroupByTimeline
 * turns the buckets into the returned timeline, tied to the matching calculation task. The Latest
 * variants end at the last date that task produced data, step back to cover the requested
 * intervals, and delegate.
 */
namespace Obrotro.Monitor.Repository.V1
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data.Entity;
    using System.Linq;
    using System.Linq.Expressions;

    using Obrotro.Fma.Monitor.BrokerCodes;

    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.V1;
    using Obrotro.Monitor.Repository.V1.Helpers;
    using Obrotro.Monitor.Repository.VShared;

    public partial class SessionRepository : BaseRepository
    {
        #region *** sessions trend ***

        /// <summary>
        /// Ends the range at the last date the session activity calculation produced data and
        /// starts it intervalLength × (numberOfIntervals − 1) minutes earlier. For example,
        /// 60-minute intervals and a count of 24 shift back 1380 minutes, or 23 hours.
        /// </summary>
        public IQueryable<TrendItem> GetLogOnDurationTrendLatest(int intervalLength, int numberOfIntervals)
        {
            var lastEndDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.CalculationOfSessionActivityTrends);
            TimeSpan timeShift;
            // With no calculated data the date is DateTime.MinValue, and subtracting any positive
            // span from it would throw, so the range collapses to that one date.
            if (lastEndDate > DateTime.MinValue) {
                // A zero or negative interval count gives no shift rather than a negative one.
                timeShift = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            } else {
                timeShift = TimeSpan.FromMinutes(0);
            }

            return GetLogOnDurationTrend(lastEndDate - timeShift, lastEndDate, intervalLength);
        }

        public IQueryable<TrendItem> GetLogOnDurationTrend(
            DateTime startDate,
            DateTime? endDate,
            int intervalLength)
        {
            // Validation runs before any query is built, so bad dates, interval lengths or an
            // interval count the virtual site context rejects fail early.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Rows are narrowed in the database to the half-open range from queryStartDate up to
            // but not including queryEndDate, and to the granularity matching intervalLength. They
            // are further limited to the single hour from GetHourToQuery, or to every hour when
            // that value is AllDay.
            var summaries =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                    .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                    .Where(sessionSummary => sessionSummary.Granularity == granularity)
                    .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay);

            // ToList materialises the projection, so the tick arithmetic in the grouping key runs
            // in memory. The key floors each date to its interval start: the date is shifted by
            // the offset, and the remainder modulo the interval length in ticks is subtracted from
            // the original date. With 60-minute intervals aligned on the half hour, a 10:45 row is
            // keyed 10:30.
            var wire = summaries.Select(
                sessionSummary =>
                new
                    {
                        Minute = sessionSummary.SummaryDate,
                        Duration = sessionSummary.TotalLogOnDuration,
                        LogOns = sessionSummary.TotalLogOnCount
                    }).ToList()
                .GroupBy(logonDuration => logonDuration.Minute.AddTicks(logonDuration.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                .Select(
                    durationGrouping =>
                        {
                            // Each row is weighted by its log-on count, giving total duration over
                            // total log-ons rather than a mean of per-row averages. A group whose
                            // totals are both zero yields NaN, which becomes a null value.
                            var averageDuration = durationGrouping.Sum(u => u.Duration) / durationGrouping.Sum(u => u.LogOns);
                            return new TrendItem
                                {
                                    Date = durationGrouping.Key,
                                    Value = double.IsNaN(averageDuration) ? null : averageDuration
                                };
                        }).ToList();
            // The session activity task passed here is the same one the Latest variant reads its
            // end date from.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, wire, true, DatabaseContext.TaskLogs, DataManagementTask.CalculationOfSessionActivityTrends);
        }

        public IQueryable<TrendItem> GetLogOnCountTrend(
            DateTime startDate,
            DateTime? endDate,
            int intervalLength)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // Uses the same filtering as the duration trend, and also drops rows with no log-ons
            // in the database, since they add nothing to a sum.
            var summaries =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                    .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                    .Where(sessionSummary => sessionSummary.Granularity == granularity)
                    .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0);

            // Buckets use the same offset-and-modulo key as the duration trend, and each bucket's
            // value is its total log-on count.
            var wire = summaries.Select(
                sessionSummary =>
                new
                    {
                        Minute = sessionSummary.SummaryDate,
                        LogOnCount = sessionSummary.TotalLogOnCount
                    }).ToList().GroupBy(
                        logonCount =>
                            logonCount.Minute.AddTicks(
                                logonCount.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                .Select(
                    countGrouping => new TrendItem
                        {
                            Date = countGrouping.Key,
                            Value = countGrouping.Sum(u => u.LogOnCount)
                        }).ToList();

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, wire, false, DatabaseContext.TaskLogs, DataManagementTask.CalculationOfSessionActivityTrends);
        }

        /// <summary>
        /// Counts connection failures per interval, filtered by failure type, support code and
        /// desktop group. All three collections are enumerated, so none may be null. The enum
        /// filters are cast to int both for validation and for LoadTrendData.
        /// </summary>
        public IQueryable<TrendItem> GetConnectionFailureTrend(
            DateTime startDate,
            DateTime? endDate,
            int intervalLength,
            Collection<ConnectionFailureType> connectionFailureTypeFilter,
            Collection<Guid> desktopGroupsFilter,
            Collection<SessionSupportCode> sessionSupportFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateEnum(typeof(ConnectionFailureType), connectionFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // LoadTrendData receives the widened query bounds and the interval length. Its rows
            // are grouped in memory with the same interval-start key and summed by FailureCount.
            var graph = LoadTrendData(
                queryStartDate,
                queryEndDate,
                intervalLength,
                connectionFailureTypeFilter.Cast<int>().ToList(),
                sessionSupportFilter.Cast<int>().ToList(),
                desktopGroupsFilter.ToList())
                .GroupBy(
                    fCount => fCount.SummaryDate.AddTicks(
                        fCount.SummaryDate.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                .Select(
                        failureCountGroup => new TrendItem
                        {
                            Date = failureCountGroup.Key,
                            Value = failureCountGroup.Sum(x => x.FailureCount)
                        }).ToList();

            // This timeline is tied to the failure log trend task rather than the session activity
            // one.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, graph.ToList(), false, DatabaseContext.TaskLogs, DataManagementTask.CalculationOfFailureLogTrends);
        }

        /// <summary>
        /// Mirrors GetLogOnDurationTrendLatest, but takes its end date from the failure log trend
        /// task. It casts the int type to ConnectionFailureType and passes propertiesToLoad through
        /// unchanged.
        /// </summary>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals, int connectionFailureType, IEnumerable<string> propertiesToLoad)
        {
            var lastEndDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.CalculationOfFailureLogTrends);
            TimeSpan timeShift;
            if (lastEndDate > DateTime.MinValue) {
                timeShift = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            } else {
                timeShift = TimeSpan.FromMinutes(0);
            }

            return GetConnectionFailureTrendsByType(lastEndDate - timeShift, lastEndDate, intervalLength, (ConnectionFailureType)connectionFailureType, propertiesToLoad);
        }

        #endregion // *** sessions trend ***
    }
}
