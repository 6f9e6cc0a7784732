/*
 * Builds a per-machine resource utilization report for a date range. Depending on the interval
 * length, it reads either raw samples or pre-aggregated summaries, narrows them by session
 * support, desktop groups or machine SIDs, and reduces each machine's rows to averages and peaks.
 * It then joins machine SIDs and names, sorts and pages in the database, and finally attaches
 * warning and critical alert counts from GetActiveNotificationsByMachine in memory. Every table
 * read passes through DelegatedAdminHelper.Filter with _delegatedAdminUser.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Globalization;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.WorkspaceAnalytics.Common;
using System.Dynamic;
using System.Linq.Dynamic.Core;
using Newtonsoft.Json;
using System.Threading;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Querys the machine usage summary data
        /// </summary>
        ///
        /// <returns>
        /// The query containing the machine usage summary data
        /// </returns>
        public IQueryable<ResourceUtilizationData> GetResourceUtilizationByMachine(DateTime startDate, DateTime? endDate, int intervalLength, Collection<int> sessionSupport, Collection<Guid> desktopGroups, Collection<string> machineSids, string sortField, string sortOrder, int offset, int count)
        {
            // Callers must handle a null result here, which is distinct from the empty query
            // returned further down.
            if (_isResourceMonitorDataEnabled == false)
                return null;

            // The sort field is parsed case-insensitively, so an unknown name makes Enum.Parse
            // throw. An empty field or NONE falls back to MachineName.
            ResourceUsageSortBy sortBy = string.IsNullOrEmpty(sortField) ? ResourceUsageSortBy.MachineName : (ResourceUsageSortBy)Enum.Parse(typeof(ResourceUsageSortBy), sortField, true);
            sortBy = sortBy == ResourceUsageSortBy.NONE ? ResourceUsageSortBy.MachineName : sortBy;

            SortOrderType sortDirection = string.IsNullOrEmpty(sortOrder) ? SortOrderType.ASC : (SortOrderType)Enum.Parse(typeof(SortOrderType), sortOrder, true);

            // Produces a Dynamic LINQ expression such as "MachineName ASC" for OrderBy(string)
            // below, so each sort enum name must match a property of ResourceUtilizationData.
            var sortStr = string.Format(CultureInfo.InvariantCulture, "{0} {1}", sortBy, sortDirection.ToString());

            // Validation runs before any query is composed.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The window and granularity both come from intervalLength. The filters below treat
            // the window as start-inclusive and end-exclusive.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularityForResourceUtilization(intervalLength);

            IQueryable<ResourceUtilizationQueryData> aggregatedUtilization = null;
            // At minute granularity, raw samples are read, so one PercentCpu or UsedMemory value
            // fills both the average and peak slots. Otherwise, summary rows of the matching
            // granularity supply their own averages and peaks. Both branches yield the same shape
            // for the grouping below.
            if (granularity == Granularity.GRANULARITY_MINUTE)
            {
                aggregatedUtilization = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ResourceUtilization)
                .Where(summary => summary.CollectedDate >= queryStartDate && summary.CollectedDate < queryEndDate)
                .Select(summary => new ResourceUtilizationQueryData
                {
                    MachineId = summary.MachineId,
                    DesktopGroupId = summary.DesktopGroupId,
                    AverageProcessorLoad = summary.PercentCpu,
                    ProcessorLoadPeak = summary.PercentCpu,
                    AverageMemoryUtilization = summary.UsedMemory,
                    MemoryUtilizationPeak = summary.UsedMemory,
                    TotalSessionCount = summary.SessionCount
                });
            }
            else
            {
                aggregatedUtilization = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ResourceUtilizationSummary)
                .Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate < queryEndDate && summary.Granularity == granularity)
                .Select(summary => new ResourceUtilizationQueryData
                {
                    MachineId = summary.MachineId,
                    DesktopGroupId = summary.DesktopGroupId,
                    AverageProcessorLoad = summary.AvgPercentCpu,
                    ProcessorLoadPeak = summary.PeakPercentCpu,
                    AverageMemoryUtilization = summary.AvgUsedMemory,
                    MemoryUtilizationPeak = summary.PeakUsedMemory,
                    TotalSessionCount = summary.TotalSessionCount
                });
            }

            // Only the columns needed for SID filtering and the final join are projected.
            var machines = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines).Select(machine => new
            {
                machine.Id,
                machine.Sid,
                machine.Name,
                machine.DesktopGroupId
            });

            // With no group or SID filter, rows are kept when their desktop group's SessionSupport
            // is in sessionSupport. SIDs narrow the machine list instead, and groups alone narrow
            // the utilization rows.
            if (!desktopGroups.Any() && !machineSids.Any())
            {
                // This is an inner join on the nullable group id, so rows without a DesktopGroupId
                // are dropped.
                aggregatedUtilization = aggregatedUtilization
                .Join(
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups),
                    ru => ru.DesktopGroupId,
                    dg => (Guid?)dg.Id,
                    (ru, dg) => new { ru, dg })
                .Where(x => sessionSupport.Contains(x.dg.SessionSupport))
                .Select(x => x.ru);
            }
            else if (machineSids.Any())
            {
                // In this case, the group filter uses the machine's current DesktopGroupId. The
                // groups-only case below uses the DesktopGroupId recorded on each utilization row.
                machines = machines.Where(record => machineSids.Contains(record.Sid));
                if (desktopGroups.Any()) 
                { 
                    machines = machines.Where(record => record.DesktopGroupId.HasValue && desktopGroups.Contains(record.DesktopGroupId.Value)); 
                }
            }
            else if (desktopGroups.Any())
            {
                aggregatedUtilization = aggregatedUtilization.Where(record => record.DesktopGroupId.HasValue && desktopGroups.Contains(record.DesktopGroupId.Value));
            }
            else
            {
                return Enumerable.Empty<ResourceUtilizationData>().AsQueryable();
            }

            // Averages are unweighted means of the rows, peaks are maxima, and TotalSessionCount
            // takes the largest row value rather than a sum. For example, two hourly rows with
            // average CPU 20 and 40 and peaks 50 and 90 yield 30 and 90.
            var queryableMachine = aggregatedUtilization.GroupBy(summary => summary.MachineId)
            .Select(machineGroup => new
            {
                MachineId = machineGroup.Key,
                AverageProcessorLoad = machineGroup.Average(x => x.AverageProcessorLoad),
                ProcessorLoadPeak = machineGroup.Max(x => x.ProcessorLoadPeak),
                AverageMemoryUtilization = machineGroup.Average(x => x.AverageMemoryUtilization),
                MemoryUtilizationPeak = machineGroup.Max(x => x.MemoryUtilizationPeak),
                TotalSessionCount = machineGroup.Max(x => x.TotalSessionCount)
            });

            // The inner join drops machines with no rows in the window. It also replaces the
            // internal id with the machine's Sid, which the alert lookup matches on. The casts
            // narrow the aggregates to integer types.
            var joinedResult = machines
                    .Join(queryableMachine,
                    machine => machine.Id, data => data.MachineId,
                    (machine, data) => new ResourceUtilizationData
                    {
                        MachineId = machine.Sid,
                        MachineName = machine.Name,
                        AverageMemoryUtilization = (long)data.AverageMemoryUtilization,
                        ProcessorLoadPeak = (int)data.ProcessorLoadPeak,
                        AverageProcessorLoad = (int)data.AverageProcessorLoad,
                        MemoryUtilizationPeak = (long)data.MemoryUtilizationPeak,
                        TotalSessionCount = (int)data.TotalSessionCount,
                    });

            // Sorting and paging are composed before materialization, so they run in the database.
            // The lambda overloads of Skip and Take let Entity Framework send offset and count as
            // parameters.
            var utilizationResult = joinedResult.OrderBy(sortStr).Skip(() => offset).Take(() => count);

            // Executing the query here means only the current page's SIDs are passed to the alert
            // lookup.
            var collectionOfResourceUtilizationData = utilizationResult.ToList();
            var machineIdsToFindAlerts = collectionOfResourceUtilizationData.Select(machine => machine.MachineId).AsQueryable();
            var resourceAlerts = GetActiveNotificationsByMachine(machineIdsToFindAlerts);

            // When the alert lookup returns null, the page is returned without alert counts set.
            if (resourceAlerts != null)
            {
                // This is a left outer join in memory, so a machine with no notification entry
                // gets 0 warning and 0 critical alerts. A SID with several entries would appear
                // once per entry.
                var resourceUtilizationDataWithAlerts = from summary in collectionOfResourceUtilizationData
                                                        join notifications in resourceAlerts on summary.MachineId equals notifications.MachineId into notificationOnMachine
                                                        from notificationResults in notificationOnMachine.DefaultIfEmpty()
                                                        select new ResourceUtilizationData
                                                            {
                                                                MachineId = summary.MachineId,
                                                                MachineName = summary.MachineName,
                                                                AverageProcessorLoad = summary.AverageProcessorLoad,
                                                                ProcessorLoadPeak = summary.ProcessorLoadPeak,
                                                                AverageMemoryUtilization = summary.AverageMemoryUtilization,
                                                                MemoryUtilizationPeak = summary.MemoryUtilizationPeak,
                                                                TotalSessionCount = summary.TotalSessionCount,
                                                                WarningAlerts = notificationResults != null ? notificationResults.WarningAlerts : 0,
                                                                CriticalAlerts = notificationResults != null ? notificationResults.CriticalAlerts : 0
                                                            };

                // The list is materialized first, so further operators on the returned queryable
                // run in memory, not against the database.
                return resourceUtilizationDataWithAlerts.ToList().AsQueryable();                 
            }
            return collectionOfResourceUtilizationData.AsQueryable();
        }
    }
}
