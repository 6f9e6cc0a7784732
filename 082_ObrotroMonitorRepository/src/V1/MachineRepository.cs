/*
 * Reads machine fault-state failure summaries and machine load index data from the database
 * context and turns them into failure totals, trend series, per-desktop-group breakdowns and load
 * index trends. Each public method first validates dates, interval length and enum values through
 * ValidationHelper, then derives the query window from TrendHelper. It filters the context tables
 * through DelegatedAdminHelper.Filter with the user given at construction, and buckets the rows
 * into intervals in memory. Most results then pass through TrendHelper.GroupByTimeline against the
 * task logs before being returned. The two private LoadTrendData overloads supply the raw failure
 * rows to the trend methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using FailureCategory = Obrotro.Monitor.Model.Enums.FailureCategory;
using LoadIndexType = Obrotro.Monitor.Repository.VShared.LoadIndexType;
using Machine = Obrotro.Monitor.Model.V1.Machine;
using Session = Obrotro.Monitor.Model.V1.Session;
using FailureLogSummary = Obrotro.Monitor.Model.V1.FailureLogSummary;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// Every query against failure summaries, desktop groups, load indexes and load index summaries
    /// starts from DelegatedAdminHelper.Filter with the stored user. Task logs go to TrendHelper
    /// unfiltered.
    /// </summary>
    public class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Set once in the constructor and passed to every DelegatedAdminHelper.Filter call in the
        /// class.
        /// </summary>
        private Obrotro.Monitor.InterService.IUserObjects _delegatedAdminUser;

        public MachineRepository(DatabaseContext dbContext, Obrotro.Monitor.InterService.IUserObjects delegatedAdminUser)
            : base(dbContext)
        {
            _delegatedAdminUser = delegatedAdminUser; 
        }

        /// <summary>
        /// Builds a window that ends at the latest date with TrendsSummary data and covers
        /// numberOfIntervals intervals counted backwards, with the latest point as the last one.
        /// For example, intervalLength 60 and numberOfIntervals 24 give an offset of 1380 minutes,
        /// so the start is 23 hours before the latest date. Zero or negative interval counts give a
        /// zero-length window.
        /// </summary>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByTypeLatest(int intervalLength, int numberOfIntervals, int machineFailureType, int? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            var latestDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.TrendsSummary);
            TimeSpan offsetFromLatest;
            // With no recorded data the latest date is DateTime.MinValue, and subtracting a
            // positive offset from it would throw ArgumentOutOfRangeException, so the offset is
            // forced to zero.
            if (latestDate > DateTime.MinValue)
            {
                offsetFromLatest = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                offsetFromLatest = TimeSpan.FromMinutes(0);
            }
            // The start date is never null here, so the callee's FailureTrend branch runs whenever
            // that property is requested.
            DateTime? startDate = latestDate - offsetFromLatest;
            DateTime? endDate = latestDate;
            // The ints are cast to enums unchecked; the callee's ValidateEnum calls reject
            // undefined values.
            return GetMachineFailureTrendsByType(startDate, endDate, intervalLength, (MachineFaultStateCode)machineFailureType, (SessionSupportCode?)sessionSupport, propertiesToLoad);
        }

        /// <summary>
        /// Returns one MachineFailureTrend per fault code (Unknown and NotFaulted excluded) with
        /// its total at a single count date. Unknown as the requested type means all codes plus one
        /// aggregate entry. FailureTrend and DesktopGroupBreakdown are filled only when their names
        /// appear in propertiesToLoad.
        /// </summary>
        public IQueryable<MachineFailureTrend> GetMachineFailureTrendsByType(DateTime? startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType, SessionSupportCode? sessionSupport, IEnumerable<string> propertiesToLoad)
        {
            // The range checks apply only when a trend series is requested, because the totals
            // read a single count date and do not use the range.
            if (startDate != null && propertiesToLoad.Contains("FailureTrend"))
            {
                ValidationHelper.ValidateStartEndDates(startDate.Value, endDate);
                ValidationHelper.ValidateIntervalLength(intervalLength);
                ValidationHelper.ValidateNumberOfIntervals(startDate.Value, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            }
            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), (int)machineFailureType);
            // A null session support is passed on as a null int and stands for no session filter.
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);

            // These aligned bounds are used only by the trend series loading further down.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // Builds the list of every defined fault code as ints, then drops Unknown and
            // NotFaulted, which are never counted as failures.
            var allCodes = ((int[])Enum.GetValues(typeof(MachineFaultStateCode))).Cast<int>().ToList();
            allCodes.Remove((int)MachineFaultStateCode.Unknown);
            allCodes.Remove((int)MachineFaultStateCode.NotFaulted);
            // Unknown selects every remaining code; any other value selects only itself.
            // NotFaulted is no longer in the list, so requesting it yields an empty result.
            List<int> codesToQuery = allCodes.Where(x => x == (int)machineFailureType || machineFailureType == MachineFaultStateCode.Unknown).ToList();

            // -1 is the sentinel for no session support filter; every query below tests "equals
            // sessSuport or sessSuport is -1".
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport.Value : -1;

            // The count date comes from the latest TrendsSnapshot data, while the trend series
            // later reads TrendsSummary data.
            var latestDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.TrendsSnapshot);
            DateTime countQueryDate;
            // An end date earlier than the latest data is aligned to the interval by
            // AdjustTimelineDate. A null or later end date falls back to the latest date, so
            // totals never point past the newest data.
            if (endDate != null && endDate.Value < latestDate)
            {
                countQueryDate = TrendHelper.AdjustTimelineDate(endDate.Value, intervalLength);
            }
            else
            {
                countQueryDate = latestDate;
            }

            // Granularity follows the count query date, whose summary resolution is the one read.
            int granularity = TrendHelper.GetGranularity(countQueryDate, DatabaseContext.VirtualSiteContext);

            // Runs on the server: summary rows at the chosen granularity, fault-state category,
            // exact count date, selected codes and optional session support, grouped by failure
            // code.
            var fl = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                .Where(machineFailure => machineFailure.Granularity == granularity)
                .Where(machineFailure => machineFailure.FailureCategory == (int)FailureCategory.FaultState)
                .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                .Where(machineFailure => codesToQuery.Contains(machineFailure.FailureCode))
                .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .GroupBy(machineFailure => machineFailure.FailureCode);

            // Sums the failure counts per code in the database and casts each sum to int.
            var caclulatedDB = fl.Select(machineGroup => new { MachineFailureCode = machineGroup.Key, TotalFailureCount = (int)machineGroup.Sum(x => x.FailureCount) }); //calculate this in a group by server side

            // Left join in memory from the code list to the database totals, so every requested
            // code appears even without rows. For example, codes {A, B} with only A totalling 5
            // give A = 5 and B = 0.
            var result = from failureCode in codesToQuery
                             join failureCounts in caclulatedDB.ToList() on failureCode equals failureCounts.MachineFailureCode into codesWithData
                             from failureJoined in codesWithData.DefaultIfEmpty()
                             select new MachineFailureTrend
                             {
                                 TotalFailureCount = failureJoined == null ? 0 : failureJoined.TotalFailureCount,
                                 MachineFailureType = failureCode,
                                 TotalFailureDate = countQueryDate
                             };

            // Materialised into a list so the aggregate entry and the optional properties below
            // can be attached to the same objects.
            List<MachineFailureTrend> trends = result.ToList();

            // For an Unknown request, appends an entry with type -1 whose count is the sum of all
            // per-code totals. The methods it is later passed to treat -1 as "all codes".
            if (machineFailureType == MachineFaultStateCode.Unknown)
            {
                trends.Add(new MachineFailureTrend
                {
                    MachineFailureType = -1,
                    TotalFailureCount = result.Sum(x => x.TotalFailureCount),
                    TotalFailureDate = countQueryDate

                });
            }

            // Loads the raw trend rows once for all queried codes. Each trend then picks out its
            // own code from this shared list instead of querying again.
            if (startDate != null && propertiesToLoad.Contains("FailureTrend"))
            {
                IList<KeyValuePair<FailureLogSummary, int>> trendData = LoadTrendData(codesToQuery, queryStartDate, queryEndDate, intervalLength, sessionSupport);
                foreach (var trend in trends)
                {
                    // The -1 aggregate is cast to MachineFaultStateCode, and
                    // GetMachineFailureTrendByType compares it as the int -1, which matches every
                    // loaded row.
                    trend.FailureTrend = GetMachineFailureTrendByType(trendData, startDate.Value, endDate, intervalLength, (MachineFaultStateCode)trend.MachineFailureType).ToList();
                }
            }

            if (propertiesToLoad.Contains("DesktopGroupBreakdown"))
            {
                foreach (var trend in trends)
                {
                    // The breakdown uses the same count date as the totals, so its per-group
                    // counts come from the same summary rows.
                    trend.DesktopGroupBreakdown = GetMachineFailureDesktopGroupBreakdown(countQueryDate, (MachineFaultStateCode)trend.MachineFailureType, sessionSupport).ToList();
                }
            }

            // The trends are already in memory, so the returned queryable runs over LINQ to
            // Objects.
            return trends.AsQueryable();
        }

        /// <summary>
        /// Lists every active desktop group that matches the session support filter, with its fault
        /// count at the given date. Groups without rows get zero, and the list is sorted by count
        /// descending, then name ascending. A faultState of -1 counts all codes except Unknown and
        /// NotFaulted.
        /// </summary>
        private IQueryable<DesktopGroupBreakdown> GetMachineFailureDesktopGroupBreakdown(DateTime date, MachineFaultStateCode faultState, SessionSupportCode? sessionSupport)
        {
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport.Value : -1;

            // Runs immediately; only Id and Name are kept for the join below.
            var allEnabledDesktopGroups = (from dg in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.DesktopGroups)
                                           where dg.LifecycleState == 0  // Limit to active DGs
                                           where dg.SessionSupport == sessSuport || sessSuport == -1
                                           select new DesktopGroupDataTransfer
                                           {
                                               Id = dg.Id,
                                               Name = dg.Name
                                           }).ToList();

            // Granularity is looked up for the date itself, so the summary resolution stored at
            // that point is the one read.
            var granularity = TrendHelper.GetGranularity(date, DatabaseContext.VirtualSiteContext);

            // Truncates the date to the granularity's resolution: the hour is kept only below
            // Daily, the minute only below Hourly, and seconds are always dropped. For example,
            // 14:37:20 at a granularity of at least Hourly but below Daily becomes 14:00:00,
            // matching the SummaryDate of the stored rows.
            var summaryDate = new DateTime(date.Year, date.Month, date.Day,
                                                 granularity < (int)TrendItemGranularity.Daily ? date.Hour : 0,
                                                 granularity < (int)TrendItemGranularity.Hourly ? date.Minute : 0,
                                                 0);

            // Groups by the desktop group entity so the per-group sums and the group's Id and Name
            // come from one server-side query.
            var fl =
                from machineFailure in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                where machineFailure.FailureCategory == (int)FailureCategory.FaultState
                where machineFailure.Granularity == granularity
                where machineFailure.SummaryDate == summaryDate
                where machineFailure.FailureCode == (int)faultState || (int)faultState == -1
                where machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1
                where machineFailure.FailureCode != (int)MachineFaultStateCode.Unknown
                where machineFailure.FailureCode != (int)MachineFaultStateCode.NotFaulted
                group machineFailure by machineFailure.DesktopGroup;


            // Summed per desktop group in the database and materialised before the in-memory join.
            var results = fl.Select(desktopGroupGroup => new DesktopGroupBreakdown
            {
                DesktopGroup = new DesktopGroupDataTransfer
                {
                    Id = desktopGroupGroup.Key.Id,
                    Name = desktopGroupGroup.Key.Name
                },
                Count = desktopGroupGroup.Sum(x => x.FailureCount)
            }).ToList();

            // The join is driven by the enabled group list. Failure rows from groups outside it,
            // such as those with a non-zero LifecycleState, do not appear in the result.
            var test = from dg in allEnabledDesktopGroups
                       join failureCounts in results on dg.Id equals failureCounts.DesktopGroup.Id into groupsWithData
                       from failureJoined in groupsWithData.DefaultIfEmpty()
                       orderby failureJoined == null ? 0 : failureJoined.Count descending, dg.Name ascending
                       select new DesktopGroupBreakdown
                       {
                           Count = failureJoined == null ? 0 : failureJoined.Count,
                           DesktopGroup = dg
                       };

            // Materialised before returning so the sort and join run once.
            return test.ToList().AsQueryable();
        }

        /// <summary>
        /// Loads fault-state summary rows for the given codes inside the half-open range
        /// [startDate, endDate). The granularity is derived from the interval length. When
        /// GetHourToQuery returns a specific hour rather than ETrendDetails.AllDay, the rows are
        /// limited to that hour of the day.
        /// </summary>
        private IList<KeyValuePair<FailureLogSummary, int>> LoadTrendData(List<int> types, DateTime startDate, DateTime endDate, int intervalLength, SessionSupportCode? sessionSupport)
        {
            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport.Value : -1;
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                    .Where(failureLog => failureLog.FailureCategory == (int)FailureCategory.FaultState)
                    .Where(failureLog => failureLog.Granularity == granularity)
                    .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)
                    .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    .Where(failureLog => failureLog.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                    .Where(failureLog => types.Contains(failureLog.FailureCode));

            // LINQ to Entities cannot call the KeyValuePair constructor, so the rows are projected
            // to an anonymous type, materialised, and only then wrapped as row and failure code
            // pairs.
            return q.Select(fl => new { failureLog = fl, fl.FailureCode }).ToList().Select(fl => new KeyValuePair<FailureLogSummary, int>(fl.failureLog, fl.FailureCode)).ToList();
        }

        /// <summary>
        /// Filters the shared rows to one code, where -1 means all codes, and sums the counts per
        /// summary date across desktop groups and codes. It then buckets those per-date totals into
        /// intervals aligned to intervalOffset and keeps the peak per interval, not the sum.
        /// GroupByTimeline places the buckets on the final timeline.
        /// </summary>
        private IQueryable<TrendItem> GetMachineFailureTrendByType(IList<KeyValuePair<FailureLogSummary, int>> rawTrendData, DateTime startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType)
        {
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // The bucket key subtracts from each date the remainder of (date minus offset) modulo
            // the interval. For example, with a 60-minute interval, offset 09:15 and date 10:40,
            // the difference is 85 minutes, the remainder is 25, and the bucket is 10:15.
            var q = from failure in rawTrendData
                    where failure.Value == (int)machineFailureType || (int)machineFailureType == -1
                    group failure by failure.Key.SummaryDate into minutes
                    select new TrendItem
                    {
                        Date = minutes.Key,
                        Value = minutes.Sum(x => x.Key.FailureCount)
                    } into minuteGrouping
                    group minuteGrouping by minuteGrouping.Date.AddTicks(-1 * (minuteGrouping.Date.Subtract(intervalOffset).Ticks % (TimeSpan.TicksPerMinute * intervalLength))) into intervalGrouping
                    select new TrendItem
                    {
                        Date = intervalGrouping.Key,
                        Value = intervalGrouping.Max(x => x.Value)
                    };

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, q.ToList(), false, DatabaseContext.TaskLogs, DataManagementTask.TrendsSummary);
        }

        /// <summary>
        /// Sums fault-state counts per summary date and reports the peak per interval, like
        /// GetMachineFailureTrendByType. Here any empty filter collection means no filtering on
        /// that dimension. Unlike the by-type methods, the fault code filter does not drop Unknown
        /// or NotFaulted rows when codes are listed.
        /// </summary>
        public IQueryable<TrendItem> GetMachineFailureTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<MachineFaultStateCode> machineFailureTypeFilter, Collection<Guid> desktopGroupsFilter, Collection<SessionSupportCode> sessionSupportFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            // Each collection is validated as a list of ints, so one undefined value in any
            // collection fails the whole call.
            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), machineFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // The second LoadTrendData overload runs its query immediately; grouping and bucketing
            // then happen in memory over the returned rows.
            var q = from failure in LoadTrendData(queryStartDate, queryEndDate, intervalLength, machineFailureTypeFilter.Cast<int>().ToList(), sessionSupportFilter.Cast<int>().ToList(), desktopGroupsFilter.ToList())
                    where failure.SummaryDate < queryEndDate && failure.SummaryDate >= queryStartDate
                    group failure by failure.SummaryDate into minutes
                    select new TrendItem
                    {
                        Date = minutes.Key,
                        Value = minutes.Sum(x => x.FailureCount)
                    } into minuteGrouping
                    group minuteGrouping by minuteGrouping.Date.AddTicks(-1 * (minuteGrouping.Date.Subtract(intervalOffset).Ticks % (TimeSpan.TicksPerMinute * intervalLength))) into minuteGrouping
                    select new TrendItem
                    {
                        Date = minuteGrouping.Key,
                        Value = minuteGrouping.Max(x => x.Value)
                    };

            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, q.ToList(), false, DatabaseContext.TaskLogs, DataManagementTask.TrendsSummary);
        }

        /// <summary>
        /// Returns the sum of the summary-row failure counts at the chosen point. When no date
        /// is given, the newest trend summary date is used.
        /// </summary>
        public int GetMachineFailureCount(DateTime? date, SessionSupportCode? sessionSupport)
        {
            // Only session support needs checking here, because the date is used as given or taken
            // from the task logs.
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);

            var sessSuport = sessionSupport.HasValue ? (int)sessionSupport.Value : -1;

            DateTime summaryDate;
            if (date != null)
            {
                summaryDate = date.Value;
            }
            else
            {
                // Without a date, the newest TrendsSummary data point is used.
                summaryDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.TrendsSummary);
            }

            // The granularity found for the date is also passed as the interval length to
            // AdjustTimelineDate, so the count date is aligned to that granularity.
            int granularity = TrendHelper.GetGranularity(summaryDate, DatabaseContext.VirtualSiteContext);

            // For count always find the latest date avaialble in the database
            var countQueryDate = TrendHelper.AdjustTimelineDate(summaryDate, granularity);

            // DefaultIfEmpty(0) makes an empty match sum to 0. Without it, LINQ to Entities would
            // return a null sum for no rows and fail to convert it to int.
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                    .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                    .Where(machineFailure => machineFailure.FailureCategory == (int)FailureCategory.FaultState)
                    .Where(machineFailure => machineFailure.Granularity == granularity)
                    .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.Unknown)
                    .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.NotFaulted)
                    .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                    .Select(machineFailure => machineFailure.FailureCount).DefaultIfEmpty(0).Sum();
        }

        /// <summary>
        /// Loads fault-state summary rows within [startDate, endDate) at the granularity for the
        /// interval length, limited to one hour of the day unless AllDay applies. An empty list for
        /// fault codes, session support or desktop groups disables that filter.
        /// </summary>
        private IList<FailureLogSummary> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, List<int> machineFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            int granularity = TrendHelper.GetGranularity(intervalLength);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            return DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.FailureLogSummaries)
                    .Where(failureLog => failureLog.FailureCategory == (int)FailureCategory.FaultState)
                    .Where(failureLog => failureLog.Granularity == granularity)
                    .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)
                    .Where(failureLog => machineFailureTypes.Contains(failureLog.FailureCode) || machineFailureTypes.Count == 0)
                    .Where(failureLog => sessionSupport.Contains(failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                    .Where(failureLog => desktopGroups.Contains(failureLog.DesktopGroup.Id) || desktopGroups.Count == 0).ToList();
        }

        /// <summary>
        /// Intervals below the Hourly value read raw LoadIndexes rows by CreatedDate; longer
        /// intervals read LoadIndexSummaries rows at the matching granularity. Both branches group
        /// rows to the minute relative to intervalOffset. Each group gets averaged effective load
        /// and resource values, truncated to int, and a five-entry breakdown keyed by
        /// LoadIndexType. Interval grouping is left to GroupByTimeline.
        /// </summary>
        public IQueryable<LoadIndexTrendItem> GetEffectiveLoadIndexTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection<string> machineSids)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Compares the interval length in minutes with the Hourly value to decide between raw
            // samples and stored summaries.
            if (intervalLength < (int)TrendItemGranularity.Hourly)
            {
                // Filters run in the database; the ToList then brings the rows into memory so the
                // tick arithmetic and averages run as LINQ to Objects.
                var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexes)
                        .Where(li => li.CreatedDate >= queryStartDate && li.CreatedDate < queryEndDate)
                        .Where(li => desktopGroups.Contains(li.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                        .Where(li => machineSids.Contains(li.Machine.Sid) || machineSids.Count == 0)
                        .ToList()
                        .GroupBy(loadIndex => loadIndex.CreatedDate.AddTicks(-1 * (loadIndex.CreatedDate.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute)))
                        .Select(minuteGrouping =>
                            new
                                    {
                                        Date = minuteGrouping.Key,
                                        EffectiveLoadIndex = (int)minuteGrouping.Average(li => li.EffectiveLoadIndex),
                                        Cpu = (int)minuteGrouping.Average(li => li.Cpu).Value,
                                        Memory = (int)minuteGrouping.Average(li => li.Memory).Value,
                                        Network = (int)minuteGrouping.Average(li => li.Network).Value,
                                        Disk = (int)minuteGrouping.Average(li => li.Disk).Value,
                                        SessionCount = (int)minuteGrouping.Average(li => li.SessionCount).Value
                                    }).ToList()
                        .Select(item => new LoadIndexTrendItem
                                    {
                                        Date = item.Date,
                                        EffectiveLoadIndex = item.EffectiveLoadIndex,
                                        Breakdown = new Collection<KeyValuePair>
                                                        {
                                                            new KeyValuePair { Key = (int)LoadIndexType.Cpu, Value = item.Cpu},
                                                            new KeyValuePair { Key = (int)LoadIndexType.Memory, Value = item.Memory},
                                                            new KeyValuePair {Key = (int)LoadIndexType.Network, Value = item.Network},
                                                            new KeyValuePair {Key = (int)LoadIndexType.Disk, Value = item.Disk},
                                                            new KeyValuePair {Key = (int)LoadIndexType.SessionCount, Value = item.SessionCount}
                                                        }
                                    });

                // This branch passes the aligned queryEndDate as the end, while the summary branch
                // passes the caller's endDate.
                return TrendHelper.GroupByTimeline(startDate, queryEndDate, intervalLength, q.ToList(), true, DatabaseContext.TaskLogs, DataManagementTask.LoadIndexData);
            }
            else
            {
                // The hour filter applies only when GetHourToQuery returns a specific hour;
                // ETrendDetails.AllDay keeps every hour.
                int granularity = TrendHelper.GetGranularity(intervalLength);
                var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
                  // The granularity condition keeps summaries of only one resolution in the
                  // averages.
                  var r = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexSummaries)
                          .Where(loadIndex => loadIndex.SummaryDate >= queryStartDate && loadIndex.SummaryDate < queryEndDate)
                          .Where(loadIndex => loadIndex.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                          .Where(loadIndex => desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                          .Where(loadIndex => machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                          .Where(loadIndex => loadIndex.Granularity == granularity)
                          .ToList()
                          .GroupBy(loadIndex => loadIndex.SummaryDate.AddTicks(-1 * (loadIndex.SummaryDate.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute)))
                          .Select(minuteGrouping => new
                              {
                                  Date = minuteGrouping.Key,
                                  EffectiveLoadIndex = (int)minuteGrouping.Average(li => li.AverageLoadIndex),
                                  Cpu = (int)minuteGrouping.Average(li => li.AverageCpu),
                                  Memory = (int)minuteGrouping.Average(li => li.AverageMemory),
                                  Network = (int)minuteGrouping.Average(li => li.AverageNetwork),
                                  Disk = (int)minuteGrouping.Average(li => li.AverageDisk),
                                  SessionCount = (int)minuteGrouping.Average(li => li.AverageSessionCount)
                              }).ToList()
                              .Select(q => new LoadIndexTrendItem
                              {
                                  Date = q.Date,
                                  EffectiveLoadIndex = q.EffectiveLoadIndex,
                                  Breakdown = new Collection<KeyValuePair>
                                                   {
                                                       new KeyValuePair { Key = (int)LoadIndexType.Cpu, Value = q.Cpu},
                                                       new KeyValuePair { Key = (int)LoadIndexType.Memory, Value = q.Memory},
                                                       new KeyValuePair {Key = (int)LoadIndexType.Network, Value = q.Network},
                                                       new KeyValuePair {Key = (int)LoadIndexType.Disk, Value = q.Disk},
                                                       new KeyValuePair {Key = (int)LoadIndexType.SessionCount, Value = q.SessionCount}
                                                   }
                              });

                return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, r.ToList(), true, DatabaseContext.TaskLogs, DataManagementTask.LoadIndexData);
            }
        }

        /// <summary>
        /// Returns one LoadIndexTrend per selected load index type, or for every type when
        /// indexTypes is empty, each with its own timeline. The rows are read once into a list
        /// shared by all types, either raw samples or summaries depending on interval length.
        /// </summary>
        public IQueryable<LoadIndexTrend> GetLoadIndexTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection<string> machineSids, Collection<LoadIndexType> indexTypes)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            ValidationHelper.ValidateEnum(typeof(LoadIndexType), indexTypes.Cast<int>().ToList());

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Enum.GetValues returns the values in ascending numeric order, so the result trends
            // follow that order rather than the order of indexTypes.
            var availableIndexTypes = ((LoadIndexType[])Enum.GetValues(typeof(LoadIndexType))).ToList().Where(x => indexTypes.Contains(x) || indexTypes.Count == 0).ToList();

            // Creates an empty list whose element type is the anonymous shape both branches
            // produce, so either branch's query result can be assigned to the same variable. The
            // names, types and order of the members must match exactly.
            var loadIndexes = new[] { new { Date = default(DateTime), SumLoadIndex = 0, Count = 0, Cpu = default(double?), Memory = default(double?), Network = default(double?), Disk = default(double?), SessionCount = default(double?) } }.ToList();
            loadIndexes.Clear();

            if (intervalLength < (int)TrendItemGranularity.Hourly)
            {
                // Groups by exact CreatedDate and keeps the effective load sum and row count, not
                // an average, so the effective load can be recombined as a weighted mean across
                // merged groups.
                var q = from loadIndex in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexes)
                        where loadIndex.CreatedDate < queryEndDate && loadIndex.CreatedDate >= queryStartDate
                        where desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0
                        where machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0
                        group loadIndex by loadIndex.CreatedDate into loadIndexGroup
                        select new { Date = loadIndexGroup.Key, SumLoadIndex = loadIndexGroup.Sum(li => li.EffectiveLoadIndex), Count = loadIndexGroup.Count(), Cpu = loadIndexGroup.Average(li => li.Cpu), Memory = loadIndexGroup.Average(li => li.Memory), Network = loadIndexGroup.Average(li => li.Network), Disk = loadIndexGroup.Average(li => li.Disk), SessionCount = loadIndexGroup.Average(li => li.SessionCount) };

                loadIndexes = q.ToList();
            }
            else
            {
                var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
                int granularity = TrendHelper.GetGranularity(intervalLength);
                var loadIndex = from l in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexSummaries)
                                where l.SummaryDate < queryEndDate && l.SummaryDate >= queryStartDate
                                where l.Granularity == granularity
                                where l.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay
                                where desktopGroups.Contains(l.Machine.DesktopGroup.Id) || desktopGroups.Count == 0
                                where machineSids.Contains(l.Machine.Sid) || machineSids.Count == 0
                                group l by l.SummaryDate into loadIndexGroup
                                select new
                                {
                                    // The double? casts on the averages make this anonymous type
                                    // identical to the prototype list's element type, which the
                                    // assignment below requires.
                                    Date = loadIndexGroup.Key,
                                    SumLoadIndex = loadIndexGroup.Sum(li => li.AverageLoadIndex),
                                    Count = loadIndexGroup.Count(),
                                    Cpu = (double?)loadIndexGroup.Average(li => li.AverageCpu),
                                    Memory = (double?)loadIndexGroup.Average(li => li.AverageMemory),
                                    Network = (double?)loadIndexGroup.Average(li => li.AverageNetwork),
                                    Disk = (double?)loadIndexGroup.Average(li => li.AverageDisk),
                                    SessionCount = (double?)loadIndexGroup.Average(li => li.AverageSessionCount)
                                };

                loadIndexes = loadIndex.ToList();
            }

            var result = new List<LoadIndexTrend>();
                        
            // Each selected type gets its own series built from the shared loadIndexes list.
            foreach (var indexType in availableIndexTypes)
            {
                var trend = new LoadIndexTrend
                {
                    LoadIndexType = (int)indexType,
                };
                switch (indexType)
                {
                    case LoadIndexType.Cpu:
                        // Merges rows that fall in the same minute relative to intervalOffset.
                        // Averaging nullable values skips nulls.
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Average(li => li.Cpu) }).ToList();
                        break;
                    case LoadIndexType.Disk:
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Average(li => li.Disk) }).ToList();
                        break;
                    case LoadIndexType.EffectiveLoadIndex:
                        // Divides the total sum by the total count, both ints, so the result is a
                        // truncated weighted mean. For example, groups (sum 150, count 3) and (sum
                        // 50, count 2) give 200 / 5 = 40, not the average of their averages, 37.5.
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Sum(li => li.SumLoadIndex) / intervalGroup.Sum(li => li.Count) }).ToList();
                        break;
                    case LoadIndexType.Memory:
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Average(li => li.Memory) }).ToList();
                        break;
                    case LoadIndexType.Network:
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Average(li => li.Network) }).ToList();
                        break;
                    case LoadIndexType.SessionCount:
                        trend.Trend = loadIndexes.GroupBy(i => i.Date.AddTicks(-1 * (i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute))).Select(intervalGroup => new TrendItem { Date = intervalGroup.Key, Value = intervalGroup.Average(li => li.SessionCount) }).ToList();
                        break;
                }
                // Each series is placed on the timeline separately against the LoadIndexData task
                // log.
                trend.Trend = TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, trend.Trend, true, DatabaseContext.TaskLogs, DataManagementTask.LoadIndexData).ToList();
                result.Add(trend);
            }

            return result.AsQueryable();
        }
    }
}
