/*
 * Counts connection failures from failure log summary rows that are first narrowed to the
 * delegated administrator's scope, then joined to their failure category rows on the failure code.
 * LoadTrendData returns the raw rows for a trend, filtered by interval granularity, hour, failure
 * categories, session support and desktop groups. The breakdown method sums failures per desktop
 * group and merges them with the cached list of live desktop groups, so groups without failures
 * show zero. The count methods sum failures over a period. Breakdown and counts exclude the
 * UserMisconfigurationServerless category, while LoadTrendData filters only by the categories it
 * is given.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Services.Client;
using System.Linq;
using ObrotroModels = Obrotro.Monitor.Model.V2;
using ObrotroModelsEnums = Obrotro.Monitor.Model.Enums;
using ConnectionFailureTypes = Obrotro.Monitor.Model.Enums.FailureCategory;
using ConnectionFailureCategories = Obrotro.Monitor.Model.Enums.ConnectionFailureType;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        #region High Level Failure Summaries

        /// <summary>
        /// This method goes to the DB and gets all records from summary table.
        /// </summary>
        private IList<FailureLogSummary> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, List<int> connectionFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            // Granularity comes from the interval length. The hour filter keeps every hour when
            // hourToQuery is AllDay, and otherwise keeps only rows in that hour of the day.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // Rows are limited to the delegated administrator's scope before the category join, so
            // nothing outside that scope is counted.
            var results = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries).Join(DatabaseContext.ConnectionFailureCategories,
                failureLog => failureLog.FailureCode,
                connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                (failureLog, connectionCategory) => new { failureLog, connectionCategory })
                .Where(h => h.failureLog.FailureCategory == (int)ConnectionFailureTypes.ConnectionFailure &&
                    h.failureLog.Granularity == granularity &&
                    h.failureLog.SummaryDate < endDate && h.failureLog.SummaryDate >= startDate &&
                    (h.failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay) &&
                    (connectionFailureTypes.Contains(h.connectionCategory.Category) || connectionFailureTypes.Count == 0) &&
                    (sessionSupport.Contains(h.failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0) &&
                    (desktopGroups.Contains(h.failureLog.DesktopGroup.Id) || desktopGroups.Count == 0)
                );

            // The category join only filters rows; just the failure log rows are returned. An
            // empty filter list places no limit on its dimension. The caller's dates are used as
            // given, with the start inclusive and the end exclusive.
            return results.Select(h => h.failureLog).ToList();
        }

        /// <summary>
        /// This get desktop group breakdown which do not have records will have zero in the output
        /// </summary>
        private List<DesktopGroupBreakdown> GetConnectionFailureDesktopGroupBreakdown(DateTime startDate, DateTime endDate, ConnectionFailureType connectionFailureType)
        {
            // Fills _allDesktopGroups before the outer join below reads it.
            EnsureDesktopGroups();

            // Granularity comes from the start date and site context, not from an interval length
            // as in the trend query.
            var granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // The hour comes only from the start date. The query applies it only at daily
            // (TwentyFourHour) granularity or coarser.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // A connectionFailureType cast to -1 matches every category. The serverless
            // misconfiguration category is always excluded. Rows are grouped by desktop group
            // entity and FailureCount is summed, so counts of 2 and 3 in one group give 5.
            var items =
            (
                from connectionFailure in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                join connectionCateogry in DatabaseContext.ConnectionFailureCategories
                    on connectionFailure.FailureCode equals connectionCateogry.ConnectionFailureEnumValue
                where connectionFailure.FailureCategory == (int)ConnectionFailureTypes.ConnectionFailure &&
                    connectionFailure.Granularity == granularity &&
                    connectionFailure.SummaryDate >= startDate && connectionFailure.SummaryDate < endDate &&
                    (connectionFailure.SummaryDate.Hour == hourToQuery || granularity < (int)TrendSummaryIntervalEnum.TwentyFourHour) &&
                    (connectionCateogry.Category == (int)connectionFailureType || (int)connectionFailureType == -1) &&
                    (connectionCateogry.Category != (int)ConnectionFailureCategories.UserMisconfigurationServerless)
                group connectionFailure by connectionFailure.DesktopGroup into connectionGroup
                select new DesktopGroupBreakdown
                {
                    // Only Id and Name are projected, because the result is matched to the cached
                    // groups by Id.
                    DesktopGroup = new DesktopGroupDataTransfer
                    {
                        Id = connectionGroup.Key.Id,
                        Name = connectionGroup.Key.Name
                    },
                    Count = connectionGroup.Sum(x => x.FailureCount)
                }
            ).ToList();

            // Left outer join over every live desktop group, so a group with no failures in range
            // still appears with a count of 0. Ordered by count descending, then by name for ties.
            return (from dg in _allDesktopGroups
                    join failureCounts in items
                    on dg.Id equals failureCounts.DesktopGroup.Id into groupsWithData
                    from failureJoined in groupsWithData.DefaultIfEmpty()
                    orderby failureJoined != null ? failureJoined.Count : 0 descending, dg.Name
                    select new DesktopGroupBreakdown
                    {
                        // The join starts from _allDesktopGroups, so failures of a group outside
                        // that list are not reported. For example, a group that is not in the
                        // Normal lifecycle state is dropped.
                        Count = failureJoined != null ? failureJoined.Count : 0,
                        DesktopGroup = dg
                    }).ToList();
        }


        /// <summary>
        /// Keeps only desktop groups in the Normal lifecycle state that are within the delegated
        /// administrator's scope.
        /// </summary>
        private void EnsureDesktopGroups()
        {
            // Desktop groups are loaded once and kept on the instance, so later calls reuse the
            // same list within this repository's lifetime.
            if (_allDesktopGroups == null)
            {
                var all =
                (
                from dg in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups).Where(dg => dg.LifecycleState == (int)ObrotroModelsEnums.LifecycleState.Normal)
                select new DesktopGroupDataTransfer
                {
                    Id = dg.Id,
                    Name = dg.Name
                }
                );

                // ToList runs the query once, so the cached list does not go back to the database
                // on later reads.
                _allDesktopGroups = all.ToList();
            }
        }
        #endregion

        #region Failure counts

        /// <summary>
        /// Counts failures of every category in the period through the shared query, passing
        /// ConnectionFailureType.None as the failure code.
        /// </summary>
        public int GetConnectionFailureCount(DateTime startDate, DateTime? endDate)
        {
            // Dates are checked before any query runs.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            return GetConnectionFailureCountByType(startDate, endDate, ConnectionFailureType.None);
        }

        /// <summary>
        /// The query skips the category filter only when failureCode casts to 0. The breakdown
        /// method uses -1 for that purpose.
        /// </summary>
        private int GetConnectionFailureCountByType(DateTime startDate, DateTime? endDate, ConnectionFailureType failureCode)
        {
            // Granularity depends on the start date and site context. It is then also passed to
            // GetQueryEndDate to resolve the nullable end date.
            var granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // The end date is nullable here and resolved against the granularity before use as the
            // exclusive upper bound.
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, granularity);
            // The hour from the start date is applied only at daily granularity or coarser.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // DefaultIfEmpty(0) makes the sum 0 when no rows match. For example, matching rows
            // with counts 2, 5 and 1 return 8.
            return
            (
                from connectionFailure in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                join connectionCateogry in DatabaseContext.ConnectionFailureCategories
                    on connectionFailure.FailureCode equals connectionCateogry.ConnectionFailureEnumValue
                where connectionFailure.FailureCategory == (int)ConnectionFailureTypes.ConnectionFailure &&
                    connectionFailure.Granularity == granularity &&
                    (connectionFailure.SummaryDate.Hour == hourToQuery || granularity < (int)TrendSummaryIntervalEnum.TwentyFourHour) &&
                    (connectionFailure.SummaryDate >= startDate && connectionFailure.SummaryDate < queryEndDate) &&
                    (connectionCateogry.Category != (int)ConnectionFailureCategories.UserMisconfigurationServerless) &&
                    (connectionCateogry.Category == (int)failureCode || (int)failureCode == 0)
                select connectionFailure.FailureCount
            ).DefaultIfEmpty<int>(0).Sum();
        }

        #endregion
    }
}
