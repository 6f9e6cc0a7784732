/*
 * Answers desktop usage queries for SessionRepository: a trend of peak concurrent instance counts,
 * a usage summary and a per-delivery-group usage listing. Each public method first checks
 * _isDesktopUsageDataEnabled and requires exactly one session support value, returning null
 * otherwise. It then validates dates and turns the requested interval into query bounds, a summary
 * granularity and an hour of day through TrendHelper. Finally it splits into a single-session
 * (desktop OS) path or a multi-session (server OS) path. An empty filter collection means no
 * filtering on that field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Common;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Obrotro.WorkspaceAnalytics.CasEventHubClient;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Builds the trend in three stages: a database query sums PeakConcurrentInstanceCount per
        /// summary timestamp, the rows are bucketed in memory into intervalLength-minute slots, and
        /// TrendHelper.GroupByTimeline lays the buckets onto the requested timeline.
        /// </summary>
        public IQueryable<TrendItem> GetDesktopUsageCountTrend(
            DateTime startDate,
            DateTime? endDate,
            Collection<int> sessionSupportFilter,
            Collection<Guid> desktopGroupsFilter,
            Collection<DesktopType> desktopTypeFilter,
            Collection<Guid> machineFilter,
            int intervalLength)
        {
            //Check if DesktopUsage data supported
            if (!_isDesktopUsageDataEnabled ||
                (sessionSupportFilter.Count() != 1 || (sessionSupportFilter.Contains((int)SessionSupport.MultiSession) && desktopTypeFilter.Count() > 0
                                                     || (sessionSupportFilter.Contains((int)SessionSupport.SingleSession) && machineFilter.Count() > 0)
                                                    )
                )
            )
            {
                // Null marks an unsupported filter combination, not an empty trend. The
                // combinations are more than one session support value, multi-session with a
                // desktop type filter, and single-session with a machine filter.
                return null;
            }

            //Validate start and end dates

            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            //Validate intervalLength
            ValidationHelper.ValidateIntervalLength(intervalLength);
            //Validate number of intervals
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            //Update query start and end times based on the selected interval length.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            // The query range is half-open: rows are taken when SummaryDate >= queryStartDate and
            // SummaryDate < queryEndDate.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            //Read hour from start date if there is a day interval
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // Used in the in-memory bucketing below to shift the bucket boundaries so they line up
            // with the requested start.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            
            IQueryable<TrendItem> peakConcurrentInstanceCountQueryable = null;
            List<TrendItem> trendItems;

            if (sessionSupportFilter.Contains((int)SessionSupport.SingleSession))
            {
                // Null means Remote PC status is not filtered; true or false keeps only groups
                // whose IsRemotePC matches.
                bool? IsRemotePC = IsRemotePCEnabled(desktopTypeFilter);

                // The join with DesktopGroups is needed only to read IsRemotePC for the filter
                // below. Rows are first narrowed to what the delegated admin user may see.
                var peakConcurrentInstanceCountsForDesktopOS = (from desktopOSSummary in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopOSDesktopSummaries)
                                                                join desktopGroup in DatabaseContext.DesktopGroups
                                                                on desktopOSSummary.DesktopGroupId equals desktopGroup.Id
                                                                where desktopOSSummary.SummaryDate < queryEndDate && desktopOSSummary.SummaryDate >= queryStartDate
                                                                      && desktopOSSummary.Granularity == granularity
                                                                select new { desktopOSSummary.DesktopGroupId, desktopOSSummary.SummaryDate, desktopOSSummary.PeakConcurrentInstanceCount, desktopGroup.IsRemotePC });
                // For day intervals only summaries stamped at the start date's hour are kept, so
                // each day contributes one hour's rows instead of all 24.
                if (hourToQuery != (int)ETrendDetails.AllDay)
                {
                    peakConcurrentInstanceCountsForDesktopOS = peakConcurrentInstanceCountsForDesktopOS.Where(OSsummary => OSsummary.SummaryDate.Hour == hourToQuery);
                }
                // For Delivery Group filter
                if (desktopGroupsFilter.Count() != 0)
                {
                    // Only applied when groups were given; an empty collection keeps every
                    // delivery group.
                    peakConcurrentInstanceCountsForDesktopOS = peakConcurrentInstanceCountsForDesktopOS.Where(OSsummary => desktopGroupsFilter.Contains(OSsummary.DesktopGroupId));
                }
                // For PC Cluster filter
                if (IsRemotePC != null)
                {
                    peakConcurrentInstanceCountsForDesktopOS = peakConcurrentInstanceCountsForDesktopOS.Where(OSsummary => OSsummary.IsRemotePC == IsRemotePC);
                }
                // Adds the peaks of all remaining delivery groups that share a SummaryDate, giving
                // one total per timestamp.
                peakConcurrentInstanceCountQueryable = peakConcurrentInstanceCountsForDesktopOS.GroupBy(summary => summary.SummaryDate,
                    summary => summary.PeakConcurrentInstanceCount,
                    (date, desktopOSPeakConcurrentInstanceSummary) => new TrendItem()
                    {
                        Date = date,
                        Value = desktopOSPeakConcurrentInstanceSummary.Sum()
                    }
                );
            }
            else if (sessionSupportFilter.Contains((int)SessionSupport.MultiSession))
            {
                // The server OS path needs no join. It does not use the desktop type filter, and
                // the gate above already rejects that filter for multi-session requests.
                var peakConncurrentInstanceCountsForServerOS = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ServerOSDesktopSummaries)
                                                           .Where(serverOSSummary => serverOSSummary.SummaryDate < queryEndDate && serverOSSummary.SummaryDate >= queryStartDate)
                                                           .Where(serverOSSummary => serverOSSummary.Granularity == granularity);

                var summaryDbType = peakConncurrentInstanceCountsForServerOS.Select(serverOSSummary => new
                {
                    serverOSSummary.DesktopGroupId,
                    serverOSSummary.MachineId,
                    serverOSSummary.SummaryDate,
                    serverOSSummary.PeakConcurrentInstanceCount,
                });

                if (hourToQuery != (int)ETrendDetails.AllDay)
                {
                    summaryDbType = summaryDbType.Where(OSsummary => OSsummary.SummaryDate.Hour == hourToQuery);
                }

                if (desktopGroupsFilter.Count() != 0)
                {
                    summaryDbType = summaryDbType.Where(OSsummary => desktopGroupsFilter.Contains(OSsummary.DesktopGroupId));
                }

                if (machineFilter.Count() != 0)
                {
                    // The machine filter is applied only on this path, because single-session
                    // requests with machines are rejected at the gate.
                    summaryDbType = summaryDbType.Where(OSsummary => machineFilter.Contains(OSsummary.MachineId));
                }

                // As in the desktop OS branch, the peaks of every group and machine with the same
                // timestamp are summed into one TrendItem.
                peakConcurrentInstanceCountQueryable = summaryDbType.GroupBy(serverOSSummary => serverOSSummary.SummaryDate,
                    serverOSSummary => serverOSSummary.PeakConcurrentInstanceCount,
                    (date, serverOSPeakConcurrentInstanceSummary) => new TrendItem()
                    {
                        Date = date,
                        Value = serverOSPeakConcurrentInstanceSummary.Sum()
                    }).AsQueryable();
            }

            // After the query runs, seconds are dropped from each date. Each date is then moved
            // back by the remainder of (date minus offset) divided by the interval length. For
            // example, with a 60-minute interval whose boundaries fall at quarter past, 10:47 has
            // a remainder of 32 minutes and lands in the 10:15 bucket. Max, not Sum, is taken per
            // bucket so the value stays a peak instead of adding overlapping timestamps together.
            trendItems = peakConcurrentInstanceCountQueryable.ToList()
                .Select(x => new { Date = new DateTime(x.Date.Year, x.Date.Month, x.Date.Day, x.Date.Hour, x.Date.Minute, 0), PeakConcurrentInstanceCount = x.Value })
                .ToList()
                .GroupBy(
                    sessionCount => sessionCount.Date.AddTicks(-(sessionCount.Date.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute))))
                .Select(
                    sessionCountGroup => new TrendItem()
                    {
                        Date = sessionCountGroup.Key,
                        Value = sessionCountGroup.Max(sc => sc.PeakConcurrentInstanceCount)
                    }).ToList();

            // Passes the task log and the 16-minute trend processing task so TrendHelper can shape
            // the timeline between startDate and endDate, not only the buckets that had data.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trendItems, false, DatabaseContext.TaskLogs, DataManagementTask.TrendProcessing_Every16Minutes, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Uses the same gate and query bounds as the trend method, but only checks the dates;
        /// intervalLength and the number of intervals are not validated here. The summary is built
        /// by one of two class helpers.
        /// </summary>
        public DesktopUsageSummary GetDesktopUsageSummary(
            DateTime startDate,
            DateTime? endDate,
            Collection<int> sessionSupportFilter,
            Collection<Guid> desktopGroupsFilter,
            Collection<DesktopType> desktopTypeFilter,
            Collection<Guid> machineFilter,
            int intervalLength)
        {
            //Check if DesktopUsage data supported
            if (!_isDesktopUsageDataEnabled ||
                (sessionSupportFilter.Count() != 1 || (sessionSupportFilter.Contains((int)SessionSupport.MultiSession) && desktopTypeFilter.Count() > 0
                                                     || (sessionSupportFilter.Contains((int)SessionSupport.SingleSession) && machineFilter.Count() > 0)
                                                    )
                )
            )
            {
                // Same null meaning as in the trend method: the filter combination is unsupported.
                return null;
            }
            //Validate start and end dates
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            //Update query start/end times based on interval length
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            // These bounds, the granularity and the hour are handed to the helpers below, which do
            // the filtering.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            //Read hour from start date if there is a day interval
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // Only one session support value can reach this point, because of the check above.
            // Multi-session handling does not take the desktop type filter, and machine filters
            // are rejected before this point for single-session requests only.
            if (sessionSupportFilter.Contains((int)SessionSupport.SingleSession))
            {
                // The desktop OS summary takes the desktop type filter but no machine filter.
                return GetDeliveryGroupBasedUsageSummaryForDesktopOS(desktopGroupsFilter, desktopTypeFilter, queryStartDate, queryEndDate, granularity, hourToQuery);
            }

            // This line is reached for any single value other than SingleSession. The server OS
            // summary takes the machine filter instead of the desktop type filter.
            return GetDeliveryGroupBasedOrMachineBasedUsageSummaryForServerOS(desktopGroupsFilter, machineFilter, queryStartDate, queryEndDate, granularity, hourToQuery);

        }

        /// <summary>
        /// Returns a per-delivery-group usage query. sortFilter, offset and count are passed on
        /// unchanged to the chosen helper for sorting and paging. There is no machine filter, so
        /// the gate has no machine check.
        /// </summary>
        public IQueryable<DesktopUsage> GetDesktopUsage(
            DateTime startDate,
            DateTime? endDate,
            Collection<int> sessionSupportFilter,
            Collection<Guid> desktopGroupsFilter,
            Collection<DesktopType> desktopTypeFilter,
            int intervalLength,
            string sortFilter,
            int offset,
            int count)
        {
            // Rejects the request unless exactly one session support value is given. Multi-session
            // requests that carry a desktop type filter are also rejected.
            if (!_isDesktopUsageDataEnabled || sessionSupportFilter.Count() != 1 || (sessionSupportFilter.Contains((int)SessionSupport.MultiSession) && desktopTypeFilter.Count() > 0))
            {
                return null;
            }
            // Only the dates are validated here; intervalLength goes straight to TrendHelper.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            IQueryable<DesktopUsage> desktopUsageQuery = null;
            //1: DesktopOS 2:ServerOS
            if (sessionSupportFilter.Contains((int)SessionSupport.SingleSession))
            {
                desktopUsageQuery = GetDeliveryGroupBasedUsageForDesktopOS(queryStartDate, queryEndDate, desktopGroupsFilter, desktopTypeFilter, granularity, hourToQuery, sortFilter, offset, count);
            }
            else if (sessionSupportFilter.Contains((int)SessionSupport.MultiSession))
            {
                // The desktop type filter is not passed on, because the gate already rejects it
                // for multi-session requests.
                desktopUsageQuery = GetDeliveryGroupBasedUsageForServerOS(queryStartDate, queryEndDate, desktopGroupsFilter, granularity, hourToQuery, sortFilter, offset, count);
            }
            // Stays null if the single session support value is neither SingleSession nor
            // MultiSession.
            return desktopUsageQuery;
        }

        /// <summary>
        /// Adds up the numeric values of the selected desktop types. A total of 1 gives false and a
        /// total of 2 gives true. Any other total gives null, so an empty filter (sum 0) applies no
        /// Remote PC restriction. Duplicates count too: two entries whose value is 1 add up to 2
        /// and give true.
        /// </summary>
        private static bool? IsRemotePCEnabled(Collection<DesktopType> desktopTypeFilter)
        {
            int sum = desktopTypeFilter.Sum(x => (int)x);
            switch (sum)
            {
                case 1:
                    return false;
                case 2:
                    return true;
                default:
                    return null;
            }
        }
    }
}
