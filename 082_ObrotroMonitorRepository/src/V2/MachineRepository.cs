/*
 * Reads machine failure summaries and machine load readings from the database context and turns
 * them into failure counts, per-desktop-group breakdowns and time-bucketed trends. Every query
 * first passes its table through DelegatedAdminHelper.Filter with the user given to the
 * constructor, so that user scopes all results. The public methods validate their arguments with
 * ValidationHelper and derive query bounds, granularity and interval offsets from TrendHelper.
 * They then load matching rows, mostly into memory, and group them first by summary date and then
 * by interval bucket. Trend results go through TrendHelper.GroupByTimeline as the last step;
 * counts are returned directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Collections.ObjectModel;
using VDAType = Obrotro.Monitor.Model.Enums.MachineRole;
using SummaryFailureCategory = Obrotro.Monitor.Model.Enums.FailureCategory;

namespace Obrotro.Monitor.Repository.V2
{
    /// <summary>
    /// Repository for machine failure and load index queries; all state is the inherited
    /// DatabaseContext plus the delegated admin user, and neither is changed after construction.
    /// </summary>
    public class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Gets the delegated admin user.
        /// </summary>
        private IUserObjects _delegatedAdminUser;


        /// <summary>
        /// Initializes a new instance of the <see cref="MachineRepository"/> class.
        /// </summary>
        /// <param name="dbContext">The database context.</param>
        /// <param name="delegatedAdminUser">The delegated admin user.</param>
        public MachineRepository(DatabaseContext dbContext, IUserObjects delegatedAdminUser)
            : base(dbContext)
        {
            // Stored once and passed to DelegatedAdminHelper.Filter in every query below, so each
            // result is limited by what this user's filter lets through.
            this._delegatedAdminUser = delegatedAdminUser;
        }

        /// <summary>
        /// Builds a window that ends at the latest daily-aggregated date and spans
        /// numberOfIntervals intervals, counting the end point as one of them. It then delegates to
        /// GetMachineFailureTrendsByType. The int arguments are cast to the enums here and are
        /// validated only inside that method.
        /// </summary>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals, int machineFailureType, int? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            // The end of the window comes from the daily aggregation task log, not from the
            // current time.
            var latestDate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.DailyAggregationTask, this.DatabaseContext.VirtualSiteContext);
            TimeSpan intervalTime;
            // When the helper returns DateTime.MinValue, subtracting any positive span from it
            // would throw, so the window collapses to zero length instead.
            if (latestDate > DateTime.MinValue)
            {
                // With n intervals the span covers n - 1 lengths, so the start and end points give
                // n buckets; for example, 60 minutes times 24 intervals goes back 23 * 60 = 1380
                // minutes. A zero or negative count gives a zero span.
                intervalTime = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                intervalTime = TimeSpan.FromMinutes(0);
            }
            // startDate always has a value here, so the callee validates the range whenever
            // "FailureTrend" is requested.
            DateTime? startDate = latestDate - intervalTime;
            DateTime? endDate = latestDate;
            return GetMachineFailureTrendsByType(startDate, endDate, intervalLength, (MachineFaultStateCode)machineFailureType, (SessionSupportCode?)sessionSupport, propertiesToLoad);
        }

        /// <summary>
        /// Get Machine Fault Trends
        /// </summary>
        /// <param name="startDate">The start date/time</param>
        /// <param name="endDate">The end date/time.  If no end date is provided, the end date will be DateTime.MaxValue</param>
        /// <param name="intervalLength">In Minutes</param>
        /// <param name="machineFailureType">The machine fault state type of the machines to filter by</param>
        /// <param name="sessionSupport">The session support type of the machines to filter by</param>
        /// <returns>The machine failure trend counts for the given duration and interval</returns>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByType(DateTime? startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType, SessionSupportCode? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            // Range, interval and interval-count checks only matter when trend data will be
            // loaded; the plain counts use a single summary date and skip them.
            if (startDate.HasValue && propertiesToLoad.Contains("FailureTrend"))
            {
                ValidationHelper.ValidateStartEndDates(startDate.Value, endDate);
                ValidationHelper.ValidateIntervalLength(intervalLength);
                ValidationHelper.ValidateNumberOfIntervals(startDate.Value, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            }

            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), (int)machineFailureType);
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);

            // startDateT drives granularity selection and, with endDateT, bounds the trend load;
            // the count query further down does not use them.
            var startDateT = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var endDateT = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Starts from every value of MachineFaultStateCode as an int; the two removals below
            // then drop the codes that are never counted.
            var codesToQuery = new List<MachineFaultStateCode>(((MachineFaultStateCode[])Enum.GetValues(typeof(MachineFaultStateCode)))
                                                          .Cast<MachineFaultStateCode>())
                                                          .Cast<int>()
                                                          .ToList();

            //'Completed', 'Undefined' are not reported to AI
            codesToQuery.Remove((int)MachineFaultStateCode.FMSState_Completed);
            codesToQuery.Remove((int)MachineFaultStateCode.FMSState_Undefined);

            // A specific type keeps only its own code; NotSet keeps every code left in
            // codesToQuery.
            var codesToSearch = codesToQuery.Where(x => x == (int) machineFailureType ||
                                        machineFailureType == MachineFaultStateCode.NotSet)
                                        .ToList();

            // -1 is the "no session support filter" sentinel; each query tests "SessionSupport ==
            // sessSuport || sessSuport == -1".
            var sessSuport = sessionSupport.HasValue ? (int) sessionSupport : -1;

            // Granularity is chosen from the query start date, so the count query reads summary
            // rows at the same granularity the helper picks for that date.
            var granularity = TrendHelper.GetGranularity(startDateT, this.DatabaseContext.VirtualSiteContext);
            // The count date uses the minute aggregation task's latest date, while the Latest
            // overload above uses the daily task.
            var latestDate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.MinuteAggregationTask, this.DatabaseContext.VirtualSiteContext);
            DateTime countQueryDate;

            // An end date earlier than the newest data is snapped with AdjustTimelineDate and
            // counted there. A missing end date, or one at or beyond the newest data, falls back
            // to latestDate, so counts never point past aggregated data.
            if (endDate.HasValue && endDate.Value < latestDate)
            {
                countQueryDate = TrendHelper.AdjustTimelineDate(endDate.Value, intervalLength);
            }
            else
            {
                countQueryDate = latestDate;
            }
            //This joining query will return a total for each failure type requested.
            var failureLogQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(machineFailure => machineFailure.Granularity == granularity)
                .Where(machineFailure => machineFailure.FailureCategory == (int) SummaryFailureCategory.Machine)
                .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                .Where(machineFailure => codesToSearch.Contains(machineFailure.FailureCode))
                .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .GroupBy(machineFailure => machineFailure.FailureCode);

            // Still a database query; it sums FailureCount per failure code and runs only when
            // ToList is called in the join below.
            var failureLogQueryWithSum = failureLogQuery.Select(machineGroup => new
            {
                machineGroup.Key,
                Sum = machineGroup.Sum(x => x.FailureCount)
            });

            // Left join in memory, driven by codesToSearch, so every requested code yields an
            // entry even without rows. For example, codes {A, B} with only A summing to 5 gives A
            // = 5 and B = 0.
            var failureCountsByType = (from failureCode in codesToSearch
                                           join failureCounts in failureLogQueryWithSum.ToList() on failureCode equals failureCounts.Key into
                                               codesWithData
                                           from failureJoined in codesWithData.DefaultIfEmpty()
                                           select new MachineFailureTrend
                                           {
                                               // failureJoined is null when DefaultIfEmpty supplied
                                               // no match, which is how missing codes become zero.
                                               TotalFailureCount = failureJoined == null ? 0 : failureJoined.Sum,
                                               MachineFailureType = failureCode,
                                               TotalFailureDate = countQueryDate
                                           }).ToList();

            //for the 'All' case, we're looking at total counts, so add them up
            if (machineFailureType == MachineFaultStateCode.NotSet)
            {
                // In the NotSet case a synthetic entry with MachineFailureType -1 holds the total
                // of the per-code entries (for example 3 + 0 + 2 = 5). The trend and breakdown
                // steps below treat -1 as "any code".
                failureCountsByType.Add(new MachineFailureTrend
                {
                    MachineFailureType = -1,
                    TotalFailureCount = failureCountsByType.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = countQueryDate
                });
            }

            //if the request requires load trend information, go get it
            if (startDate.HasValue && propertiesToLoad.Contains("FailureTrend"))
            {
                // Loads rows for all requested codes once and reuses them for every entry, instead
                // of querying per code.
                var data = LoadTrendData(codesToSearch, startDateT, endDateT, intervalLength, sessionSupport);

                foreach (var machineFail in failureCountsByType)
                {
                    // Each entry filters the shared rows in memory by its own code; the -1 entry
                    // keeps every row, so its trend covers all codes.
                    machineFail.FailureTrend =
                        GetMachineFailureTrendByType(data, startDate.Value, endDate, intervalLength,
                            (MachineFaultStateCode) machineFail.MachineFailureType).ToList();
                }
            }

            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (var machineFail in failureCountsByType)
                {
                    // Runs separate queries for each entry, all at countQueryDate so the breakdown
                    // matches the totals; in the NotSet case that is one pair of queries per code
                    // plus one for the -1 entry.
                    machineFail.DesktopGroupBreakdown = GetMachineFailureDesktopGroupBreakdown(countQueryDate,(MachineFaultStateCode) machineFail.MachineFailureType,  sessionSupport).ToList();
                }
            }


            // The result is an in-memory list, so further query operators run in memory, not in
            // the database.
            return failureCountsByType.AsQueryable();
        }

        /// <summary>
        /// Lists active desktop groups visible to the user, each paired with the summed machine
        /// failures at one summary date. Groups without failures get 0, and the list is sorted by
        /// count descending and then by name.
        /// </summary>
        private IQueryable<DesktopGroupBreakdown> GetMachineFailureDesktopGroupBreakdown(DateTime date, MachineFaultStateCode faultState, SessionSupportCode? sessionSupport)
        {
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport : -1;

            // Only groups with LifecycleState 0 and a matching session support are listed; the
            // list is materialized so the join below runs in memory.
            var desktopGroups = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.DesktopGroups)
                .Where(dg => dg.LifecycleState == 0)
                .Where(dg => dg.SessionSupport == sessSuport || sessSuport == -1)
                .Select(dg => new DesktopGroupDataTransfer { Id = dg.Id, Name = dg.Name })
                .ToList();

            var granularity = TrendHelper.GetGranularity(date, this.DatabaseContext.VirtualSiteContext);
            // Truncates the date to the chosen granularity, relying on finer granularities
            // comparing lower. For example, 14:37:52 becomes 14:00 at hour granularity, 00:00 at
            // day granularity, and 14:37:00 at anything finer than an hour.
            var summaryDate = new DateTime(date.Year, date.Month, date.Day, granularity < Granularity.GRANULARITY_DAY ? date.Hour : 0, granularity < Granularity.GRANULARITY_HOUR ? date.Minute : 0, 0);

            // Failure code -1 matches every code, and Completed and Undefined are excluded here
            // directly because this query does not use a code list. Rows are summed per desktop
            // group entity and projected to Id and Name.
            var failureCountsByGroup = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(machineFailure => machineFailure.FailureCategory == (int)SummaryFailureCategory.Machine)
                .Where(machineFailure => machineFailure.Granularity == granularity)
                .Where(machineFailure => machineFailure.SummaryDate == summaryDate)
                .Where(machineFailure => machineFailure.FailureCode == (int)faultState || (int)faultState == -1)
                .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .Where(machineFailure => machineFailure.FailureCode != (int) MachineFaultStateCode.FMSState_Completed &&
                                         machineFailure.FailureCode != (int) MachineFaultStateCode.FMSState_Undefined)
                .GroupBy(machineFailure => machineFailure.DesktopGroup)
                .Select(desktopGroupGroup => new 
                {
                    DesktopGroup = new DesktopGroupDataTransfer { Id = desktopGroupGroup.Key.Id, Name = desktopGroupGroup.Key.Name },
                    Count = desktopGroupGroup.Sum(x => x.FailureCount)
                });


            // The join is driven by desktopGroups, so failures belonging to groups outside that
            // list (such as a non-zero LifecycleState) are dropped. Ties in count are ordered by
            // name: A=4, B=0, C=4 gives A, C, B.
            return (from failureJoinedInfo in (from dg in desktopGroups
                                    join failureCounts in failureCountsByGroup.ToList()
                                        on dg.Id equals failureCounts.DesktopGroup.Id into
                                        groupsWithData
                                    from failureJoined in groupsWithData.DefaultIfEmpty()
                                    select new { dg, failureJoined })
                                    orderby (failureJoinedInfo.failureJoined == null ? 0 : failureJoinedInfo.failureJoined.Count) descending,
                                            failureJoinedInfo.dg.Name ascending
                                    select new DesktopGroupBreakdown() { 
                                              Count = failureJoinedInfo.failureJoined == null ? 0 : failureJoinedInfo.failureJoined.Count, 
                                              DesktopGroup = failureJoinedInfo.dg 
                                          }).AsQueryable();
        }


        /// <summary>
        /// Load Failure Summary data into memory for the requested time period, failure type, and scope
        /// </summary>
        private IList<KeyValuePair<FailureLogSummary, int>> LoadTrendData(List<int> types,
            DateTime startDate, DateTime endDate, int intervalLength, SessionSupportCode? sessionSupport)
        {

            // Same -1 sentinel as above, meaning no session support filter.
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport : -1;

            // Granularity here comes from the interval length, unlike the count queries, which
            // derive it from a date.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // When the helper returns the AllDay value, no hour filter applies; otherwise only
            // rows whose SummaryDate falls in that hour are kept.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // The date range is half-open: rows at exactly endDate are excluded and rows at
            // startDate are included.
            var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(failureLog => failureLog.FailureCategory == (int)SummaryFailureCategory.Machine)
                .Where(failureLog => failureLog.Granularity == granularity)
                .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)
                .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(failureLog => failureLog.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .Where(failureLog => types.Contains(failureLog.FailureCode));

            // Materializes the rows and pairs each with its FailureCode as the Value, so callers
            // can filter by code without touching the entity.
            return q.Select(failureLog => new { failureLog, failureLog.FailureCode }).ToList()
                .Select(fl=>new KeyValuePair<FailureLogSummary, int>(fl.failureLog, fl.FailureCode)).ToList();
        }

        /// <summary>
        /// Get Machine Fault Trends
        /// </summary>
        /// <param name="startDate">The start date/time</param>
        /// <param name="intervalLength">In Minutes</param>
        /// <param name="machineFailureType">The machine fault state type of the machines to filter by</param>
        private IQueryable<TrendItem> GetMachineFailureTrendByType(IList<KeyValuePair<FailureLogSummary, int>> rawTrendData, DateTime startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType)
        {

            // Interval buckets are aligned to this offset derived from the start date, not to
            // midnight.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // First sums FailureCount per SummaryDate, then moves each date back by ((Date -
            // offset) ticks mod interval ticks) to its bucket start; with 60-minute intervals, a
            // point 25 minutes past a boundary moves back 25 minutes. Each bucket keeps the Max of
            // its per-date sums, so points of 4 and 7 yield 7, not 11.
            var groupedData =
                rawTrendData.Where(failure => (int) machineFailureType == failure.Value ||
                                              (int) machineFailureType == -1).GroupBy(failure => failure.Key.SummaryDate)
                    .Select(minuteGrouping => new TrendItem
                    {
                        Date = minuteGrouping.Key,
                        Value = minuteGrouping.Sum(x=>x.Key.FailureCount)
                    })
                    .GroupBy(failure => failure.Date.AddTicks(failure.Date.Subtract(intervalOffset).Ticks % (intervalLength*TimeSpan.TicksPerMinute) *-1))
                    .Select(intervalGrouping => new TrendItem
                                                {
                                                    Date = intervalGrouping.Key,
                                                    Value = intervalGrouping.Max(x=>x.Value)
                                                });
            
            // The original start and end dates, not the adjusted query dates, set the timeline
            // here, with the false flag and the daily aggregation task.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, groupedData.ToList(), false, this.DatabaseContext.TaskLogs, DataManagementTask.DailyAggregationTask, this.DatabaseContext.VirtualSiteContext);
        }


        /// <summary>
        /// Failure trend with optional filters: an empty collection for failure types, desktop
        /// groups or session support means no filter on that dimension. With an empty failure type
        /// filter, every FailureCode in the machine category counts, including ones the by-type
        /// method removes.
        /// </summary>
        public IQueryable<TrendItem> GetMachineFailureTrend(DateTime startDate, DateTime? endDate,
            int intervalLength, Collection<MachineFaultStateCode> machineFailureTypeFilter,
            Collection<Guid> desktopGroupsFilter, Collection<SessionSupportCode> sessionSupportFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            // Each value in the filter collections is checked against its enum before being used
            // as a plain int in queries.
            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), machineFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());
            
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);


            // Rows come back fully materialized, so grouping below runs in memory.
            var rawData = LoadTrendData(queryStartDate, queryEndDate, intervalLength, machineFailureTypeFilter.Cast<int>().ToList(), sessionSupportFilter.Cast<int>().ToList(), desktopGroupsFilter.ToList());


            // Rows are limited again to [queryStartDate, queryEndDate) and then grouped in two
            // stages, as in GetMachineFailureTrendByType. Rows sharing a SummaryDate are summed,
            // and each interval bucket keeps the largest per-date sum.
            var groupedData =
                rawData.Where(failure => failure.SummaryDate < queryEndDate && failure.SummaryDate >= queryStartDate).GroupBy(failure=>failure.SummaryDate)
                    .Select(minuteGrouping => new TrendItem
                                {
                                    Date = minuteGrouping.Key,
                                    Value = minuteGrouping.Sum(x => x.FailureCount)
                                })
                    .GroupBy(failure => failure.Date.AddTicks(failure.Date.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                    .Select(minuteGrouping => new TrendItem
                                                  {
                                                      Date = minuteGrouping.Key,
                                                      Value = minuteGrouping.Max(x => x.Value)
                                                  });
            
            // Fills the timeline from the caller's original dates, with the false flag and the
            // daily aggregation task, like the by-type trend.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, groupedData.ToList(), false, this.DatabaseContext.TaskLogs, DataManagementTask.DailyAggregationTask, this.DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Total machine failures at one summary point, across all codes except Completed and
        /// Undefined, optionally limited by session support. A null date falls back to the latest
        /// daily-aggregated date.
        /// </summary>
        public int GetMachineFailureCount(DateTime? date, SessionSupportCode? sessionSupport)
        {
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport : -1;

            DateTime querydate;
            if (date.HasValue)
            {
                querydate = date.Value;
            }
            else
            {
                querydate = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.DailyAggregationTask,
                    this.DatabaseContext.VirtualSiteContext);
            }

            // Granularity follows from the date, and the date is then snapped to that granularity
            // so it equals a stored SummaryDate exactly; the query uses equality, not a range.
            var granularity = TrendHelper.GetGranularity(querydate, this.DatabaseContext.VirtualSiteContext);

            DateTime countQueryDate = TrendHelper.AdjustTimelineDate(querydate, granularity);

            // Returns the sum of FailureCount over the matching rows.
            // DefaultIfEmpty(0) makes the result 0 when no rows match, instead of failing on an
            // empty Sum.
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                .Where(machineFailure => machineFailure.FailureCategory == (int)SummaryFailureCategory.Machine)
                .Where(machineFailure => machineFailure.Granularity == granularity)
                .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.FMSState_Completed)
                .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.FMSState_Undefined)
                .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .Select(machineFailure => machineFailure.FailureCount).DefaultIfEmpty(0).Sum();
        }

        /// <summary>
        /// Each list filter is skipped when the list is empty, and the date range is half-open at
        /// endDate. The result is a materialized list, so all the Where clauses run in the
        /// database.
        /// </summary>
        private IList<FailureLogSummary> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, List<int> machineFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            var granularity = TrendHelper.GetGranularity(intervalLength);
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            return DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(failureLog => failureLog.FailureCategory == (int)SummaryFailureCategory.Machine)
                .Where(failureLog => failureLog.Granularity == granularity)
                .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)
                .Where(failureLog => machineFailureTypes.Contains(failureLog.FailureCode) || machineFailureTypes.Count == 0)
                .Where(failureLog => sessionSupport.Contains(failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                .Where(failureLog => desktopGroups.Contains(failureLog.DesktopGroup.Id) || desktopGroups.Count == 0).ToList();
        }

        /// <summary>
        /// Average load per timeline bucket, limited to machines with the Desktop role and
        /// optionally to given desktop groups and machine SIDs (empty means all). Intervals under
        /// 60 minutes read raw LoadIndexes; longer ones read pre-aggregated LoadIndexSummaries.
        /// </summary>
        public IQueryable<LoadIndexTrendItem> GetEffectiveLoadIndexTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection<string> machineSids)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Shorter interval lengths only query LoadIndex, otherwise use LoadIndexSummary.  
            if (intervalLength < 60)
            {
                // Raw readings are materialized and snapped to whole minutes relative to
                // intervalOffset, then averaged per minute. Null readings count as 0 and the int
                // cast truncates, so Cpu readings 10, null and 25 give (10 + 0 + 25) / 3 = 11.67,
                // stored as 11.
                var rawData = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.LoadIndexes)
                    .Where(li => li.CreatedDate >= queryStartDate && li.CreatedDate < queryEndDate)
                    .Where(li => desktopGroups.Contains(li.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                    .Where(li => machineSids.Contains(li.Machine.Sid) || machineSids.Count == 0)
                    .Where(li => li.Machine.MachineRole == (int)VDAType.Desktop)
                    .ToList()
                    .GroupBy(loadIndex => loadIndex.CreatedDate.AddTicks(loadIndex.CreatedDate.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                    .Select(minuteGrouping => new
                    {
                        Date = minuteGrouping.Key,
                        EffectiveLoadIndex = (int)minuteGrouping.Average(li => li.EffectiveLoadIndex),
                        Cpu = (int)minuteGrouping.Average(li => li.Cpu ?? 0),
                        Memory = (int)minuteGrouping.Average(li => li.Memory ?? 0),
                        Network = (int)minuteGrouping.Average(li => li.Network ?? 0),
                        Disk = (int)minuteGrouping.Average(li => li.Disk ?? 0),
                        SessionCount = (int)minuteGrouping.Average(li => li.SessionCount ?? 0)
                    }).ToList()
                    .Select(q => new LoadIndexTrendItem
                    {
                        Date = q.Date,
                        EffectiveLoadIndex = q.EffectiveLoadIndex,
                        Breakdown = new Collection<KeyValuePair>
                        {
                            new KeyValuePair { Key = (int)LoadIndexType.Cpu, Value = q.Cpu},
                            new KeyValuePair { Key = (int)LoadIndexType.Memory, Value = q.Memory},
                            new KeyValuePair { Key = (int)LoadIndexType.Network, Value = q.Network},
                            new KeyValuePair { Key = (int)LoadIndexType.Disk, Value = q.Disk},
                            new KeyValuePair { Key = (int)LoadIndexType.SessionCount, Value = q.SessionCount},
                        }
                    }).ToList();

                // This branch passes queryEndDate rather than endDate as the timeline end; the
                // flag is true and the task is hourly aggregation.
                return TrendHelper.GroupByTimeline(startDate, queryEndDate, intervalLength, rawData, true, this.DatabaseContext.TaskLogs, DataManagementTask.HourlyAggregationTask, this.DatabaseContext.VirtualSiteContext);
            }
            else
            {
                // The hour filter and granularity both depend on the interval length, so only
                // summary rows of the matching granularity (and hour, when set) are read.
                var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
                var granularity = TrendHelper.GetGranularity(intervalLength);

                // Sums per SummaryDate in the database, snaps dates to whole minutes relative to
                // the offset and sums again, then divides each metric sum by the row count to get
                // a weighted average. For example, counts 2 and 6 with Cpu sums 100 and 500 give
                // 600 / 8 = 75, and a count of 0 gives 0 rather than dividing.
                var rawData = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.LoadIndexSummaries)
                    .Where(loadIndex => loadIndex.SummaryDate >= queryStartDate && loadIndex.SummaryDate < queryEndDate)
                    .Where(loadIndex => loadIndex.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    .Where(loadIndex => desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                    .Where(loadIndex => machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                    .Where(loadIndex => loadIndex.Machine.MachineRole == (int)VDAType.Desktop)
                    .Where(loadIndex => loadIndex.Granularity == granularity)
                    .GroupBy(loadIndex => loadIndex.SummaryDate)
                    .Select(loadIndexGroup => new
                    {
                        Date = loadIndexGroup.Key,
                        Count = loadIndexGroup.Sum(li => li.SumCount),
                        EffectiveLoadIndex = loadIndexGroup.Sum(li => li.SumLoadIndex),
                        Cpu = loadIndexGroup.Sum(li => li.SumCpu),
                        Memory = loadIndexGroup.Sum(li => li.SumMemory),
                        Network = loadIndexGroup.Sum(li => li.SumNetwork),
                        Disk = loadIndexGroup.Sum(li => li.SumDisk),
                        SessionCount = loadIndexGroup.Sum(li => li.SumSessionCount)
                    }).ToList()
                    .Select(loadIndexGroup => new
                    {
                        Date = loadIndexGroup.Date.AddTicks(loadIndexGroup.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1),
                        Count = loadIndexGroup.Count,
                        EffectiveLoadIndex = loadIndexGroup.EffectiveLoadIndex,
                        Cpu = loadIndexGroup.Cpu,
                        Memory = loadIndexGroup.Memory,
                        Network = loadIndexGroup.Network,
                        Disk = loadIndexGroup.Disk,
                        SessionCount = loadIndexGroup.SessionCount
                    }).ToList()
                    .GroupBy(q => q.Date)
                    .Select(loadIndexGroup => new
                    {
                        Date = loadIndexGroup.Key,
                        Count = loadIndexGroup.Sum(q => q.Count),
                        EffectiveLoadIndex = loadIndexGroup.Sum(q => q.EffectiveLoadIndex),
                        Cpu = loadIndexGroup.Sum(q => q.Cpu),
                        Memory = loadIndexGroup.Sum(q => q.Memory),
                        Network = loadIndexGroup.Sum(q => q.Network),
                        Disk = loadIndexGroup.Sum(q => q.Disk),
                        SessionCount = loadIndexGroup.Sum(q => q.SessionCount)
                    }).ToList()
                    .Select(q => new LoadIndexTrendItem
                    {
                        Date = q.Date,
                        EffectiveLoadIndex = q.Count == 0 ? 0 : q.EffectiveLoadIndex / q.Count,
                        Breakdown = new Collection<KeyValuePair>
                        {
                            new KeyValuePair { Key = (int)LoadIndexType.Cpu, Value = q.Count == 0 ? 0 :  q.Cpu / q.Count},
                            new KeyValuePair { Key = (int)LoadIndexType.Memory, Value = q.Count == 0 ? 0 :  q.Memory / q.Count},
                            new KeyValuePair { Key = (int)LoadIndexType.Network, Value = q.Count == 0 ? 0 :  q.Network / q.Count},
                            new KeyValuePair { Key = (int)LoadIndexType.Disk, Value = q.Count == 0 ? 0 :  q.Disk / q.Count},
                            new KeyValuePair { Key = (int)LoadIndexType.SessionCount, Value = q.Count == 0 ? 0 :  q.SessionCount / q.Count},
                        }
                    }).ToList();

                // Unlike the short-interval branch, this one passes the caller's endDate as the
                // timeline end.
                return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, rawData, true, this.DatabaseContext.TaskLogs, DataManagementTask.HourlyAggregationTask, this.DatabaseContext.VirtualSiteContext);
            }
        }

        /// <summary>
        /// Returns one trend per requested load index type, or per LoadIndexType value when
        /// indexTypes is empty. Each type's trend is the record-count-weighted average of that
        /// metric per bucket.
        /// </summary>
        public IQueryable<LoadIndexTrend> GetLoadIndexTrend(DateTime startDate, DateTime? endDate,
            int intervalLength,
            Collection<Guid> desktopGroups, Collection<string> machineSids,
            Collection<LoadIndexType> indexTypes)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            ValidationHelper.ValidateEnum(typeof(LoadIndexType), indexTypes.Cast<int>().ToList());

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Types are kept in enum declaration order, so the returned trends follow that order,
            // not the order of indexTypes.
            var typesRequested = new List<LoadIndexType>(((LoadIndexType[])Enum.GetValues(typeof(LoadIndexType))).Cast<LoadIndexType>());
            typesRequested = typesRequested.Where(x => indexTypes.Contains(x) || indexTypes.Count == 0).ToList();

            // Data grouped by date; Count is the number of records merged into each date, the others are sums of the readings
            var metrics = new[]
            {
                new
                {
                    // A dummy element fixes the anonymous type's shape, with nullable metric sums,
                    // so both branches can assign their query results to the same variable;
                    // anonymous types with identical property names, types and order are one type.
                    Date = default(DateTime),
                    Count = 0,
                    EffectiveLoadIndex = 0,
                    Cpu = (int?)null,
                    Memory = (int?)null,
                    Network = (int?)null,
                    Disk = (int?)null,
                    SessionCount = (int?)null
                }
            }.ToList();

            // Removes the dummy element, leaving only the shape; both branches below replace the
            // list anyway.
            metrics.Clear();

            // Shorter interval lengths only query LoadIndex, otherwise use LoadIndexSummary.  
            if (intervalLength < 60)
            {
                // Groups raw readings by exact CreatedDate in the database; Count is the row
                // count. A null reading adds nothing to its sum but still adds to Count.
                metrics = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.LoadIndexes)
                    .Where(loadIndex => loadIndex.CreatedDate >= queryStartDate && loadIndex.CreatedDate < queryEndDate)
                    .Where(loadIndex => desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                    .Where(loadIndex => machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                    .Where(loadIndex => loadIndex.Machine.MachineRole == (int)VDAType.Desktop)
                    .GroupBy(loadIndex => loadIndex.CreatedDate)
                    .Select(loadIndexGroup => new
                    {
                        Date = loadIndexGroup.Key,
                        Count = loadIndexGroup.Count(),
                        EffectiveLoadIndex = loadIndexGroup.Sum(li => li.EffectiveLoadIndex),
                        Cpu = loadIndexGroup.Sum(li => li.Cpu),
                        Memory = loadIndexGroup.Sum(li => li.Memory),
                        Network = loadIndexGroup.Sum(li => li.Network),
                        Disk = loadIndexGroup.Sum(li => li.Disk),
                        SessionCount = loadIndexGroup.Sum(li => li.SessionCount)
                    }).ToList();
            }
            else
            {
                var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
                var granularity = TrendHelper.GetGranularity(intervalLength);

                // Summary rows already carry per-row counts and sums, so Count sums SumCount. The
                // metric sums are cast to int? to match the shape fixed above.
                metrics = DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.LoadIndexSummaries)
                    .Where(loadIndex => loadIndex.SummaryDate >= queryStartDate && loadIndex.SummaryDate < queryEndDate)
                    .Where(loadIndex => loadIndex.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    .Where(loadIndex => desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                    .Where(loadIndex => machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                    .Where(loadIndex => loadIndex.Machine.MachineRole == (int)VDAType.Desktop)
                    .Where(loadIndex => loadIndex.Granularity == granularity)
                    .GroupBy(loadIndex => loadIndex.SummaryDate)
                    .Select(loadIndexGroup => new
                    {
                        Date = loadIndexGroup.Key,
                        Count = loadIndexGroup.Sum(li => li.SumCount),
                        EffectiveLoadIndex = loadIndexGroup.Sum(li => li.SumLoadIndex),
                        Cpu = (int?)loadIndexGroup.Sum(li => li.SumCpu),
                        Memory = (int?)loadIndexGroup.Sum(li => li.SumMemory),
                        Network = (int?)loadIndexGroup.Sum(li => li.SumNetwork),
                        Disk = (int?)loadIndexGroup.Sum(li => li.SumDisk),
                        SessionCount = (int?)loadIndexGroup.Sum(li => li.SumSessionCount)
                    }).ToList();
            }


            // Filled with one LoadIndexTrend per entry of typesRequested.
            var returnData = new List<LoadIndexTrend>();

            foreach (var type in typesRequested)
            {
                var indexTrend = new LoadIndexTrend {LoadIndexType = (int)type};

                // Now grouping is done by the count of the records that were aggregated into each loadIndexGroup
                switch (type)
                {
                    // Re-buckets to whole minutes relative to the offset and divides the metric
                    // sum by the count sum. int? divided by int truncates before widening to
                    // double?, so sums of 90 and 60 over counts of 2 and 2 give 150 / 4 = 37. A
                    // zero count yields null, not 0.
                    case LoadIndexType.Cpu:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                                {
                                    Date = intervalGroup.Key,
                                    Value =
                                        intervalGroup.Sum(li => li.Count) == 0
                                            ? (double?) null
                                            : intervalGroup.Sum(li => li.Cpu)/intervalGroup.Sum(li => li.Count)
                                }).ToList();
                        break;
                    // Same bucketing and weighted average as Cpu, applied to Disk.
                    case LoadIndexType.Disk:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) == 0
                                        ? (double?)null
                                        : intervalGroup.Sum(li => li.Disk) / intervalGroup.Sum(li => li.Count)
                            }).ToList();
                        break;
                    // EffectiveLoadIndex sums are non-nullable ints, so the quotient is truncated
                    // integer division before conversion; a zero count still yields null.
                    case LoadIndexType.EffectiveLoadIndex:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value = intervalGroup.Sum(li => li.Count) == 0 ? null : intervalGroup.Sum(li => li.EffectiveLoadIndex)/intervalGroup.Sum(li=>li.Count)
                                 
                            }).ToList();
                        break;
                    // Same bucketing and weighted average as Cpu, applied to Memory.
                    case LoadIndexType.Memory:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) == 0
                                        ? (double?)null
                                        : intervalGroup.Sum(li => li.Memory) / intervalGroup.Sum(li => li.Count)
                            }).ToList();
                        break;
                    // Same bucketing and weighted average as Cpu, applied to Network.
                    case LoadIndexType.Network:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) == 0
                                        ? (double?)null
                                        : intervalGroup.Sum(li => li.Network) / intervalGroup.Sum(li => li.Count)
                            }).ToList();
                        break;
                    // Same bucketing and weighted average as Cpu, applied to SessionCount.
                    case LoadIndexType.SessionCount:
                        indexTrend.Trend = metrics.GroupBy(i => i.Date.AddTicks(i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute * -1))
                            .Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) == 0
                                        ? (double?)null
                                        : intervalGroup.Sum(li => li.SessionCount) / intervalGroup.Sum(li => li.Count)
                            }).ToList();
                        break;
                }

                // Each type's buckets are fitted to the timeline separately, using the caller's
                // start and end dates, the true flag and the hourly aggregation task.
                indexTrend.Trend = TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, indexTrend.Trend, true, this.DatabaseContext.TaskLogs, DataManagementTask.HourlyAggregationTask, this.DatabaseContext.VirtualSiteContext).ToList();

                returnData.Add(indexTrend);
            }


            // Returns the in-memory list as a queryable, so further operators run in memory.
            return returnData.AsQueryable();
        }
    }
}
