/*
 * Builds two time-series trends for machines by reading metric rows through
 * DelegatedAdminHelper.Filter and aggregating them per timestamp. The disk trend picks raw hourly
 * metrics or summary rows by granularity, keeps only machines matching the session-support,
 * desktop-group and SID filters, and averages IOPS and latency per timestamp. It then buckets
 * those results into intervalLength-minute slots in memory. The machine-usage trend sums
 * powered-on, registered and maintenance counts from machine summaries per date. Both validate
 * inputs first and hand their rows, with the last date that has data, to
 * TrendHelper.GroupByTimeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// gets the disk utilization trend data aggregated into the selected interval
        /// </summary>
        /// <param name="startDate">Startdate of the required period</param>
        /// <param name="endDate">End date of the required period, passing null indicates current date</param>
        /// <param name="intervalLength">Interval length to be used for trending in minutes</param>
        /// <param name="sessionSupport">Session support of desktop group(if required) to filter machines by</param>
        /// <param name="desktopGroups">Desktop groups to filter machines by  if required</param>
        /// <param name="machineSids">Machine Sids to filter machines by, if required</param>
        public IQueryable<DiskUtilizationTrendItem> GetDiskUtilizationTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<int> sessionSupport, Collection<Guid> desktopGroups, Collection<string> machineSids)
        {
            //Validation Logic
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            // The query window is derived from the requested dates and interval, while startDate
            // and endDate themselves are still what GroupByTimeline receives.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // The granularity decides below whether raw per-hour metrics or pre-built summaries
            // are read.
            var granularityToQuery = TrendHelper.GetGranularityForMachineMetric(intervalLength);
            // Used at the bucketing step so interval boundaries line up with startDate rather than
            // with midnight.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // With all three filter collections empty, no machines are selected and an empty
            // result is returned, not a trend over every machine; validation above still runs
            // first.
            if (sessionSupport.Count == 0 && desktopGroups.Count == 0 && machineSids.Count == 0)
            {
                return Enumerable.Empty<DiskUtilizationTrendItem>().AsQueryable();
            }

            IQueryable<DiskUtilizationQueryTrendData> trendQuery = null;
            // Hourly data comes from MachineMetric, where one Iops reading fills both AvgIOPS and
            // PeakIOPS; coarser data comes from MachineMetricSummary, which has separate average
            // and peak columns.
            if (granularityToQuery == Granularity.GRANULARITY_HOUR)
            {
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.MachineMetric)
                    .Where(diskUtilization => diskUtilization.CollectedDate >= queryStartDate &&
                                              diskUtilization.CollectedDate < queryEndDate)
                    .Select(diskUtilization => new DiskUtilizationQueryTrendData()
                    {
                        Date = diskUtilization.CollectedDate,
                        MachineId = diskUtilization.MachineId,
                        AvgIOPS = diskUtilization.Iops,
                        AvgLatency = diskUtilization.Latency,
                        PeakIOPS = diskUtilization.Iops
                    });
            }
            else
            {
                // Both branches project to DiskUtilizationQueryTrendData so the join and grouping
                // below work the same for either source.
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.MachineMetricSummary)
                    .Where(diskUtilization => diskUtilization.SummaryDate >= queryStartDate &&
                                              diskUtilization.SummaryDate < queryEndDate)
                    .Select(diskUtilization => new DiskUtilizationQueryTrendData()
                    {
                        Date = diskUtilization.SummaryDate,
                        MachineId = diskUtilization.MachineId,
                        AvgIOPS = diskUtilization.AvgIops,
                        PeakIOPS = diskUtilization.PeakIops,
                        AvgLatency = diskUtilization.AvgLatency
                    });
            }

            // Get the list of all the machine ids which satisfy the filtering criteria
            var machineIdQuery = from machine in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines)
                select new
                {
                    MachineId = machine.Id,
                    MachineSid = machine.Sid,
                    DesktopGroupId = machine.DesktopGroup.Id,
                    SessionSupport = machine.DesktopGroup.SessionSupport
                };

            // Each filter is applied only when its collection is non-empty, and the applied
            // filters combine with AND, so a machine must match every supplied criterion.
            if (sessionSupport.Count != 0)
            {
                machineIdQuery = machineIdQuery.Where(record => sessionSupport.Contains(record.SessionSupport));
            }

            if (desktopGroups.Count != 0)
            {
                machineIdQuery = machineIdQuery.Where(record => desktopGroups.Contains(record.DesktopGroupId));
            }

            if (machineSids.Count != 0)
            {
                machineIdQuery = machineIdQuery.Where(record => machineSids.Contains(record.MachineSid));
            }

            // Get the machine metric summaries which will be a subset of the machine ids mentioned above.
            var trendByMachineId = from diskUtilization in trendQuery
                join machine in machineIdQuery on diskUtilization.MachineId equals machine.MachineId
                select new
                {
                    // The inner join drops metric rows whose machine is not in machineIdQuery, so
                    // only filtered machines contribute.
                    Date = diskUtilization.Date,
                    AvgIOPS = diskUtilization.AvgIOPS,
                    PeakIOPS = diskUtilization.PeakIOPS,
                    AvgLatency = diskUtilization.AvgLatency
                };
            //Group the records for a same timestamp together to find the overral average
            var trendByDate = from diskUtilization in trendByMachineId
                              group diskUtilization by diskUtilization.Date into diskUtilizationGroup
                select new
                {
                    // Per timestamp, IOPS and latency are averaged across machines, while the peak
                    // is the highest peak of any machine.
                    Date = diskUtilizationGroup.Key,
                    AvgIOPS = diskUtilizationGroup.Average(data => data.AvgIOPS),
                    PeakIOPS = diskUtilizationGroup.Max(data => data.PeakIOPS),
                    AvgLatency = diskUtilizationGroup.Average(data => data.AvgLatency)
                };

            // ToList ends the database query, so the bucketing runs in memory. Each date is moved
            // back to its interval start: with a 60-minute interval and a 15-minute offset, 10:40
            // minus 0:15 is 10:25, and 25 minutes remain after dividing by 60. Subtracting that
            // remainder gives the key 10:15, so 10:15 to 11:14 share a bucket. Averages in a
            // bucket weight each timestamp equally, whatever its machine count.
            List<DiskUtilizationTrendItem> trendItems = trendByDate.ToList()
                .GroupBy(trendData => trendData.Date.AddTicks(-((trendData.Date.Subtract(intervalOffset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute))))
                .Select(trendDataGroup => new DiskUtilizationTrendItem()
                {
                    Date = trendDataGroup.Key,
                    AverageIops = trendDataGroup.Average(data => data.AvgIOPS),
                    PeakIops = trendDataGroup.Max(data => data.PeakIOPS),
                    AverageLatency = trendDataGroup.Average(data => data.AvgLatency)
                }).ToList();

            // The latest bucket with data bounds the timeline; when no rows matched, endDate
            // (which may be null) is passed instead.
            DateTime? lastActualDataDate = trendItems.Any() ? trendItems.Max(x => x.Date) : endDate;
            // Rows go to GroupByTimeline together with the task logs and the disk-metrics builder
            // task identifier.
            return TrendHelper.GroupByTimeline(startDate, lastActualDataDate, intervalLength, trendItems, false,
                 DatabaseContext.TaskLogs, DataManagementTask.MachineDiskMetricsBuilderFromSourceMetadata,
                DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Retrieves machine metric data for calculating trends of Machine Usage stats - Registered/Powered On/In Maintenance Mode
        /// </summary>
        /// <param name="startDate">Start date from which we trend</param>
        /// <param name="endDate">End date up to which we trend</param>
        /// <param name="intervalLength">Length of the trend interval in minutes</param>
        /// <param name="desktopGroupId">Desktop group id we trend for</param>
        /// <param name="isMultisession">Desktop group is multisession or single session</param>
        public IQueryable<MachineUsageTrend> GetMachineUsageTrend(DateTime startDate, DateTime? endDate, int intervalLength, Guid? desktopGroupId, bool isMultisession)
        {
            // The entry and exit trace messages bracket only the non-empty path; the early return
            // below skips the exit message.
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Entering GetMachineUsageTrend method");
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // This uses GetGranularity, not the machine-metric variant used for disk trends, and
            // the value is matched against MachineSummary.Granularity.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // A Guid.Empty id is treated the same as no desktop group, so summaries of all groups
            // are included.
            bool isDesktopGroupPresent = desktopGroupId.HasValue && Guid.Empty != desktopGroupId;
            // For day granularity only summaries dated at hour 0 are kept; otherwise the AllDay
            // value makes the hour test at the query always pass.
            int hourToQuery = granularity == Granularity.GRANULARITY_DAY ? 0 : (int)ETrendDetails.AllDay;
            SessionSupportCode typeOfDesktopGroupToQuery;

            // The flag selects exactly one session-support type, so single-session and
            // multi-session groups are never trended together.
            if (isMultisession)
            {
                typeOfDesktopGroupToQuery = SessionSupportCode.MultiSession;
            }
            else
            {
                typeOfDesktopGroupToQuery = SessionSupportCode.SingleSession;
            }

            //Applying where clause on MachineSummary entity to filter records as per the input parameters, before doing a group by
            var machineSummaryDbSet = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.MachineSummaries);
            if (isDesktopGroupPresent)
            {
                // The desktop-group filter is applied before the main query so it is part of the
                // same database query.
                machineSummaryDbSet = machineSummaryDbSet.Where(mac => mac.DesktopGroupId == desktopGroupId.Value);
            }
            // Summaries of all matching desktop groups sharing a SummaryDate are summed into one
            // trend point, unlike the disk trend, which averages. The rows are not re-bucketed by
            // intervalLength here.
            List<MachineUsageTrend> trends = machineSummaryDbSet.Where(machineSummary => machineSummary.SummaryDate < queryEndDate && machineSummary.SummaryDate >= queryStartDate && machineSummary.Granularity == granularity && machineSummary.DesktopGroup.SessionSupport == (int)typeOfDesktopGroupToQuery && (machineSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)).GroupBy(machineSummary => machineSummary.SummaryDate).
               Select(summary => new MachineUsageTrend()
               {
                   Date = summary.Key,
                   MachinesOnCount = summary.Sum(y => y.PoweredOnMachinesCount),
                   MachinesRegisteredCount = summary.Sum(y => y.RegisteredMachinesCount),
                   MachinesUnderMaintenanceCount =
                       summary.Sum(y => y.MachinesInMaintenanceModeCount)
               }).ToList();

            // When nothing matched, the method returns an empty result directly instead of passing
            // an empty list to GroupByTimeline as the disk trend does.
            if (trends.Count == 0)
            {
                return Enumerable.Empty<MachineUsageTrend>().AsQueryable();
            }

            // The latest summary date is what ends the timeline built by GroupByTimeline.
            DateTime? lastActualDataDate = trends.Count != 0 ? trends.Max(x => x.Date) : endDate;
            StaticLogHelper<ApiLogSourceFactory>.TraceMsg("Exiting GetMachineUsageTrend method");
            // The machine-count builder task identifier is passed here, where the disk trend
            // passes the disk-metrics one.
            return TrendHelper.GroupByTimeline(startDate, lastActualDataDate, intervalLength, trends, false, DatabaseContext.TaskLogs, DataManagementTask.MachineCountUsageMetricsBuilderFromSourceMetadata, DatabaseContext.VirtualSiteContext);
        }
    }
}
