/*
 * Reads connection-failure summary rows for the signed-in delegated admin and turns them into a
 * filtered trend list, a per-desktop-group breakdown and a total count. Each query starts from the
 * admin-filtered FailureLogSummaries, joins ConnectionFailureCategories on the failure code, and
 * keeps only connection-failure rows at one granularity inside a start-inclusive, end-exclusive
 * window. The breakdown first calls EnsureDesktopGroups, which fills the shared _allDesktopGroups
 * cache, so that groups without failures still appear with a zero count. The public count
 * validates its dates and then calls the by-type count, passing NotApplicable to mean every
 * category.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Transactions;
using System.Data.Entity; // for using Entity functions (like AnyAsync)
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Model.VShared;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// An empty filter list turns that filter off through its Count == 0 test, so empty
        /// connectionFailureTypes, sessionSupport and desktopGroups keep every row. Rows are
        /// matched to one hour of the day unless hourToQuery equals ETrendDetails.AllDay. Matching
        /// rows come back one by one, without summing.
        /// </summary>
        private IList<FailureLogSummary> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, List<int> connectionFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            // Unlike the breakdown and count methods, granularity comes from the interval length
            // here rather than from the start date and site context.
            var granularity = Helpers.TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = Helpers.TrendHelper.GetHourToQuery(startDate, intervalLength);

            var query = Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Join(this.DatabaseContext.ConnectionFailureCategories, failureLog => failureLog.FailureCode, connectionCategory => connectionCategory.ConnectionFailureEnumValue, (failureLog, connectionCategory) => new { failureLog, connectionCategory })
                .Where(h => h.failureLog.FailureCategory == (int)FailureCategory.ConnectionFailure)
                .Where(h => h.failureLog.Granularity == granularity)
                .Where(h => h.failureLog.SummaryDate < endDate && h.failureLog.SummaryDate >= startDate)
                .Where(h => h.failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(h => connectionFailureTypes.Contains(h.connectionCategory.Category) || connectionFailureTypes.Count == 0)
                .Where(h => sessionSupport.Contains(h.failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                .Where(h => desktopGroups.Contains(h.failureLog.DesktopGroup.Id) || desktopGroups.Count == 0)
                .Select(h => h.failureLog);
            return query.ToList();
        }
        
        /// <summary>
        /// Filters and sums failures per desktop group, then left-joins the sums onto every cached
        /// active group.
        /// </summary>
        private List<DesktopGroupBreakdown> GetConnectionFailureDesktopGroupBreakdown(DateTime startDate, DateTime endDate, ConnectionFailureType connectionFailureType)
        {
            // Must run before the final join, which reads _allDesktopGroups.
            EnsureDesktopGroups();

            var granularity = Helpers.TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            var hourToQuery = Helpers.TrendHelper.GetHourToQuery(startDate);
            
            // The hour filter is skipped when granularity is below Daily.
            // ConnectionFailureType.All turns off the type match, and rows in the NotApplicable
            // category are always dropped.
            var filteredFailureLogs = Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Join(this.DatabaseContext.ConnectionFailureCategories, connectionFailure => connectionFailure.FailureCode, connectionCateogry => connectionCateogry.ConnectionFailureEnumValue, (connectionFailure, connectionCateogry) => new { connectionFailure, connectionCateogry })
                .Where(h => h.connectionFailure.FailureCategory == (int)FailureCategory.ConnectionFailure)
                .Where(h => h.connectionFailure.Granularity == granularity)
                .Where(h => (h.connectionFailure.SummaryDate >= startDate) && (h.connectionFailure.SummaryDate < endDate))
                .Where(h => h.connectionFailure.SummaryDate.Hour == hourToQuery || granularity < (int)EDatastoreGranularity.Daily)
                .Where(h => h.connectionCateogry.Category == (int)connectionFailureType || connectionFailureType == ConnectionFailureType.All)
                .Where(h => h.connectionCateogry.Category != (int)ConnectionFailureType.NotApplicable)
                .Select(h => h.connectionFailure);

            // ToList runs the grouping and FailureCount sum in the database, so the join below
            // runs in memory against the cached list.
            var counts = (from connectionFailureRecord in filteredFailureLogs
                         group connectionFailureRecord by connectionFailureRecord.DesktopGroup into connectionGroup
                         select new DesktopGroupBreakdown { DesktopGroup = new DesktopGroupDataTransfer { Id = connectionGroup.Key.Id, Name = connectionGroup.Key.Name }, Count = connectionGroup.Sum(x => x.FailureCount) }).ToList();

            // Groups with no summed failures get Count 0, and results are ordered by count
            // descending, then name: A=5, B=0, C=5 gives A, C, B.
            return (from dg in _allDesktopGroups
                    join failureCounts in counts on dg.Id equals failureCounts.DesktopGroup.Id into groupsWithData
                    from failureJoined in groupsWithData.DefaultIfEmpty()
                    orderby (failureJoined == null ? 0 : failureJoined.Count) descending, dg.Name
                    select new DesktopGroupBreakdown { DesktopGroup = dg, Count = failureJoined == null ? 0 : failureJoined.Count }).ToList();
        }        

        /// <summary>
        /// Loads the active, admin-filtered desktop groups only while the cache is null, so later
        /// calls on the same instance reuse the first list.
        /// </summary>
        private void EnsureDesktopGroups()
        {
            if (_allDesktopGroups == null)
            {
                var desktopGroups = Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.DesktopGroups)
                    .Where(dg => dg.LifecycleState == (byte)Obrotro.Monitor.Model.Enums.LifecycleState.Active)
                    .Select(dg => new DesktopGroupDataTransfer { Id = dg.Id, Name = dg.Name });
                // Materializing here keeps the cache from re-running the query each time it is
                // enumerated.
                _allDesktopGroups = desktopGroups.ToList();
            }
        }

        /// <summary>
        /// Gets total connection failure count
        /// </summary>
        public int GetConnectionFailureCount(DateTime startDate, DateTime? endDate)
        {
            // Dates are checked before any query is built.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // NotApplicable serves as the "all categories" value in the by-type count's filter.
            return GetConnectionFailureCountByType(startDate, endDate, ConnectionFailureType.NotApplicable);
        }

        /// <summary>
        /// Gets total connection failure count by type
        /// </summary>
        private int GetConnectionFailureCountByType(DateTime startDate, DateTime? endDate, ConnectionFailureType failureCode)
        {
            // The end bound comes from the nullable endDate and the granularity, through the
            // helper.
            var granularity = Helpers.TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            var queryEndDate = Helpers.TrendHelper.GetQueryEndDate(endDate, granularity);
            var hourToQuery = Helpers.TrendHelper.GetHourToQuery(startDate);

            // NotApplicable rows are always excluded, while a failureCode of NotApplicable turns
            // off the per-type match, so the total covers every other category.
            var query = Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Join(this.DatabaseContext.ConnectionFailureCategories, connectionFailure => connectionFailure.FailureCode, connectionCateogry => connectionCateogry.ConnectionFailureEnumValue, (connectionFailure, connectionCateogry) => new { connectionFailure, connectionCateogry })
                .Where(h => h.connectionFailure.FailureCategory == (int)FailureCategory.ConnectionFailure)
                .Where(h => h.connectionFailure.Granularity == granularity)
                .Where(h => h.connectionFailure.SummaryDate.Hour == hourToQuery || granularity < (int)EDatastoreGranularity.Daily)
                .Where(h => (h.connectionFailure.SummaryDate >= startDate) && (h.connectionFailure.SummaryDate < queryEndDate))
                .Where(h => h.connectionCateogry.Category != (int)ConnectionFailureType.NotApplicable)
                .Where(h => h.connectionCateogry.Category == (int)failureCode || (int)failureCode == (int)ConnectionFailureType.NotApplicable)
                .Select(h => h.connectionFailure.FailureCount);

            // DefaultIfEmpty supplies one default 0 when no rows match, so the sum comes out as 0.
            return query.DefaultIfEmpty().Sum();
        }
       
    }
}
