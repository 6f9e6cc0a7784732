namespace Obrotro.Monitor.Repository.V2
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.V2;
    using Obrotro.Monitor.Repository.V2.Helpers;
    using Obrotro.Monitor.Repository.VShared;
    using Obrotro.Monitor.InterService;
    using Obrotro.Fma.Monitor.BrokerCodes;

    /// <summary>
    /// Provides data access for Session related data and trends.
    /// </summary>
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Trend query for logon duration.
        /// </summary>
        /// <param name="intervalLength">
        /// The length in minutes of each interval.
        /// </param>
        /// <param name="numberOfIntervals">
        /// The number of intervals in the trend.
        /// </param>
        /// <returns>
        /// An IQueryable of TrendItem definining the logon duration.
        /// </returns>
        public IQueryable<TrendItem> GetLogOnDurationTrendLatest(int intervalLength, int numberOfIntervals)
        {
            var endDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.StoreSessionActivity, DatabaseContext.VirtualSiteContext);

            TimeSpan queryIntervalLength;
            // DateTime.MinValue means no completed task run was found; the span stays zero so
            // subtracting from endDate cannot underflow below DateTime.MinValue.
            if (endDate > DateTime.MinValue)
            {
                // The window spans numberOfIntervals - 1 interval lengths back from the latest
                // date, so the latest date itself starts the last interval. For example, 60-minute
                // intervals with 24 intervals start 23 hours earlier. A count of zero or less
                // gives an empty window.
                queryIntervalLength = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                queryIntervalLength = TimeSpan.FromMinutes(0);
            }

            // The computed end is passed as the explicit end date, so the trend stops at the
            // latest data rather than at the current time.
            return GetLogOnDurationTrend(endDate - queryIntervalLength, endDate, intervalLength);
        }

        /// <summary> Query trend data of logon duration. </summary>
        /// <param name="startDate"> Start date of the trend. </param>
        /// <param name="endDate"> (Optional) End date of the trend, the last date is exclusive when computing. If null, uses the latest possible with available data. </param>
        /// <param name="intervalLength"> The length in minutes of each interval. </param>
        /// <returns> An IQueryable of logon durations averaged across the trend. </returns>
        public IQueryable<TrendItem> GetLogOnDurationTrend(DateTime startDate, DateTime? endDate, int intervalLength)
        {
            // 1. Validate parameters: Start and end date must be valid; interval length must be among supported range.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            // Done before any query so an oversized range is rejected before it reaches the
            // database.
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // 2. Get query parameters based on startTime & endTime; get query constants based on intervalLength; get query variables based on startTime and intervalLength .
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            // The query bounds are widened to whole intervals from the requested dates, which is
            // why the timeline pass below still receives the original startDate and endDate.
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // Rows are limited to a single hour of the day when the interval length calls for it;
            // -1 means no hour filter.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // The bucket grid is anchored to startDate, so the buckets line up with the requested
            // start and not with midnight.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // 3. Execute the query, retrieve the data, and collect results into list and perform grouping for plotting.
            var logonDurationQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Select(sessionSummary => new { sessionSummary.SummaryDate, sessionSummary.TotalLogOnDuration, sessionSummary.TotalLogOnCount });

            // ToList ends the database query here; the bucketing below uses DateTime.AddTicks and
            // modulo arithmetic, which are done in memory.
            List<TrendItem> durationTrendItems = logonDurationQuery.ToList()
                .Select(logonDuration => new { Minute = logonDuration.SummaryDate, Duration = logonDuration.TotalLogOnDuration, LogOns = logonDuration.TotalLogOnCount })
                .GroupBy(logonDuration => logonDuration.Minute.AddTicks((((logonDuration.Minute.Subtract(intervalOffset).Ticks) % (intervalLength * TimeSpan.TicksPerMinute)) * -1)))
                .Select(durationGrouping => new TrendItem()
                {
                    Date = durationGrouping.Key,
                    Value = !double.IsNaN(durationGrouping.Sum(u => u.Duration) / durationGrouping.Sum(u => u.LogOns)) ? (double?)durationGrouping.Sum(u => u.Duration) / durationGrouping.Sum(u => u.LogOns) : null
                }).ToList();

            // Passing true here for the averaged trend and false for the counts changes how
            // GroupByTimeline treats the series. The StoreSessionActivity task log decides how far
            // the timeline is treated as having data.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, durationTrendItems, true, DatabaseContext.TaskLogs, DataManagementTask.StoreSessionActivity, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Trend query for logon count.
        /// </summary>
        /// <param name="startDate">
        /// The start date of the trend.
        /// </param>
        /// <param name="endDate">
        /// The end date of the trend, the last date is exclusive when computing.
        /// </param>
        /// <param name="intervalLength">
        /// The length in minutes of each interval.
        /// </param>
        /// <returns>
        /// An IQueryable of TrendItem defining the logon counts between the start and end date.
        /// </returns>
        public IQueryable<TrendItem> GetLogOnCountTrend(DateTime startDate, DateTime? endDate, int intervalLength)
        {
            // 1. Validate parameters: Start and end date must be valid; interval length must then be among supported range.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // 2. Get query parameters based on startTime & endTime; get query constants based on intervalLength; get query variables based on startTime and intervalLength    .
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // 3. Execute the query, retrieve the data, and collect results into list and perform grouping for plotting.
            var logonCountQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                        .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                        .Where(sessionSummary => sessionSummary.Granularity == granularity)
                        .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                        .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                        .Select(sessionSummary => new { sessionSummary.SummaryDate, sessionSummary.TotalLogOnCount });

            // Buckets are floored to the grid in the same way as in the duration trend, so both
            // series line up on the same dates.
            List<TrendItem> countTrendItems = logonCountQuery.ToList()
            .Select(logonCount => new { Minute = logonCount.SummaryDate, LogOnCount = logonCount.TotalLogOnCount })
            .GroupBy(logonCount => logonCount.Minute.AddTicks((((logonCount.Minute.Subtract(intervalOffset).Ticks) % (intervalLength * TimeSpan.TicksPerMinute)) * -1)))
            .Select(countGrouping => new TrendItem()
            {
                Date = countGrouping.Key,
                Value = countGrouping.Sum(u => u.LogOnCount)
            }).ToList();

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, countTrendItems, false, DatabaseContext.TaskLogs, DataManagementTask.StoreSessionActivity, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Trend query for connection failures.
        /// </summary>
        /// <param name="startDate">
        /// The start date of the trend.
        /// </param>
        /// <param name="endDate">
        /// The optional end date of the trend, the last date is exclusive when computing. If null, uses the latest possible with available data.
        /// </param>
        /// <param name="intervalLength">
        /// The length in minutes of each interval.
        /// </param>
        /// <param name="connectionFailureTypeFilter">
        /// Failure types the query should be limited to.
        /// </param>
        /// <param name="desktopGroupsFilter">
        /// Desktop groups the query should be limited to.
        /// </param>
        /// <param name="sessionSupportFilter">
        /// Session supports the query should be limited to.
        /// </param>
        /// <returns>
        /// An IQueryable of TrendItem defining the failure counts between the start and end date.
        /// </returns>
        public IQueryable<TrendItem> GetConnectionFailureTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<ConnectionFailureType> connectionFailureTypeFilter, Collection<Guid> desktopGroupsFilter, Collection<SessionSupportCode> sessionSupportFilter)
        {
            // 1. Validate parameters: Start and end date must be valid; interval length must then be among supported range.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);

            // The enum filters are checked against their defined values before they reach the
            // query. A null collection throws here before any data is read.
            ValidationHelper.ValidateEnum(typeof(ConnectionFailureType), connectionFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // This trend has no granularity or hour filter; LoadTrendData reads the failure data
            // for the widened range.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // 3. Execute query, retrieve the data, and collect results into list and perform grouping for plotting.
            var failureTrendItems = LoadTrendData(queryStartDate, queryEndDate, intervalLength, connectionFailureTypeFilter.Cast<int>().ToList(), sessionSupportFilter.Cast<int>().ToList(), desktopGroupsFilter.ToList())
                .GroupBy(fCount => fCount.SummaryDate
                .AddTicks((((fCount.SummaryDate.Subtract(intervalOffset).Ticks) % (intervalLength * TimeSpan.TicksPerMinute)) * -1)))
                .Select(failureCountGroup => new TrendItem()
                {
                    Date = failureCountGroup.Key,
                    Value = failureCountGroup.Sum(x => x.FailureCount)
                });

            // The failure trend uses the ComputeFailureLogSummaries task log, not the session
            // activity log, so its data limit follows failure summarisation. ToList runs
            // LoadTrendData and the grouping at this point.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, failureTrendItems.ToList(), false, DatabaseContext.TaskLogs, DataManagementTask.ComputeFailureLogSummaries, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Trend query for connection failures by type.
        /// </summary>
        /// <param name="intervalLength">
        /// The length in minutes of each interval.
        /// </param>
        /// <param name="numberOfIntervals">
        /// The number of intervals in the trend.
        /// </param>
        /// <param name="connectionFailureType">
        /// The connection failure failure type to consider.
        /// </param>
        /// <param name="propertiesToLoad">
        /// The properties to load when getting the data.
        /// </param>
        /// <returns>
        /// An IQueryable of ConnectionFailureTrend defining the failure counts between the start and end date.
        /// </returns>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals, int connectionFailureType, IEnumerable<string> propertiesToLoad)
        {
            // The latest date comes from the failure-summary task, matching the data that the
            // by-type trend reads.
            var endDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.ComputeFailureLogSummaries, DatabaseContext.VirtualSiteContext);

            TimeSpan queryIntervalLength;
            if (endDate > DateTime.MinValue)
            {
                // Same window rule as the logon duration trend: numberOfIntervals - 1 intervals
                // ending at the latest date.
                queryIntervalLength = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                queryIntervalLength = TimeSpan.FromMinutes(0);
            }

            // The integer is cast to ConnectionFailureType without a range check at this point.
            return GetConnectionFailureTrendsByType(endDate - queryIntervalLength, endDate, intervalLength, (ConnectionFailureType)connectionFailureType, propertiesToLoad);
        }
    }
}
