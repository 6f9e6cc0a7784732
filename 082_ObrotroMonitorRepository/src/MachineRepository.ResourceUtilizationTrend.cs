/*
 * Builds a trend of average CPU load, memory use and peak session count for machines over a date
 * range, or returns null when resource monitoring data is turned off. After validation it works
 * out the query window, the source granularity and an offset that aligns interval buckets to the
 * start date. It then chooses either raw per-minute rows or pre-summarized rows, and narrows them
 * by machine SIDs or by desktop groups within the delegated administrator's scope. Rows are
 * averaged per sample date, bucketed into intervals in memory, and handed to
 * TrendHelper.GroupByTimeline to build the returned timeline.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Linq.Expressions;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Repository.VShared;
    using Unity;
    using Unity.Injection;
    using Unity.Resolution;

    /// <summary>
    /// Class involved with performing operations on Machine table
    /// </summary>
    public partial class MachineRepository :
            BaseRepository
    {
        /// <summary>
        /// Get resource utilization trend data.
        /// </summary>
        /// <param name="startDate">Start date of the trend.</param>
        /// <param name="endDate">End date of the trend.</param>
        /// <param name="intervalLength">Length of each trend interval in minutes.</param>
        /// <param name="sessionSupport">Desktop group's session support mode.</param>
        /// <param name="desktopGroups">Ids of desktop group to filter by.</param>
        /// <param name="machineSids">Machine SIDs to filter by.</param>
        /// <returns>Resource utilization trend.</returns>
        public IQueryable<ResourceUtilizationTrendItem> GetResourceUtilizationTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<int> sessionSupport, Collection<Guid> desktopGroups, Collection<string> machineSids)
        {
            // Callers must handle a null result here, because when resource monitoring is disabled
            // no query is built at all.
            if (!_isResourceMonitorDataEnabled)
            {
                return null;
            }

            // Argument validations
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            // Validation runs before any query is composed, so a bad range or interval length
            // throws before the database is touched.
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // Query dates
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            // Both Where filters below use these dates as a half-open window: start inclusive, end
            // exclusive.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // If it is minute data, granularity == 1.
            int granularity = TrendHelper.GetGranularityForResourceUtilization(intervalLength);

            // This offset is subtracted from each sample date during bucketing, so interval
            // boundaries follow the start date rather than the epoch.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // With no explicit filter, the filter becomes every desktop group the delegated admin
            // can see whose session support is in sessionSupport. If none match, the list stays
            // empty and the method ends at the empty-result branch further down.
            if (desktopGroups.Count == 0 && machineSids.Count == 0)
            {
                desktopGroups =
                    new Collection<Guid>(
                        DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups)
                            .Where(dg => sessionSupport.Contains(dg.SessionSupport))
                            .Select(dg => dg.Id)
                            .ToList());
            }

            // Both sources are projected into the same shape, so the machine and group filtering
            // and the grouping below work on either.
            IQueryable<ResourceUtilizationQueryTrendData> resourceUtilizationQueryTrend = null;
            if (granularity == Granularity.GRANULARITY_MINUTE)
            {
                // Raw rows hold single samples, so their values go into the Avg fields and are
                // averaged later like one-sample summaries.
                resourceUtilizationQueryTrend =
                   DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ResourceUtilization)
                   .Where(
                       resourceUtilization =>
                       resourceUtilization.CollectedDate >= queryStartDate && resourceUtilization.CollectedDate < queryEndDate)
                   .Select(
                       resourceUtilization => new ResourceUtilizationQueryTrendData
                       {
                           Date = resourceUtilization.CollectedDate,
                           AvgPercentCpu = resourceUtilization.PercentCpu,
                           AvgUsedMemory = resourceUtilization.UsedMemory,
                           TotalMemory = resourceUtilization.TotalMemory,
                           TotalSessionCount = resourceUtilization.SessionCount,
                           MachineId = resourceUtilization.MachineId,
                           DesktopGroupId = resourceUtilization.DesktopGroupId
                       });
            }
            else
            {
                // Summary rows are limited to the computed granularity, so rows summarized at
                // other granularities in the same window are left out.
                resourceUtilizationQueryTrend =
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ResourceUtilizationSummary)
                    .Where(
                        resourceUtilization =>
                        resourceUtilization.SummaryDate >= queryStartDate && resourceUtilization.SummaryDate < queryEndDate && resourceUtilization.Granularity == granularity)
                    .Select(
                        resourceUtilization => new ResourceUtilizationQueryTrendData
                        {
                            Date = resourceUtilization.SummaryDate,
                            AvgPercentCpu = resourceUtilization.AvgPercentCpu,
                            AvgUsedMemory = resourceUtilization.AvgUsedMemory,
                            TotalMemory = resourceUtilization.AvgTotalMemory,
                            TotalSessionCount = resourceUtilization.TotalSessionCount,
                            MachineId = resourceUtilization.MachineId,
                            DesktopGroupId = resourceUtilization.DesktopGroupId
                        });
            }

            List<ResourceUtilizationTrendItem> resourceUtilizationTrend;

            // Machine SIDs take priority; when they are given, desktop groups and session support
            // only narrow which machines qualify.
            if (machineSids.Count != 0)
            {
                IEnumerable<Guid> machineGuids = null;

                var machineIdentifiers = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines).Select(machine => new
                {
                    MachineId = machine.Id,
                    MachineSid = machine.Sid,
                    DesktopGroupId = machine.DesktopGroup.Id,
                    SessionSupport = machine.DesktopGroup.SessionSupport
                });

                // An empty sessionSupport collection means no restriction on session support mode.
                if (sessionSupport.Count != 0)
                {
                    machineIdentifiers = machineIdentifiers.Where(machine => sessionSupport.Contains(machine.SessionSupport));
                }

                // An empty desktopGroups collection here means no restriction on desktop group.
                if (desktopGroups.Count != 0)
                {
                    machineIdentifiers = machineIdentifiers.Where(machine => desktopGroups.Contains(machine.DesktopGroupId));
                }

                machineIdentifiers = machineIdentifiers.Where(machine => machineSids.Contains(machine.MachineSid));

                // ToList runs the machine lookup now, so the later Contains filter tests against a
                // fixed list of ids.
                machineGuids = machineIdentifiers.Select(machine => machine.MachineId).ToList();

                // When no visible machine matches the SIDs, an empty result is returned rather
                // than letting unfiltered data through.
                if (machineGuids.Count() != 0)
                {
                    resourceUtilizationQueryTrend = resourceUtilizationQueryTrend.Where(record => machineGuids.Contains(record.MachineId));
                }
                else
                {
                    return Enumerable.Empty<ResourceUtilizationTrendItem>().AsQueryable();
                }
            }
            else if (desktopGroups.Count != 0)
            {
                // The null check comes first, so the Guid cast only sees rows that have a desktop
                // group.
                resourceUtilizationQueryTrend = resourceUtilizationQueryTrend.Where(record => record.DesktopGroupId != null && desktopGroups.Contains((Guid)record.DesktopGroupId));
            }
            else
            {
                // Reached when neither machines nor desktop groups remain to filter by.
                return Enumerable.Empty<ResourceUtilizationTrendItem>().AsQueryable();
            }

            // Group data by date
            IQueryable<IGrouping<DateTime, ResourceUtilizationQueryTrendData>> queryResourceUtilization = resourceUtilizationQueryTrend.GroupBy(
                resourceUtilization => resourceUtilization.Date);

            // The first stage runs on the query provider: per sample date it averages CPU and used
            // memory across machines, takes the maximum session count, and gives memory percent as
            // summed used memory over summed total memory. After ToList, each date is moved down
            // to its bucket start, Date minus ((Date - offset).Ticks mod interval ticks). For
            // example, with a 60-minute interval and a 15-minute offset, 10:40 becomes 10:25 after
            // the offset, leaves 25 minutes as the remainder, and lands in the 10:15 bucket. Each
            // bucket then takes an unweighted average of the per-date values, truncated by the int
            // and long casts, and the maximum session count.
            resourceUtilizationTrend = queryResourceUtilization.Select(
                resourceUtilizationGroup => new
                {
                    Date = resourceUtilizationGroup.Key,
                    MemoryUtilizationInBytes = resourceUtilizationGroup.Average(data => data.AvgUsedMemory),
                    ProcessorLoad = resourceUtilizationGroup.Average(data => data.AvgPercentCpu),
                    TotalSessionCount = resourceUtilizationGroup.Max(data => data.TotalSessionCount),
                    MemoryUtilizationInPercentage = ((resourceUtilizationGroup.Sum(data => data.AvgUsedMemory) * 100.0) / resourceUtilizationGroup.Sum(data => data.TotalMemory)),
                }).ToList().GroupBy(trendData =>
                                        trendData.Date.AddTicks((trendData.Date.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1))
                .Select(trendDataGroup => new ResourceUtilizationTrendItem
                {
                    Date = trendDataGroup.Key,
                    MemoryUtilizationInBytes = (long)trendDataGroup.Average(data => data.MemoryUtilizationInBytes),
                    MemoryUtilizationInPercentage = (int)trendDataGroup.Average(data => data.MemoryUtilizationInPercentage),
                    ProcessorLoad = (int)trendDataGroup.Average(data => data.ProcessorLoad),
                    TotalSessionCount = trendDataGroup.Max(data => data.TotalSessionCount),
                }).ToList();

            // When data exists, the end date becomes the latest bucket start; otherwise the
            // caller's endDate, which may be null, is kept.
            endDate = resourceUtilizationTrend.Count != 0 ? resourceUtilizationTrend.Max(x => x.Date) : endDate;

            // The bucketed items, start date and adjusted end date go to TrendHelper together with
            // the task logs and the orphaned-session summarization task, and its result is what
            // the caller receives.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, resourceUtilizationTrend, false, DatabaseContext.TaskLogs, DataManagementTask.SummarizeOrphanedSessions, DatabaseContext.VirtualSiteContext);
        }
    }
}
