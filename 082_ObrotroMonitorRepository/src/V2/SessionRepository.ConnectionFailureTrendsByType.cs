/*
 * Summarises usage connection failures per connection-failure category over a date window,
 * optionally adding per-interval trends and desktop group breakdowns.
 * GetConnectionFailureTrendsByType validates its input and derives the query window, granularity
 * and hour filter. It then counts failures from delegated-admin-filtered failure log summaries
 * joined to their category mapping. A request for NoConnection reports every other category plus a
 * total row with code -1. When trends are requested, LoadTrendData runs once and its rows are
 * shared by every result item.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Monitor.Repository.V2
{
    using Obrotro.Monitor.Model.V2;
    public partial class SessionRepository : BaseRepository
    {
        #region Connection Failure
        /// <summary>
        /// Returns one row per requested category, each carrying its summed failure count and
        /// queryEndDate as its date. The list is built in memory and then wrapped with AsQueryable,
        /// so any query operators a caller adds run in memory.
        /// </summary>
        public IQueryable<ConnectionFailureTrend> GetConnectionFailureTrendsByType(DateTime startDate, DateTime? endDate, int intervalLength, ConnectionFailureType connectionFailureType, IEnumerable<string> propertiesToLoad)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Granularity here comes from the widened start date and the virtual site context,
            // while LoadTrendData derives it from the interval length alone.
            var granularity = TrendHelper.GetGranularity(queryStartDate, DatabaseContext.VirtualSiteContext);
            // When this equals ETrendDetails.AllDay, the hour filters below let every hour of the
            // day through.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // The requested type is validated before it is used to choose which categories are
            // queried.
            ValidationHelper.ValidateEnum(typeof(ConnectionFailureType), (int) connectionFailureType);
            var allConnectionFailureTypes =
                ((ConnectionFailureType[]) Enum.GetValues(typeof(ConnectionFailureType))).Cast<int>().ToList();
            // NoConnection is removed, so it never becomes a category row itself; it only acts as
            // the selector for all remaining categories.
            allConnectionFailureTypes.Remove((int) ConnectionFailureType.NoConnection);
            // The action of requesting with connectionFailureType = NoConnection is to get the aggregated summary for all connection type.
            // Which means we should iterate through all the connection failure type to find the failures happened on the connection type, and get the total.
            var connectionToQueryReturn = allConnectionFailureTypes.Where(x =>
                x == (int) connectionFailureType || connectionFailureType == ConnectionFailureType.NoConnection).ToList();
            // The join maps each summary's FailureCode to a category through
            // ConnectionFailureEnumValue, so summaries without a mapping drop out. Only Usage
            // failures with the matching granularity count, within the half-open window from
            // queryStartDate up to but excluding queryEndDate.
            var usageFailures = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries).Join(DatabaseContext.ConnectionFailureCategories,
                            connectionFailure => connectionFailure.FailureCode, connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                            (connectionFailure, connectionCategory) => new { connectionFailure, connectionCategory })
                .Where(h => h.connectionFailure.FailureCategory == (int)FailureCategory.Usage).Where(
                    h => h.connectionFailure.Granularity == granularity &&
                        h.connectionFailure.SummaryDate >= queryStartDate && h.connectionFailure.SummaryDate < queryEndDate
                        && (h.connectionFailure.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay) &&
                        connectionToQueryReturn.Contains(h.connectionCategory.Category)
                ).Select(h => new { h.connectionFailure, h.connectionCategory.Category });

            // The left join starts from the category list, so each requested category yields a row
            // even when no summaries match it. The per-category sums are materialised by ToList
            // before the join.
            var connectionFailuresByType = from failureCode in connectionToQueryReturn
                                           join connectionGroup in (from connectionFailure in usageFailures
                                                                    group connectionFailure by connectionFailure.Category into groupByCodes
                                                                    let myConnectionFailure = groupByCodes
                                                                    select new
                                                                    {
                                                                        ConnectionFailureCode = groupByCodes.Key,
                                                                        TotalFailureCount = myConnectionFailure.Sum(x => x.connectionFailure.FailureCount)
                                                                    }).ToList()
                                           on failureCode equals connectionGroup.ConnectionFailureCode
                                           into connectionFailureGroup
                                           from failureJoined in connectionFailureGroup.DefaultIfEmpty()
                                           select new ConnectionFailureTrend
                                           {
                                               // If no summaries matched, the count is zero. For
                                               // example, a single requested category with no rows
                                               // in the window gives one row with count 0.
                                               TotalFailureCount = failureJoined == null ? 0 : failureJoined.TotalFailureCount,
                                               ConnectionFailureCode = failureCode,
                                               TotalFailureDate = queryEndDate
                                           };
            var connectionFailureResult = connectionFailuresByType.ToList();
            
            if (connectionFailureType == ConnectionFailureType.NoConnection)
            {
                // Adds a total row with code -1. For example, categories with 3 and 5 failures
                // give a total of 8.
                connectionFailureResult.Add(new ConnectionFailureTrend
                {
                    ConnectionFailureCode = -1,
                    TotalFailureCount = connectionFailuresByType.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = queryEndDate
                });
            }

            if (propertiesToLoad.Contains("FailureTrend"))
            {
                // The number of intervals is validated only when trends are requested.
                ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
                var failureLogs = LoadTrendData(connectionToQueryReturn, queryStartDate, queryEndDate, intervalLength);

                foreach (ConnectionFailureTrend item in connectionFailureResult)
                {
                    // Each item, including the -1 total row, is cast back to ConnectionFailureType
                    // to select its trend from the shared failure logs.
                    item.FailureTrend = GetConnectionFailureTrendByType(failureLogs, startDate, endDate, intervalLength, (ConnectionFailureType)item.ConnectionFailureCode).ToList();
                }
            }

            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (ConnectionFailureTrend item in connectionFailureResult)
                {
                    // The breakdown is queried separately for each item over the widened query
                    // window.
                    item.DesktopGroupBreakdown = GetConnectionFailureDesktopGroupBreakdown(queryStartDate, queryEndDate, (ConnectionFailureType)item.ConnectionFailureCode).ToList();
                }
            }

            return connectionFailureResult.AsQueryable();
        }

        /// <summary>
        /// Loads the same joined, Usage-only summaries as the main query, but with granularity
        /// taken from the interval length and the hour filter taken from the start date passed in.
        /// Each summary is paired with its category, so callers can split the rows by category
        /// without querying again.
        /// </summary>
        private IList<KeyValuePair<FailureLogSummary, int>> LoadTrendData(List<int> types, DateTime startDate, DateTime endDate, int intervalLength)
        {
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            var failureLogs = (from failureLog in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries).Join(DatabaseContext.ConnectionFailureCategories,
                                            failureLog => failureLog.FailureCode, connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                                            (failureLog, connectionCategory) => new { failureLog, connectionCategory })
                                    where failureLog.failureLog.FailureCategory == (int)FailureCategory.Usage
                                    where failureLog.failureLog.Granularity == granularity
                                    where failureLog.failureLog.SummaryDate.Hour == hourToQuery ||
                                          hourToQuery == (int)ETrendDetails.AllDay
                                    where failureLog.failureLog.SummaryDate < endDate && failureLog.failureLog.SummaryDate >= startDate
                                    where types.Contains(failureLog.connectionCategory.Category)
                                    select failureLog)
                  .Select(fl => new { fl.failureLog, fl.connectionCategory.Category })
                  .ToList().Select(fl => new KeyValuePair<FailureLogSummary, int>(fl.failureLog, fl.Category));

            // The result is materialised so the caller can enumerate it once per item without
            // re-running the query.
            return failureLogs.ToList();
        }
        #endregion
    }
}
