/*
 * Builds connection-failure trend data from failure log summaries for the session repository. Each
 * public method first validates its dates, interval length and enum filters through
 * ValidationHelper. It then widens the requested range to query bounds with TrendHelper and reads
 * FailureLogSummaries limited to the delegated admin user and joined to
 * ConnectionFailureCategories. The per-type method totals failures per category, pads categories
 * that have no data with zero, and can also fill each result's trend series and desktop group
 * breakdown. The latest-based variant takes its window from the newest date the summary task has
 * data for, then hands off to the per-type method.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.VShared;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Returns a timeline of trend items for the filtered failure types, desktop groups and
        /// support codes. The enum filters are checked as integer values before any query is built,
        /// and the loaded rows are materialized before TrendHelper buckets them against the
        /// caller's original start and end dates.
        /// </summary>
        public IQueryable<TrendItem> GetConnectionFailureTrend(DateTime startDate, DateTime? endDate, int intervalLength,
            Collection<ConnectionFailureType> connectionFailureTypeFilter, Collection<Guid> desktopGroupsFilter,
            Collection<SessionSupportCode> sessionSupportFilter)
        {
            // Validation runs before any date arithmetic, so a bad range or interval length fails
            // before a query is built.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateEnum(typeof(ConnectionFailureType), connectionFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            var loadedData = LoadTrendData(queryStartDate, queryEndDate, intervalLength, intervalOffset,
                connectionFailureTypeFilter.Cast<int>().ToList(),
                sessionSupportFilter.Cast<int>().ToList(),
                desktopGroupsFilter.ToList()).ToList();

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, loadedData, false, DatabaseContext.TaskLogs,
                DataManagementTask.UpstreamFailureLogSummaryTask, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Covers numberOfIntervals intervals that end at the latest date with summary data, for
        /// one failure type given as an integer; the per-type method validates that integer after
        /// the cast.
        /// </summary>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals,
            int connectionFailureType, IEnumerable<string> propertiesToLoad)
        {
            var latestDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs,
                DataManagementTask.UpstreamFailureLogSummaryTask, DatabaseContext.VirtualSiteContext);

            TimeSpan offsetFromLatestDate;
            // A zero offset is kept when latestDate is not past DateTime.MinValue, because
            // subtracting any positive span from MinValue would throw.
            if (latestDate > DateTime.MinValue)
            {
                // The window reaches back numberOfIntervals - 1 whole intervals, so the latest
                // interval counts as one of them. For example, intervalLength 60 and
                // numberOfIntervals 24 give 1380 minutes, a start 23 hours before latestDate. A
                // zero or negative count gives a zero offset.
                offsetFromLatestDate = TimeSpan.FromMinutes((numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0));
            }
            else
            {
                offsetFromLatestDate = TimeSpan.FromMinutes(0);
            }

            return GetConnectionFailureTrendsByType(latestDate - offsetFromLatestDate, latestDate, intervalLength,
                (ConnectionFailureType)connectionFailureType, propertiesToLoad);
        }

        /// <summary>
        /// Returns one total per requested connection failure category, plus an aggregate row when
        /// All is requested, each stamped with the query end date. propertiesToLoad decides whether
        /// the trend series and desktop group breakdown are also filled.
        /// </summary>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByType(DateTime startDate, DateTime? endDate, int intervalLength,
            ConnectionFailureType connectionFailureType, IEnumerable<string> propertiesToLoad)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Granularity here comes from the query start date and the virtual site context, while
            // the trend load below derives it from the interval length alone.
            var granularity = TrendHelper.GetGranularity(queryStartDate, DatabaseContext.VirtualSiteContext);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            ValidationHelper.ValidateEnum(typeof(ConnectionFailureType), (int)connectionFailureType);

            // Every enum value is listed as an integer and the zero value is dropped, so zero is
            // never queried as a category of its own.
            var allCodes = new List<ConnectionFailureType>((ConnectionFailureType[])Enum.GetValues(typeof(ConnectionFailureType))).Cast<int>().ToList();
            allCodes.Remove(0);

            // A request for zero selects every remaining code. For example, with values 0, 1, 2
            // and 3, a request for 2 yields [2] and a request for 0 yields [1, 2, 3].
            var codesToQuery = allCodes.Where(x => x == (int)connectionFailureType || connectionFailureType == 0).ToList();

            // Summary rows are limited to what the delegated admin may see and joined to their
            // category by failure code. They are kept only for connection failures at the chosen
            // granularity, inside the half-open range from queryStartDate up to queryEndDate, and
            // only for one hour of day unless hourToQuery is the AllDay marker. Counts are then
            // summed per category and materialized.
            var groupedResults = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                    .Join(DatabaseContext.ConnectionFailureCategories,
                        connectionFailure => connectionFailure.FailureCode,
                        connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                        (connectionFailure, connectionCategory) => new
                        {
                            connectionFailure,
                            connectionCategory
                        })
                        .Where(
                        x => x.connectionFailure.FailureCategory == (int)FailureCategory.Connection)
                        .Where(x => x.connectionFailure.Granularity == granularity)
                        .Where(x => x.connectionFailure.SummaryDate >= queryStartDate && x.connectionFailure.SummaryDate < queryEndDate)
                        .Where(x => x.connectionFailure.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                        .Where(x => codesToQuery.Contains(x.connectionCategory.Category))
                        .GroupBy(x => x.connectionCategory.Category, x => x.connectionFailure)
                        .Select(connectionGroup => new
                        {
                            ConnectionFailureCode = connectionGroup.Key,
                            TotalFailureCount = connectionGroup.Sum(x => x.FailureCount)
                        }).ToList();

            // A left outer join against the requested codes gives one row per code even without
            // data: codes [1, 2, 3] with sums {2: 5} give counts 0, 5 and 0. This sequence stays
            // deferred and is enumerated again by the Sum below.
            var codesWithData = codesToQuery
                .GroupJoin(groupedResults, failureCode => failureCode, failureCounts => failureCounts.ConnectionFailureCode, (failureCode, codesWithData) => new { failureCode, codesWithData })
                .SelectMany(
                    a => a.codesWithData.DefaultIfEmpty(),
                    (a, failureJoined) => new
                    {
                        TotalFailureCount = failureJoined == null ? 0 : failureJoined.TotalFailureCount,
                        ConnectionFailureCode = a.failureCode,
                        TotalFailureDate = queryEndDate
                    });

            var modelResults = codesWithData.Select(x => new ConnectionFailureTrend()
            {
                TotalFailureCount = x.TotalFailureCount,
                ConnectionFailureCode = x.ConnectionFailureCode,
                TotalFailureDate = x.TotalFailureDate
            }).ToList();

            // The aggregate row uses code -1 and sums the padded per-code counts, so it equals the
            // total of the other rows.
            if (connectionFailureType == ConnectionFailureType.All)
            {
                modelResults.Add(new ConnectionFailureTrend()
                {
                    ConnectionFailureCode = -1,
                    TotalFailureCount = codesWithData.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = queryEndDate
                });
            }

            if (propertiesToLoad.Contains("FailureTrend"))
            {
                // The interval count is validated only when a trend series is requested, and
                // against the caller's original dates rather than the widened ones.
                ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

                // One load covering all queried codes is shared by every result row. Each row,
                // including the -1 aggregate, is cast back to the enum to pick its series.
                var data = LoadTrendData(codesToQuery, queryStartDate, queryEndDate, intervalLength);

                foreach (var failureType in modelResults)
                {
                    failureType.FailureTrend = GetConnectionFailureTrendByType(data, startDate, endDate, intervalLength,
                        (ConnectionFailureType)failureType.ConnectionFailureCode).ToList();
                }
            }

            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (var failureType in modelResults)
                {
                    // The breakdown is queried separately for each result row, using the widened
                    // query bounds.
                    failureType.DesktopGroupBreakdown = GetConnectionFailureDesktopGroupBreakdown(queryStartDate, queryEndDate,
                        (ConnectionFailureType)failureType.ConnectionFailureCode).ToList();
                }
            }

            return modelResults.AsQueryable();
        }

        /// <summary>
        /// Loads the raw connection summary rows for the given categories inside the half-open
        /// range from startDate up to endDate, and pairs each row with the category it joined to.
        /// </summary>
        private IList<KeyValuePair<FailureLogSummary, int>> LoadTrendData(List<int> types,
            DateTime startDate, DateTime endDate, int intervalLength)
        {
            // Granularity follows the interval length here. The hour filter comes from the start
            // date passed in, which the per-type caller supplies already widened.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            var failureMetrics = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                    .Join(DatabaseContext.ConnectionFailureCategories,
                        failureLog => failureLog.FailureCode,
                        connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                        (failureLog, connectionCategory) => new
                        {
                            failureLog,
                            connectionCategory
                        })
                .Where(x => x.failureLog.FailureCategory == (int)FailureCategory.Connection)
                .Where(x => x.failureLog.Granularity == granularity)
                .Where(x => x.failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(x => x.failureLog.SummaryDate < endDate && x.failureLog.SummaryDate >= startDate)
                .Where(x => types.Contains(x.connectionCategory.Category))
                .Select(x => new
                {
                    x.failureLog,
                    Category = x.connectionCategory.Category
                }).ToList();

            // The query result is materialized first, so the key-value pairs are built in memory
            // after the database query has run.
            return failureMetrics.Select(fl => new KeyValuePair<FailureLogSummary, int>(fl.failureLog, fl.Category)).ToList();
        }
    }
}
