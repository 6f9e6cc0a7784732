/*
 * Builds one page of per-machine current-load figures by adding disk IOPS and latency figures to
 * resource-utilization rows. GetResourceUtilizationByMachine does the filtering, sorting and
 * paging. Disk metrics are then read only for the machine ids on that page, grouped per machine
 * and left-joined back onto the utilization rows. The disk source depends on the interval length:
 * raw metric samples for intervals shorter than a day, daily summary rows otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using System.Data.Entity;
using System.Data;
using Newtonsoft.Json;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.InterService;
using Constants = Obrotro.Monitor.Model.MonitorConstants;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        #region  CDota Support - Current Load   

        /// <summary>
        /// Returns an empty queryable, never null, when no utilization rows match. The result keeps
        /// the order of the utilization rows, since the join iterates resourceQuery first.
        /// </summary>
        public IQueryable<MachineMetricsData> GetMachineMetrics(DateTime startDate,
                                                                DateTime? endDate,
                                                                int intervalLength,
                                                                Collection<int> sessionSupport,
                                                                Collection<Guid> desktopGroups,
                                                                Collection<string> machineSids,
                                                                string sortField,
                                                                string sortOrder,
                                                                int offset, int count)
        {
            IQueryable<ResourceUtilizationData> resourceQuery = null;
            // Starts as an empty in-memory queryable, so callers can enumerate the result even
            // when the branch below is skipped.
            var query = new List<MachineMetricsData>().AsQueryable();

            // These bounds only filter the disk metric rows. The utilization query below gets the
            // caller's original startDate and endDate.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // Sorting, offset and count are applied here, so a call with count 20 returns at most
            // 20 rows.
            resourceQuery = GetResourceUtilizationByMachine(startDate, endDate, intervalLength, sessionSupport, desktopGroups, machineSids, sortField, sortOrder, offset, count);
            // Any() runs a separate query before the rows are read. A null or empty result leaves
            // query empty.
            if (resourceQuery != null && resourceQuery.Any())
            {
                // The utilization MachineId is matched against Machine.Sid below, so it holds the
                // machine Sid. The ids are copied into a list so the filter uses a fixed set of
                // values.
                var machineids = resourceQuery.Select(machine => machine.MachineId).ToList().AsQueryable();
                IQueryable<MachineMetricsData> machineMetricsQuery = null;

                // Shorter intervals read raw samples filtered on CollectedDate. Intervals of
                // MINUTES_IN_A_DAY or longer read MachineMetricSummary rows filtered on
                // SummaryDate.
                if (intervalLength < Constants.MINUTES_IN_A_DAY)
                {
                    // Rows are grouped on the internal MachineId, but the output carries
                    // Machine.Sid so it can be joined to the utilization rows. FirstOrDefault is
                    // used because every row in a group shares one machine. ToList runs the query
                    // at this point.
                    machineMetricsQuery =
                        DelegatedAdminHelper.Filter(_delegatedAdminUser, (DatabaseContext.MachineMetric))
                                    .Where(summary => summary.CollectedDate >= queryStartDate && summary.CollectedDate < queryEndDate)
                                    .Where(summary => machineids.Contains(summary.Machine.Sid))
                                    .GroupBy(summary => summary.MachineId)
                                    .Select(
                                        machineMetricsGroupByMachineId =>
                                        new MachineMetricsData
                                        {
                                            MachineId = machineMetricsGroupByMachineId.FirstOrDefault().Machine.Sid,
                                            DesktopGroupId = machineMetricsGroupByMachineId.FirstOrDefault().Machine.DesktopGroupId,
                                            AverageDiskIops = machineMetricsGroupByMachineId.Average(x => x.Iops),
                                            PeakDiskIops = machineMetricsGroupByMachineId.Max(x => x.Iops),
                                            AverageDiskLatency = machineMetricsGroupByMachineId.Average(x => x.Latency)
                                        }).ToList().AsQueryable();
                }
                else
                {
                    // The average here is an unweighted mean of per-summary averages: summaries
                    // with AvgIops 10 and 30 give 20, whatever the sample count behind each. The
                    // peak is the largest stored PeakIops.
                    machineMetricsQuery =
                        DelegatedAdminHelper.Filter(_delegatedAdminUser, (DatabaseContext.MachineMetricSummary))
                                    .Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate < queryEndDate)
                                    .Where(summary => machineids.Contains(summary.Machine.Sid))
                                    .GroupBy(summary => summary.MachineId)
                                    .Select(
                                        machineMetricsGroupByMachineId =>
                                        new MachineMetricsData
                                        {
                                            MachineId = machineMetricsGroupByMachineId.FirstOrDefault().Machine.Sid,
                                            DesktopGroupId = machineMetricsGroupByMachineId.FirstOrDefault().Machine.DesktopGroupId,
                                            AverageDiskIops = machineMetricsGroupByMachineId.Average(x => x.AvgIops),
                                            PeakDiskIops = machineMetricsGroupByMachineId.Max(x => x.PeakIops),
                                            AverageDiskLatency = machineMetricsGroupByMachineId.Average(x => x.AvgLatency)
                                        }).ToList().AsQueryable();
                }

                // Join the Machine Metrics to the Resource Utilization.
                query =
                    (from tempResourceUtilization in resourceQuery
                     join tempMachineMetrics in machineMetricsQuery
                     on tempResourceUtilization.MachineId equals tempMachineMetrics.MachineId into tempsubmachines
                     from subMachineMetric in tempsubmachines.DefaultIfEmpty()
                     select new MachineMetricsData
                     {
                         // A utilization row with no matching disk group is still returned, with
                         // -1 in its three disk fields as a no-data marker. DesktopGroupId is
                         // always null in this output, even though the disk query computes it.
                         MachineId = tempResourceUtilization.MachineId,
                         DesktopGroupId = null,
                         MachineName = tempResourceUtilization.MachineName,
                         AverageDiskIops = (subMachineMetric == null) ? -1d : subMachineMetric.AverageDiskIops,
                         PeakDiskIops = (subMachineMetric == null) ? -1d : subMachineMetric.PeakDiskIops,
                         AverageDiskLatency = (subMachineMetric == null) ? -1d : subMachineMetric.AverageDiskLatency,
                         AverageMemoryUtilization = tempResourceUtilization.AverageMemoryUtilization,
                         AverageProcessorLoad = tempResourceUtilization.AverageProcessorLoad,
                         MemoryUtilizationPeak = tempResourceUtilization.MemoryUtilizationPeak,
                         ProcessorLoadPeak = tempResourceUtilization.ProcessorLoadPeak,
                         TotalSessionCount = tempResourceUtilization.TotalSessionCount,
                         CriticalAlerts = tempResourceUtilization.CriticalAlerts,
                         WarningAlerts = tempResourceUtilization.WarningAlerts
                     });
            }
            // When the branch ran, this is the join result and is evaluated only when the caller
            // enumerates it.
            return query;
        }
        #endregion

    }
}
