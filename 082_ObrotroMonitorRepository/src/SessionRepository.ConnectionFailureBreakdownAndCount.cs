/*
 * Counts connection failures from failure log summaries for trend charts, per-desktop-group
 * breakdowns and totals, with every query passed through the delegated admin filter first.
 * LoadTrendData filters summary rows in the database, then pulls date and count pairs into memory
 * and sums them into buckets aligned to the interval. The breakdown joins per-group failure sums
 * onto a list of active desktop groups cached by EnsureDesktopGroups, so groups with no failures
 * still show a zero count.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Web;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.VShared;
using System.Threading;
using Obrotro.Monitor.DataModel;
using System.Data.Entity;
using System.Runtime.Caching;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Base query for executing Datetime-based trend data based on an interval.
        /// </summary>
        /// <param name="startDate">Start of the time period to query</param>
        /// <param name="endDate">End of the time period to query</param>
        /// <param name="intervalLength">time length of interval to query by, given in minutes.</param>
        /// <param name="intervalOffset">Offset applied when aligning dates to interval boundaries.</param>
        /// <param name="connectionFailureTypes">Ids of connection failure types to query on. Empty list is All.</param>
        /// <param name="sessionSupport">Session types to query for. Empty list is All.</param>
        /// <param name="desktopGroups">DesktopGroups to query by. Empty list is All.</param>
        private IEnumerable<TrendItem> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, TimeSpan intervalOffset, List<int> connectionFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            // Granularity comes from the interval length; the hour is later compared with
            // ETrendDetails.AllDay, and on a match the hour filter passes every row.
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // Each list filter is paired with a Count == 0 test, so an empty list lets every row
            // through instead of none. The join drops summaries whose FailureCode has no matching
            // category row.
            var queryStart = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                .Join(DatabaseContext.ConnectionFailureCategories,
                    failureLog => failureLog.FailureCode,
                    connectionCategory => connectionCategory.ConnectionFailureEnumValue,
                    (failureLog, connectionCategory) => new { failureLog, connectionCategory })
                    .Where(h => h.failureLog.FailureCategory == 1)
                 .Where(h => h.failureLog.Granularity == granularity)
                 .Where(h => h.failureLog.SummaryDate < endDate && h.failureLog.SummaryDate >= startDate)
                 .Where(h => h.failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                 .Where(h => connectionFailureTypes.Contains(h.connectionCategory.Category) || connectionFailureTypes.Count == 0)
                 .Where(h => sessionSupport.Contains(h.failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                 .Where(h => desktopGroups.Contains(h.failureLog.DesktopGroup.Id) || desktopGroups.Count == 0);

            // ToList runs the query, so the grouping below runs in memory. Each date is rounded
            // down to an interval boundary shifted by intervalOffset: with 60 minutes and no
            // offset, 10:45 gives 10:00; with a 30 minute offset, 10:45 minus 30 is 10:15, whose
            // 15 minute remainder is taken from 10:45 to give 10:30. Counts in the same bucket are
            // summed.
            return queryStart
                .Select(h => new { h.failureLog.SummaryDate, h.failureLog.FailureCount })
                .ToList()
                .GroupBy(fCount => fCount.SummaryDate.AddTicks(-(fCount.SummaryDate.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute))))
                .Select(failureCountGroup => new TrendItem
                {
                    Date = failureCountGroup.Key,
                    Value = failureCountGroup.Sum(x => x.FailureCount)
                });
        }
        /// <summary>
        /// Returns every active desktop group with its failure count for the type, the highest
        /// counts first and ties sorted by name.
        /// </summary>
        private List<DesktopGroupBreakdown> GetConnectionFailureDesktopGroupBreakdown(DateTime startDate, DateTime endDate, ConnectionFailureType connectionFailureType)
        {
            // Must run before the join below, which reads _allDesktopGroups.
            EnsureDesktopGroups();

            // Here granularity depends on the start date and the site context, not on an interval
            // length.
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // The hour filter only applies at day granularity or coarser; finer rows pass
            // regardless of hour.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // Success rows are excluded even when AllFailures is asked for. Grouping and summing
            // happen before the closing ToList, so only one total per desktop group comes back.
            var desktopGroupFailureCounts = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
               .Join(DatabaseContext.ConnectionFailureCategories,
                        connectionFailure => connectionFailure.FailureCode,
                        connectionCateogry => connectionCateogry.ConnectionFailureEnumValue,
                        (connectionFailure, connectionCateogry) => new { connectionFailure, connectionCateogry })
                .Where(h => h.connectionFailure.FailureCategory == 1)
                .Where(h => h.connectionFailure.Granularity == granularity)
                .Where(h => h.connectionFailure.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                .Where(h => h.connectionCateogry.Category == (int)connectionFailureType || connectionFailureType == ConnectionFailureType.AllFailures)
                .Where(h => h.connectionCateogry.Category != (int)ConnectionFailureType.Success)
                .Where(h => h.connectionFailure.SummaryDate >= startDate && h.connectionFailure.SummaryDate < endDate)
              .Select(connectionFailure => new { connectionFailure.connectionFailure.DesktopGroup, connectionFailure.connectionFailure })
                 .GroupBy(h => h.DesktopGroup)
                 .Select(connectionGroup => new DesktopGroupBreakdown()
                 {
                     DesktopGroup = new DesktopGroupDataTransfer()
                     {
                         Id = connectionGroup.Key.Id,
                         Name = connectionGroup.Key.Name,
                     },
                     Count = connectionGroup.Sum(x => x.connectionFailure.FailureCount)
                 }).ToList();

            // This acts as a left join from the cached active groups: a group with no failure rows
            // gets Count 0, and failure totals for groups missing from the cache are dropped.
            // Example: A with 5, B with none and C with 5 come out as A, C, B(0).
            return _allDesktopGroups.GroupJoin(desktopGroupFailureCounts,
                                                dg => dg.Id,
                                                failureCounts => failureCounts.DesktopGroup.Id,
                        (dg, groupsWithData) => new { dg, groupsWithData })
                        .SelectMany(a => a.groupsWithData.DefaultIfEmpty(),
                            (a, failureJoined) => new
                            {
                                a,
                                failureJoined
                            }).OrderByDescending(a => a.failureJoined == null ? 0 : a.failureJoined.Count)
                              .ThenBy(a => a.a.dg.Name)
                              .Select(a => new DesktopGroupBreakdown()
                              {
                                  Count = a.failureJoined == null ? 0 : a.failureJoined.Count,
                                  DesktopGroup = a.a.dg
                              }).ToList();
        }

        /// <summary>
        /// Fills the desktop group cache on first use only. Later calls reuse the same list even if
        /// groups change in the meantime.
        /// </summary>
        private void EnsureDesktopGroups()
        {
            if (_allDesktopGroups == null)
            {
                //Get list of DesktopGroups to join with.
                var allDesktopGroups =
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups)
                    .Where(dg => dg.LifecycleState == (int)LifecycleState.Active)
                    .Select(dg => new DesktopGroupDataTransfer
                    {
                        Id = dg.Id,
                        Name = dg.Name,
                    });

                // Materialising the list means each later breakdown join runs in memory against
                // this same list rather than querying the groups again.
                _allDesktopGroups = allDesktopGroups.ToList();
            }
        }

        /// <summary>
        /// Gets the count of connection failures between the specified dates
        /// </summary>
        /// <param name="startDate">Start date inclusive</param>
        /// <param name="endDate">End date exclusive</param>
        public int GetConnectionFailureCount(DateTime startDate, DateTime? endDate)
        {
            // Dates are checked before any query runs. A null endDate is passed on unchanged.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // Passes ConnectionFailureType.Undefined rather than a specific category.
            return GetConnectionFailureCountByType(startDate, endDate, ConnectionFailureType.Undefined);
        }

    }
}
