/*
 * Turns desktop usage summary tables into usage figures for delivery groups and machines, and
 * supplies the per-group session figures that the session summary combines. Rows of the desktop-OS
 * and server-OS summary tables are filtered by date range, granularity, summary hour and scope,
 * then projected into one shared row shape. That shape feeds a single whole-range total or a
 * sorted, paged list with one item per group. Both outputs count instances the same way: the
 * launches plus the instances already running in each group's earliest row. The remaining helpers
 * compute session averages, peaks and bucket offsets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Dynamic.Core;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The summary helpers that the desktop usage, session summary and logon breakdown queries of this repository
    /// call.
    /// </summary>
    public partial class SessionRepository
    {
        /// <summary>
        /// One desktop summary row of either OS kind, reduced to what the usage figures read.
        /// </summary>
        private class DesktopSummaryRow
        {
            public DateTime SummaryDate { get; set; }
            public Guid DesktopGroupId { get; set; }
            /// <summary>
            /// Used as part of the grouping key in the per-group usage list, together with the
            /// group id.
            /// </summary>
            public string DeliveryGroupName { get; set; }
            public int PeakConcurrentInstanceCount { get; set; }
            public double TotalUsageDuration { get; set; }
            public int TotalLaunchesCount { get; set; }
            /// <summary>
            /// Only the value on each group's earliest row is read; later rows' values are ignored.
            /// </summary>
            public int StartingInstanceCount { get; set; }
        }

        /// <summary>
        /// The date range is half-open, [queryStartDate, queryEndDate). At daily or coarser
        /// granularity, only rows stamped at hourToQuery are kept.
        /// </summary>
        private IQueryable<DesktopSummaryRow> DesktopOSSummaryRows(Collection<Guid> desktopGroupsFilter, Collection<DesktopType> desktopTypeFilter, DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery)
        {
            // A null result means rows are not filtered on remote PC at all. Otherwise a group's
            // IsRemotePC, with null read as false, must equal the returned value.
            var remotePC = IsRemotePCEnabled(desktopTypeFilter);
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopOSDesktopSummaries)
                .Where(s => s.SummaryDate >= queryStartDate && s.SummaryDate < queryEndDate && s.Granularity == granularity)
                .Where(s => s.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                .Where(s => desktopGroupsFilter.Contains(s.DesktopGroupId) || desktopGroupsFilter.Count == 0)
                .Where(s => remotePC == null || (s.DesktopGroup.IsRemotePC ?? false) == remotePC.Value)
                .Select(s => new DesktopSummaryRow
                {
                    SummaryDate = s.SummaryDate,
                    DesktopGroupId = s.DesktopGroupId,
                    DeliveryGroupName = s.DesktopGroup.Name,
                    PeakConcurrentInstanceCount = s.PeakConcurrentInstanceCount,
                    TotalUsageDuration = s.TotalUsageDuration,
                    TotalLaunchesCount = s.TotalLaunchesCount,
                    StartingInstanceCount = s.StartingInstanceCount
                });
        }

        /// <summary>
        /// An empty group or machine filter matches every group or machine.
        /// </summary>
        private IQueryable<DesktopSummaryRow> ServerOSSummaryRows(Collection<Guid> desktopGroupsFilter, Collection<Guid> machineFilter, DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery)
        {
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ServerOSDesktopSummaries)
                .Where(s => s.SummaryDate >= queryStartDate && s.SummaryDate < queryEndDate && s.Granularity == granularity)
                .Where(s => s.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                .Where(s => desktopGroupsFilter.Contains(s.DesktopGroupId) || desktopGroupsFilter.Count == 0)
                .Where(s => machineFilter.Contains(s.MachineId) || machineFilter.Count == 0)
                .Select(s => new DesktopSummaryRow
                {
                    SummaryDate = s.SummaryDate,
                    DesktopGroupId = s.DesktopGroupId,
                    DeliveryGroupName = s.DesktopGroup.Name,
                    PeakConcurrentInstanceCount = s.PeakConcurrentInstanceCount,
                    TotalUsageDuration = s.TotalUsageDuration,
                    TotalLaunchesCount = s.TotalLaunchesCount,
                    StartingInstanceCount = s.StartingInstanceCount
                });
        }

        private DesktopUsageSummary GetDeliveryGroupBasedUsageSummaryForDesktopOS(Collection<Guid> desktopGroupsFilter, Collection<DesktopType> desktopTypeFilter, DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery)
        {
            // An empty machine filter is passed, so distinct users are counted over all machines
            // of the matching groups.
            return GetDesktopUsageSummary(DesktopOSSummaryRows(desktopGroupsFilter, desktopTypeFilter, queryStartDate, queryEndDate, granularity, hourToQuery), desktopGroupsFilter, new Collection<Guid>(), queryStartDate, queryEndDate);
        }

        private DesktopUsageSummary GetDeliveryGroupBasedOrMachineBasedUsageSummaryForServerOS(Collection<Guid> desktopGroupsFilter, Collection<Guid> machineFilter, DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery)
        {
            return GetDesktopUsageSummary(ServerOSSummaryRows(desktopGroupsFilter, machineFilter, queryStartDate, queryEndDate, granularity, hourToQuery), desktopGroupsFilter, machineFilter, queryStartDate, queryEndDate);
        }

        private IQueryable<DesktopUsage> GetDeliveryGroupBasedUsageForDesktopOS(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroupsFilter, Collection<DesktopType> desktopTypeFilter, int granularity, int hourToQuery, string sortFilter, int offset, int count)
        {
            return GetDesktopUsage(DesktopOSSummaryRows(desktopGroupsFilter, desktopTypeFilter, queryStartDate, queryEndDate, granularity, hourToQuery), sortFilter, offset, count);
        }

        private IQueryable<DesktopUsage> GetDeliveryGroupBasedUsageForServerOS(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroupsFilter, int granularity, int hourToQuery, string sortFilter, int offset, int count)
        {
            // An empty machine filter is passed, so rows for every machine of the matching groups
            // are included.
            return GetDesktopUsage(ServerOSSummaryRows(desktopGroupsFilter, new Collection<Guid>(), queryStartDate, queryEndDate, granularity, hourToQuery), sortFilter, offset, count);
        }

        /// <summary>
        /// Totals the rows as the application usage summary does: instances are the launches plus the instances
        /// already running in each group's first row, the peak is the highest sum of one summary time, and the
        /// users are those of the sessions on the groups' machines (only the filtered machines, when any are given) that
        /// overlap the range.
        /// </summary>
        private DesktopUsageSummary GetDesktopUsageSummary(IQueryable<DesktopSummaryRow> rows, Collection<Guid> desktopGroupsFilter, Collection<Guid> machineFilter, DateTime queryStartDate, DateTime queryEndDate)
        {
            // Materialised once because the rows are read by several separate aggregates below.
            var rowList = rows.ToList();
            // For example, if a group has rows at 08:00 with 3 starting instances and at 09:00
            // with 5, only 3 counts toward its total.
            var startingInstances = rowList.GroupBy(r => r.DesktopGroupId).Sum(g => g.OrderBy(r => r.SummaryDate).First().StartingInstanceCount);
            var launches = rowList.Sum(r => r.TotalLaunchesCount);
            // The summed usage duration is divided by SECONDS_PER_HOUR to give hours.
            var hours = rowList.Sum(r => r.TotalUsageDuration) / SECONDS_PER_HOUR;
            // Counted in the database: distinct non-null user ids of sessions overlapping the
            // range on machines that belong to a delivery group.
            var distinctUsers = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                .Where(s => s.StartDate < queryEndDate && (s.EndDate == null || s.EndDate > queryStartDate) && s.UserId != null)
                .Where(s => s.Machine.DesktopGroupId != null && (desktopGroupsFilter.Contains(s.Machine.DesktopGroupId.Value) || desktopGroupsFilter.Count == 0))
                .Where(s => machineFilter.Contains(s.MachineId.Value) || machineFilter.Count == 0)
                .Select(s => s.UserId.Value)
                .Distinct()
                .Count();

            // With no rows, the peak falls back to 0 through DefaultIfEmpty and the average to 0.
            // A zero user count is returned as null.
            return new DesktopUsageSummary
            {
                DesktopUsageCount = rowList.Select(r => r.DesktopGroupId).Distinct().Count(),
                PeakConcurrentDesktopInstances = rowList.GroupBy(r => r.SummaryDate).Select(g => g.Sum(r => r.PeakConcurrentInstanceCount)).DefaultIfEmpty(0).Max(),
                TotalDesktopLaunches = launches,
                TotalDesktopInstances = launches + startingInstances,
                DesktopUsageDurationInHours = hours,
                AverageDesktopUsageInHours = launches + startingInstances > 0 ? hours / (launches + startingInstances) : 0,
                DistinctUsers = distinctUsers > 0 ? distinctUsers : null
            };
        }

        /// <summary>
        /// One usage item per delivery group, sorted by the Dynamic LINQ sort clause and paged.
        /// </summary>
        private static IQueryable<DesktopUsage> GetDesktopUsage(IQueryable<DesktopSummaryRow> rows, string sortFilter, int offset, int count)
        {
            // Grouped in memory by id and name, so each group yields exactly one usage item.
            var usage = rows.ToList()
                .GroupBy(r => new { r.DesktopGroupId, r.DeliveryGroupName })
                .Select(g =>
                {
                    var launches = g.Sum(r => r.TotalLaunchesCount);
                    // For example, 7 launches plus 2 instances already running in the earliest row
                    // give 9 instances.
                    var instances = launches + g.OrderBy(r => r.SummaryDate).First().StartingInstanceCount;
                    var hours = g.Sum(r => r.TotalUsageDuration) / SECONDS_PER_HOUR;
                    return new DesktopUsage
                    {
                        DeliveryGroupId = g.Key.DesktopGroupId,
                        DeliveryGroupName = g.Key.DeliveryGroupName,
                        PeakConcurrentDesktopInstances = g.GroupBy(r => r.SummaryDate).Max(d => d.Sum(r => r.PeakConcurrentInstanceCount)),
                        TotalDesktopLaunches = launches,
                        TotalDesktopInstances = instances,
                        DesktopUsageDurationInHours = hours,
                        AverageDesktopUsageInHours = instances > 0 ? hours / instances : 0
                    };
                })
                .AsQueryable();

            // A blank sort clause leaves the items in grouping order.
            if (!string.IsNullOrWhiteSpace(sortFilter))
            {
                // The clause is parsed by Dynamic LINQ and applied to the in-memory items.
                usage = usage.OrderBy(sortFilter);
            }

            // Paging happens after sorting, so offset and count select from the sorted order.
            return usage.Skip(offset).Take(count);
        }

        /// <summary>
        /// Average and peak of the counted session states over the summary rows of one desktop group.
        /// </summary>
        private static SessionSummary GetConcurrentSessionSummary(IGrouping<dynamic, dynamic> summaries, bool includeConnected, bool includeDisconnected)
        {
            // For example, a row with 3 connected and 2 disconnected sessions counts 5 when both
            // states are included, and 3 when only connected sessions are.
            Func<dynamic, int> countedSessions = c => (includeConnected ? (int)c.ConnectedSessionCount : 0) + (includeDisconnected ? (int)c.DisconnectedSessionCount : 0);
            return new SessionSummary
            {
                AverageUserCount = summaries.Average(countedSessions),
                PeakUserCount = summaries.Max(countedSessions),
                DesktopGroup = new DesktopGroupDataTransfer { Id = (Guid)summaries.Key }
            };
        }

        /// <summary>
        /// The mean number of sessions running at once: the seconds of the group's sessions over the seconds of the
        /// queried days.
        /// </summary>
        private static SessionSummary GetTotalDurationSummary(Guid desktopGroupId, IEnumerable<dynamic> sessions, double numOfDays)
        {
            return new SessionSummary
            {
                AverageSessionCount = sessions.Sum(s => (int?)s.Duration ?? 0) / (numOfDays * 1440 * 60),
                DesktopGroup = new DesktopGroupDataTransfer { Id = desktopGroupId }
            };
        }

        /// <summary>
        /// The length, in minutes, of the buckets of a granularity (the granularities are minute counts).
        /// </summary>
        private static int GetGranularityLength(int granularity)
        {
            // The granularity value already is the bucket length in minutes, so it is returned
            // unchanged.
            return granularity;
        }

        /// <summary>
        /// The local time zone's UTC offset within one bucket, so that buckets start on local boundaries (with hourly
        /// buckets and a +5:30 zone, 30 minutes).
        /// </summary>
        private static TimeSpan GetGranularityOffset(int granularity)
        {
            // The C# remainder keeps the offset's sign. With hourly buckets, +5:30 gives 30
            // minutes, -3:30 gives -30 minutes and -5:00 gives 0. The offset is read for the
            // current instant, not for the dates being queried.
            return TimeSpan.FromTicks(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).Ticks % TimeSpan.FromMinutes(GetGranularityLength(granularity)).Ticks);
        }
    }
}
