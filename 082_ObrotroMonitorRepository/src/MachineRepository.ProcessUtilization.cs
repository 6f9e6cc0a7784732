/*
 * Builds process CPU and memory utilization results from resource monitor data, limited to what
 * the delegated admin user may see. The trend method picks a source table (raw samples, or minute,
 * hour or day summaries) from the granularity derived from the interval length. It filters that
 * table by process and machine, averages per timestamp in the database, then buckets the
 * timestamps into intervals in memory before TrendHelper.GroupByTimeline lays them on a timeline.
 * The by-machine method sorts and pages aggregate rows, then looks up user names for the sessions
 * on that page. Both methods return null when resource monitor data is disabled.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Dynamic.Core;



namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// This class is used to query the Machine related details.
    /// </summary>
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Gets aggregate process utilization trend data over time
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <param name="intervalLength">Resolution in minutes</param>
        /// <param name="machineSids">Machine SIDs</param>
        /// <param name="processIds">Process ids</param>
        /// <returns>Aggregate process utilization trend records</returns>
        public IQueryable<ProcessUtilizationTrendItem> GetProcessUtilizationTrend(DateTime startDate, DateTime ?endDate, int intervalLength, Collection<string> machineSids, Collection<string> processIds)
        {
            // Callers get null here, not an empty query, so they must check for null before using
            // the result.
            if (!_isResourceMonitorDataEnabled)
            {
                return null;
            }
            // All three checks run before any query is built, so invalid ranges or too many
            // intervals never reach the database.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The adjusted bounds are used only for fetching rows; the final timeline is built
            // from the caller's original startDate and endDate.
            DateTime adjustedFetchStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime adjustedFetchEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Any granularity other than raw, minute or hour falls through to the day summary
            // table.
            int granularity = TrendHelper.GetGranularityForProcessUtilization(intervalLength);
            // This offset shifts the interval bucket boundaries computed after the first grouping.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Every branch projects into the same shape, so the filtering and grouping below work
            // for any source table.
            IQueryable<ProcessUtilizationQueryTrendData> trendQuery = null;
            
            // Raw rows carry single CPU and memory samples, which are stored in the Avg fields so
            // that they match the summary rows.
            if (granularity == (int)GranularityMinutes.RAW_DATA)
            {
                // The date range is half-open: a row dated exactly at adjustedFetchEndDate is
                // excluded.
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser,  DatabaseContext.ProcessUtilization).Where(processUtilization =>
                    processUtilization.CollectedDate >= adjustedFetchStartDate &&
                    processUtilization.CollectedDate < adjustedFetchEndDate)
                    .Select(processUtilization => new ProcessUtilizationQueryTrendData
                    {
                        Date = processUtilization.CollectedDate,
                        AvgPercentCpu = processUtilization.PercentCpu,
                        AvgPercentMemory = processUtilization.PercentMemory,
                        ProcessId = processUtilization.ProcessKey,
                        MachineId = processUtilization.MachineId
                    });
            }
            else if (granularity == (int)GranularityMinutes.MINUTE)
            {
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilizationMinuteSummary).Where
                    (processUtilization => processUtilization.SummaryDate >= adjustedFetchStartDate && processUtilization.SummaryDate < adjustedFetchEndDate)
                    .Select(processUtilization => new ProcessUtilizationQueryTrendData
                    {
                        Date = processUtilization.SummaryDate,
                        AvgPercentCpu = processUtilization.AvgPercentCpu,
                        AvgPercentMemory = processUtilization.AvgPercentMemory,
                        ProcessId = processUtilization.ProcessKey,
                        MachineId = processUtilization.MachineId
                    });
            }
            else if (granularity == (int)GranularityMinutes.HOUR)
            {
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser,DatabaseContext.ProcessUtilizationHourSummary)
                    .Where(processUtilization => processUtilization.SummaryDate >= adjustedFetchStartDate && processUtilization.SummaryDate < adjustedFetchEndDate)
                    .Select(processUtilization => new ProcessUtilizationQueryTrendData
                    {
                        Date = processUtilization.SummaryDate,
                        AvgPercentCpu = processUtilization.AvgPercentCpu,
                        AvgPercentMemory = processUtilization.AvgPercentMemory,
                        ProcessId = processUtilization.ProcessKey,
                        MachineId = processUtilization.MachineId
                    });
            }
            else
            {
                trendQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.ProcessUtilizationDaySummary).Where
                    (processUtilization => processUtilization.SummaryDate >= adjustedFetchStartDate && processUtilization.SummaryDate < adjustedFetchEndDate)
                    .Select(processUtilization => new ProcessUtilizationQueryTrendData
                    {
                        Date = processUtilization.SummaryDate,
                        AvgPercentCpu = processUtilization.AvgPercentCpu,
                        AvgPercentMemory = processUtilization.AvgPercentMemory,
                        ProcessId = processUtilization.ProcessKey,
                        MachineId = processUtilization.MachineId
                    });
            }

            // An empty collection means no process filter; a null collection throws at Count.
            if (processIds.Count != 0)
            {
                // Process keys are compared through ToString, so the given ids must match that
                // string form exactly.
                trendQuery = trendQuery.Where(record => processIds.Contains(record.ProcessId.ToString()));
            }
            if (machineSids.Count != 0)
            {
                // Machine SIDs are resolved to machine ids within the admin's scope, so SIDs of
                // machines the user cannot see match nothing.
                var machines = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Machines)
                    .Select(machine => new { MachineId = machine.Id, MachineSid = machine.Sid, MachineName = machine.Name});

                machines = machines.Where(record => machineSids.Contains(record.MachineSid));
                // ToList runs the lookup now, so a plain list of ids is used in the Contains
                // filter below.
                var machineGuids = machines.Select(machine=>machine.MachineId).ToList();
                if (machineGuids.Count != 0)
                {
                    trendQuery = trendQuery.Where(record => machineGuids.Contains(record.MachineId));
                }
                else
                {
                    // Without this early return, no matching SID would leave the trend unfiltered
                    // and return data for every visible machine.
                    return Enumerable.Empty<ProcessUtilizationTrendItem>().AsQueryable();
                }
            }

            // The first grouping averages all processes and machines that share an exact timestamp
            // and runs before ToList. The second grouping runs in memory and rounds each date down
            // to an interval boundary. For example, with intervalLength 60, an offset of 15
            // minutes and a date of 10:40: shifting by the offset gives 10:25, 25 minutes is the
            // remainder, and the key is 10:15. Each timestamp counts equally, whatever its row
            // count, and the int casts truncate, so 42.9 becomes 42.
            var queryResult = trendQuery.GroupBy(partialData => partialData.Date)
                .Select(processDataGroup=>new
                {
                    Date= processDataGroup.Key,
                    AvgPercentCpu = processDataGroup.Average(data=>data.AvgPercentCpu),
                    AvgPercentMemory = processDataGroup.Average(data => data.AvgPercentMemory)
                }).ToList()
                 .GroupBy(trendData => trendData.Date.AddTicks(((trendData.Date.Subtract(intervalOffset)).Ticks % (TimeSpan.TicksPerMinute * intervalLength)) * -1))
                .Select(trendDataGroup => new ProcessUtilizationTrendItem
                {
                    Date = trendDataGroup.Key,
                    ProcessorLoad = (int)trendDataGroup.Average(data => data.AvgPercentCpu),
                    MemoryUtilizationInPercentage = (int)trendDataGroup.Average(data => data.AvgPercentMemory),
                }).ToList();

            // The original dates are passed here, along with the task logs and the
            // PrecalculateMachineInformation task.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, queryResult, false, DatabaseContext.TaskLogs, DataManagementTask.PrecalculateMachineInformation, DatabaseContext.VirtualSiteContext);
        }




        /// <summary>
        /// Get process utilization data by machine.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <param name="intervalLength">Resolution in minutes.</param>
        /// <param name="machineSids">The machine SIDs.</param>
        /// <param name="sortFilter">The sort expression.</param>
        /// <param name="offset">The number of records to skip.</param>
        /// <param name="count">The number of records to take.</param>
        /// <returns>The ProcessUtilization query.</returns>
        public IQueryable<ProcessUtilizationData> GetProcessUtilizationByMachine(DateTime startDate, DateTime? endDate, int intervalLength, Collection<string> machineSids, string sortFilter, int offset, int count)
        {
            // Same disabled-data rule as the trend method: null is returned, not an empty query.
            if (!_isResourceMonitorDataEnabled)
            {
                return null;
            }

            // The aggregate rows use the same date, interval and machine filters as this method's
            // parameters.
            var queryResult = GetAggregateProcessUtilizationByMachine(startDate, endDate, intervalLength, machineSids);


            IEnumerable<ProcessUtilizationData> aggregateResult;
            // A count of zero or less returns every sorted row and ignores offset. For example,
            // offset 20 with count 10 yields rows 21 to 30.
            if (count > 0)
            {
                // OrderBy with a string comes from System.Linq.Dynamic.Core, so sortFilter is a
                // dynamic expression; an unknown property throws at run time. Paging happens
                // before the session lookup, so only the page's sessions are fetched.
                aggregateResult = queryResult.OrderBy(sortFilter).Skip(offset).Take(count).ToList();
            }
            else
            {
                aggregateResult = queryResult.OrderBy(sortFilter).ToList();
            }

            // Distinct session ids keep the Contains list in the session query short.
            var processWithSessionKeys = aggregateResult.Select(record=>record.SessionId).Distinct().ToList();

            // Sessions are scoped to the delegated admin user and reduced to the key and the user
            // name, then loaded into memory for the join.
            var Sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions).Where(session=>processWithSessionKeys.Contains(session.SessionKey))
                .Select(session => new { SessionKey = session.SessionKey, Username = session.User.UserName }).ToList();



            // GroupJoin followed by SelectMany with DefaultIfEmpty is a left outer join. A process
            // row with no visible matching session keeps its data and gets the user name "System",
            // and a key that matches several sessions repeats the row. The result is in memory, so
            // further operators applied by callers do not run in the database.
            return aggregateResult.GroupJoin(Sessions, data => data.SessionId, session=> session.SessionKey,
                (data, processOnMachine) => new { data, processOnMachine }).SelectMany(a => a.processOnMachine.DefaultIfEmpty(),
                (a, processResults) => new ProcessUtilizationData
                {
                    MachineId = a.data.MachineId,
                    ProcessKey = a.data.ProcessKey,
                    ProcessName = a.data.ProcessName,
                    ApplicationName = a.data.ApplicationName,
                    SessionId = a.data.SessionId,
                    UserName = processResults != null ? processResults.Username : "System",
                    AverageMemoryUtilization = a.data.AverageMemoryUtilization,
                    ProcessorLoadPeak = a.data.ProcessorLoadPeak,
                    AverageProcessorLoad =  a.data.AverageProcessorLoad,
                    MemoryUtilizationPeak = a.data.MemoryUtilizationPeak
                }).ToList().AsQueryable();
        }
    }
}
