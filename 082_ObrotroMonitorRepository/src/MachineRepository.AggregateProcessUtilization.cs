/*
 * Builds a per-process CPU and memory utilization query over a date window, reading raw samples or
 * minute, hour or day summary tables depending on the granularity derived from the interval
 * length. The rows can be narrowed to the machines whose sids are passed in, then grouped by
 * process key to get averages and peaks, and joined to process records for names and ids. Every
 * table read goes through DelegatedAdminHelper.Filter with the current delegated admin user. The
 * machine id lookup runs while the method executes, and the returned query runs when it is
 * enumerated.
 */
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Class MachineRepository. This class handles all operations related to Machine.
    /// </summary>
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Gets the aggregate process utilization by machine.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="intervalLength">Length of the interval.</param>
        /// <param name="machineSids">The collection of machine sids.</param>
        /// <returns>IQueryable&lt;ProcessUtilizationData&gt;.</returns>
        public IQueryable<ProcessUtilizationData> GetAggregateProcessUtilizationByMachine(DateTime startDate, DateTime? endDate,
            int intervalLength, Collection<string> machineSids)
        {
            // The date, interval length and interval count checks come before any bounds are
            // computed or any query is composed.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // Every branch below uses these bounds as a half-open range: rows at queryEndDate are
            // left out.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // The granularity alone picks the source table, so the same intervalLength always
            // reads from the same table.
            int granularity = TrendHelper.GetGranularityForProcessUtilization(intervalLength);
            IQueryable<ProcessUtilizationQueryData> sqlQuery = null;

            // Raw samples hold one CPU and one memory value each, so the same column feeds both
            // the average field and the peak field.
            if (granularity == Granularity.GRANULARITY_FIVE_MINUTES)
            {
                sqlQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilization).Where(summary => summary.CollectedDate >= queryStartDate && summary.CollectedDate < queryEndDate)
                .Select(summary => new ProcessUtilizationQueryData
                {
                    Date = summary.CollectedDate,
                    ProcessKey = summary.ProcessKey,
                    MachineId = summary.MachineId,
                    AverageProcessorLoad = summary.PercentCpu,
                    ProcessorLoadPeak = summary.PercentCpu,
                    AverageMemoryUtilization = summary.PercentMemory,
                    MemoryUtilizationPeak = summary.PercentMemory,
                });
            }
            else if (granularity == Granularity.GRANULARITY_TWENTY_MINUTES)
            {
                // Summary rows already carry separate average and peak columns, which are mapped
                // straight across.
                sqlQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilizationMinuteSummary).Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate < queryEndDate)
                 .Select(summary => new ProcessUtilizationQueryData
                 {
                     Date = summary.SummaryDate,
                     ProcessKey = summary.ProcessKey,
                     MachineId = summary.MachineId,
                     AverageProcessorLoad = summary.AvgPercentCpu,
                     ProcessorLoadPeak = summary.PeakPercentCpu,
                     AverageMemoryUtilization = summary.AvgPercentMemory,
                     MemoryUtilizationPeak = summary.PeakPercentMemory,
                 });
            }
            else if (granularity == Granularity.GRANULARITY_TWO_HOURS)
            {
                sqlQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilizationHourSummary).Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate < queryEndDate)
                .Select(summary => new ProcessUtilizationQueryData
                {
                    Date = summary.SummaryDate,
                    ProcessKey = summary.ProcessKey,
                    MachineId = summary.MachineId,
                    AverageProcessorLoad = summary.AvgPercentCpu,
                    ProcessorLoadPeak = summary.PeakPercentCpu,
                    AverageMemoryUtilization = summary.AvgPercentMemory,
                    MemoryUtilizationPeak = summary.PeakPercentMemory,
                });
            }
            else
            {
                // Any granularity other than the three checked above falls through to the day
                // summary table.
                sqlQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilizationDaySummary).Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate < queryEndDate)
                .Select(summary => new ProcessUtilizationQueryData
                {
                    Date = summary.SummaryDate,
                    ProcessKey = summary.ProcessKey,
                    MachineId = summary.MachineId,
                    AverageProcessorLoad = summary.AvgPercentCpu,
                    ProcessorLoadPeak = summary.PeakPercentCpu,
                    AverageMemoryUtilization = summary.AvgPercentMemory,
                    MemoryUtilizationPeak = summary.PeakPercentMemory,
                });
            }

            // An empty collection means no machine filter, so every machine's rows are aggregated;
            // a null collection throws here when Count is read.
            if (machineSids.Count > 0)
            {
                var machines = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines).Select(machine => new
                {
                    MachineId = machine.Id,
                    MachineSid = machine.Sid,
                    MachineName = machine.Name
                });

                machines = machines.Where(record => machineSids.Contains(record.MachineSid));
                // ToList runs the machine lookup at once, so the filter below works with a fixed
                // list of ids rather than a nested query.
                var machineGuids = machines.Select(machine => machine.MachineId).ToList();

                if (machineGuids.Count > 0)
                {
                    sqlQuery = sqlQuery.Where(record => machineGuids.Contains(record.MachineId));
                }
                else
                {
                    // When none of the given sids match a visible machine, an empty result is
                    // returned; falling through would drop the machine filter and aggregate every
                    // machine instead.
                    return Enumerable.Empty<ProcessUtilizationData>().AsQueryable();
                }
            }

            // Grouping only by ProcessKey merges rows from every selected machine and every date
            // into one row per process. For example, samples with CPU 10 and 30 give an average of
            // 20 and a peak of 30.
            var queryGroupBy = sqlQuery.GroupBy(summary => summary.ProcessKey);
            var queryAggregate = queryGroupBy.Select(processGroup => new
            {
                ProcessKey = processGroup.Key,
                AverageProcessorLoad = processGroup.Average(x => x.AverageProcessorLoad),
                ProcessorLoadPeak = processGroup.Max(x => x.ProcessorLoadPeak),
                AverageMemoryUtilization = processGroup.Average(x => x.AverageMemoryUtilization),
                MemoryUtilizationPeak = processGroup.Max(x => x.MemoryUtilizationPeak)
            });

            var visibleProcesses = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Processes);
            // Each aggregate is paired with its matching visible process row, and aggregates with
            // no such row are dropped. MachineId, SessionId and the names come from that process
            // row, not from the utilization rows. A null aggregate becomes 0, and the integer
            // casts cut off fractions, so an average load of 20.7 becomes 20.
            var query = queryAggregate.Join(visibleProcesses, process => process.ProcessKey, data => data.ProcessKey,
                (process, data) => new ProcessUtilizationData
                {
                    MachineId = data.MachineId,
                    ProcessKey = (long)data.ProcessKey,
                    ProcessName = data.ProcessName,
                    ApplicationName = data.ApplicationName,
                    SessionId = (Guid)data.SessionId,
                    AverageMemoryUtilization = (long)((double?)process.AverageMemoryUtilization ?? 0d),
                    ProcessorLoadPeak = (int)((float?)process.ProcessorLoadPeak ?? 0f),
                    AverageProcessorLoad = (int)((float?)process.AverageProcessorLoad ?? 0f),
                    MemoryUtilizationPeak = (long)((double?)process.MemoryUtilizationPeak ?? 0d)
                });

            // The query is returned unexecuted, so callers can add further filtering or paging
            // before it runs.
            return query.AsQueryable();
        }
    }
}
