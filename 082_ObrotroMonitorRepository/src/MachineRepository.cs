using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using DesktopGroupLifeCycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
using ErrorCategoryCode = Obrotro.Monitor.Model.Enums.FailureCategory;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        private IUserObjects _delegatedAdminUser;
        private bool _isResourceMonitorDataEnabled;
        private const string _alertsMonitorData = "ProactiveNotifications";

        public MachineRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser)
            : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
        }

        public MachineRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser, bool isResourceMonitorDataEnabled)
            : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser;
            _isResourceMonitorDataEnabled = isResourceMonitorDataEnabled;
        }

        // <summary>
        // Queries for machine failure trends for the date specified by type
        // This can return unavailable (aka -1) data. Use this method if the consumer of
        // data needs to be able to differentiate unavailable data and wants that level
        // of control.
        // </summary>
        // <param name="intervalLength">Length of trend in minutes</param>
        // <param name="machineFailureType">Query on all identified by 0, or a specific machine failure type None=1</param>
        // <param name="sessionSupport">Applies to multi session or single session filtering for machines</param>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals, int machineFailureType, int? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            // The end point is the latest completed rollup; with no rollup it is
            // DateTime.MinValue.
            var latestDataDate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.FailureLogSummaryRollup, this.DatabaseContext.VirtualSiteContext);
            // The window spans numberOfIntervals - 1 intervals back from the latest rollup date,
            // so the end date is the last point. Example: interval 60, 24 intervals gives a start
            // 1380 minutes (23 hours) earlier. When no data exists (MinValue), nothing is
            // subtracted, which avoids an out-of-range date.
            DateTime? startDate = latestDataDate - (latestDataDate > DateTime.MinValue ? TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0) : TimeSpan.FromMinutes(0));
            DateTime? endDate = latestDataDate;
            // A null session filter stays null so that no session filtering is applied downstream.
            return GetMachineFailureTrendsByType(startDate, endDate, intervalLength, (MachineFaultStateCode)machineFailureType, sessionSupport.HasValue ? (SessionSupportCode?)sessionSupport.GetValueOrDefault() : null, propertiesToLoad);
        }

        // <summary>
        // Queries for machine failure trends for the date specified by type
        // This can return unavailable (aka -1) data. Use this method if the consumer of
        // data needs to be able to differentiate unavailable data and wants that level
        // of control.
        // </summary>
        // <param name="startDate">Null indicates to ignore start date</param>
        // <param name="endDate">End date</param>
        // <param name="intervalLength">Length of trend in minutes</param>
        // <param name="machineFailureType">Query on all identified by 0, or a specific machine failure type None=1</param>
        // <param name="sessionSupport">Applies to multi session or single session filtering for machines</param>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByType(DateTime? startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType, SessionSupportCode? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            // Date and interval checks run only when a trend is actually requested; the
            // current-count query alone does not need them.
            if (startDate != null && propertiesToLoad.Contains("FailureTrend"))
            {
                ValidationHelper.ValidateStartEndDates(startDate.Value, endDate);
                ValidationHelper.ValidateIntervalLength(intervalLength);
                ValidationHelper.ValidateNumberOfIntervals(startDate.Value, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            }

            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), (int)machineFailureType);
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);

            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // Get all the fault enums out. Return all faults (value == 0) or get a specific fault (value == machineFailureType)
            // Avoid checking for specific values as some of these can be ignored for summary logic
            var codesToQueryDefault = ((MachineFaultStateCode[])Enum.GetValues(typeof(MachineFaultStateCode))).Cast<int>().ToList();
            // Unknown and None are dropped from the list, so neither is ever counted or returned
            // as its own row, even when requested directly.
            codesToQueryDefault.Remove((int)MachineFaultStateCode.Unknown);
            codesToQueryDefault.Remove((int)MachineFaultStateCode.None);

            // Unknown (0) acts as "all types" here: every remaining code is kept. Any other value
            // keeps just that code, or leaves the list empty if it was Unknown or None.
            var codesToQuery = codesToQueryDefault.Where(x => x == (int)machineFailureType || machineFailureType == MachineFaultStateCode.Unknown).ToList();

            // -1 means "no session filter"; each query matches every desktop group session mode
            // when it sees -1.
            int sessSuport = sessionSupport != null ? (int)sessionSupport : -1;

            DateTime countQueryDate;
            var endSummaryDate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.FailureLogSummaryCollection, this.DatabaseContext.VirtualSiteContext);
            // The count date is taken from the collection task, while the Latest overload sets its
            // end date from the rollup task. An end date before the latest collected summary is
            // moved onto the interval timeline; otherwise the latest collected summary time is
            // used as is.
            if(endDate.HasValue && endDate.Value < endSummaryDate)
            {
                countQueryDate = TrendHelper.AdjustTimelineDate(endDate.Value, intervalLength);
            }
            else
            {
                countQueryDate = endSummaryDate;
            }

            // Granularity follows the count query date, so the count query reads the same summary
            // resolution the site keeps for that age of data.
            var granularity = TrendHelper.GetGranularity(countQueryDate, this.DatabaseContext.VirtualSiteContext);

            // Every summary query goes through the delegated admin filter first, so counts only
            // cover machines this administrator may see.
            var failureLogQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                                            .Where(machineFailure => machineFailure.Granularity == granularity)
                                            .Where(machineFailure => machineFailure.FailureCategory == (int)ErrorCategoryCode.MachineFault)
                                            .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                                            .Where(machineFailure => codesToQuery.Contains(machineFailure.FailureCode))
                                            .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                                            .GroupBy(machineFailure => machineFailure.FailureCode);

            var queryResult = failureLogQuery.Select(machineGroup => new {
                MachineFailureCode = machineGroup.Key,
                TotalFailureCount = machineGroup.Sum(x => x.FailureCount)
            });

            // Joining from the code list rather than from the query result gives every requested
            // code a row, with 0 when the summary table has nothing for it at the count date.
            var trendData = codesToQuery
                            .GroupJoin(queryResult.ToList(),
                                failureCode => failureCode,
                                failureCounts => failureCounts.MachineFailureCode,
                                (failureCode, codesWithData) => new
                                {
                                    failureCode,
                                    codesWithData
                                })
                        .SelectMany(a => a.codesWithData.DefaultIfEmpty(), (a, failureJoined) =>
                            new MachineFailureTrend
                            {
                                TotalFailureCount = failureJoined == null ? 0 : failureJoined.TotalFailureCount,
                                MachineFailureType = (int)a.failureCode,
                                TotalFailureDate = countQueryDate
                            });

            var trendDataList = trendData.ToList();

            //this is the case where the user has requested all (untyped) aggregate machine failures
            if (machineFailureType == MachineFaultStateCode.Unknown)
            {
                // The aggregate row uses type -1 and sums the per-code rows, so its count always
                // equals the total of the other rows in this list. Consumers can tell it apart
                // from real codes only by the -1.
                trendDataList.Add(new MachineFailureTrend
                {
                    MachineFailureType = -1,
                    TotalFailureCount = trendData.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = countQueryDate
                });
            }

            if(startDate != null && propertiesToLoad.Contains("FailureTrend"))
            {
                //only do this inner query if the trend flags are set
                var failureLogs = LoadTrendData(codesToQuery, queryStartDate, queryEndDate, intervalLength, sessionSupport);
                foreach (var trendResult in trendDataList)
                {
                    // The aggregate row passes -1 as the fault type, so its trend is built over
                    // all loaded codes.
                    var trendResults = GetMachineFailureTrendByType(failureLogs, startDate.Value, endDate, intervalLength, (MachineFaultStateCode)trendResult.MachineFailureType);
                    trendResult.FailureTrend = trendResults.ToList();
                }
            }

            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (var trendResult in trendDataList)
                {
                    // One breakdown query per row, including the -1 aggregate row, all at the same
                    // count date as the totals.
                    trendResult.DesktopGroupBreakdown = GetMachineFailureDesktopGroupBreakdown(countQueryDate, (MachineFaultStateCode)trendResult.MachineFailureType, sessionSupport).ToList();
                }
            }

            // The list is already in memory; AsQueryable only keeps the return type, and later
            // operators run in process.
            return trendDataList.AsQueryable();
        }

        // <summary>
        // This returns a break down of desktop groups and number of machines in failure state for a specific time span.
        // </summary>
        // <param name="date">DateTime to query for aggregate data</param>
        // <param name="faultState">Specific fault state (None=1) or all (all=0) to show</param>
        // <param name="sessionSupport">Applies to multi session or single session filtering for machines</param>
        private IQueryable<DesktopGroupBreakdown> GetMachineFailureDesktopGroupBreakdown(DateTime date, MachineFaultStateCode faultState, SessionSupportCode? sessionSupport)
        {
            int sessSuport = sessionSupport != null ? (int)sessionSupport : -1;
            // Only desktop groups in the normal lifecycle state that the administrator may see are
            // listed; groups with failures but another state do not appear in the result.
            var desktopGroupNames = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.DesktopGroups)
                                            .Where(dg => dg.LifecycleState == (int)DesktopGroupLifeCycleState.Normal)
                                            .Where(dg => dg.SessionSupport == sessSuport || sessSuport == -1)
                                            .Select(dg => new DesktopGroupDataTransfer { Id = dg.Id, Name = dg.Name }).ToList();

            var granularity = TrendHelper.GetGranularity(date, this.DatabaseContext.VirtualSiteContext);
            // The date is truncated to the summary resolution: the hour is kept only under daily
            // granularity, the minute only under hourly. For example, 14:37 with 60-minute
            // granularity becomes 14:00.
            var summaryDate = new DateTime(date.Year, date.Month, date.Day, granularity < (int)TimeSpan.FromDays(1).TotalMinutes ? date.Hour : 0, granularity < (int)TimeSpan.FromHours(1).TotalMinutes ? date.Minute : 0, 0);
            var desktopGroupResults = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                                            .Where(machineFailure => machineFailure.FailureCategory == (int)ErrorCategoryCode.MachineFault)
                                            .Where(machineFailure => machineFailure.Granularity == granularity)
                                            .Where(machineFailure => machineFailure.SummaryDate == summaryDate)
                                            .Where(machineFailure => machineFailure.FailureCode == (int)faultState || (int)faultState == -1)
                                            .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                                            .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.Unknown && machineFailure.FailureCode != (int)MachineFaultStateCode.None)
                                            .GroupBy(machineFailure => machineFailure.DesktopGroup)
                                            .Select(desktopGroupGroup => new DesktopGroupBreakdown
                                            {
                                                DesktopGroup = new DesktopGroupDataTransfer { Id = desktopGroupGroup.Key.Id, Name = desktopGroupGroup.Key.Name },
                                                Count = desktopGroupGroup.Sum(x => x.FailureCount),
                                            });

            // A left join keeps every listed group, giving 0 where it has no failures at the
            // summary date.
            var breakdownData = from desktopGroup in desktopGroupNames
                                join break1 in desktopGroupResults.ToList() on
                                desktopGroup.Id equals break1.DesktopGroup.Id into tmpEmpty
                                from failureJoined in tmpEmpty.DefaultIfEmpty()
                                select new {
                                         desktopGroup,
                                         failureJoined
                                     };

            // Highest counts come first; ties are ordered by group name, so the ordering is stable
            // for equal counts.
            return breakdownData.OrderByDescending(a => a.failureJoined == null ? 0 : a.failureJoined.Count).ThenBy(a => a.desktopGroup.Name).Select(a =>
                                    new DesktopGroupBreakdown
                                    {
                                        Count = a.failureJoined == null ? 0 : a.failureJoined.Count,
                                        DesktopGroup = a.desktopGroup
                                    }).AsQueryable();
        }

        private IList<KeyValuePair<FailureLogSummary, int>> LoadTrendData(List<int> types, DateTime startDate, DateTime endDate, int intervalLength, SessionSupportCode? sessionSupport)
        {
            int sessSuport = sessionSupport != null ? (int)sessionSupport : -1;
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // When the hour to query is -1, no hour filter is applied; otherwise only summaries at
            // that hour of day are loaded.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                                            .Where(failureLog => failureLog.FailureCategory == (int)ErrorCategoryCode.MachineFault)
                                            .Where(failureLog => failureLog.Granularity == granularity)
                                            .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)
                                            .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                                            .Where(failureLog => failureLog.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                                            .Where(failureLog => types.Contains(failureLog.FailureCode));

            // Materialising before building the KeyValuePair keeps that construction out of the
            // database query, since Entity Framework cannot translate it.
            return q.Select(failureLog => new { failureLog, failureLog.FailureCode })
                .ToList()
                .Select(fl => new KeyValuePair<FailureLogSummary, int>(fl.failureLog, fl.FailureCode))
                .ToList();
        }
    }
}
