/*
 * Builds machine-failure trends and point-in-time counts from failure log summary rows, limited by
 * DelegatedAdminHelper to what _delegatedAdminUser may see. GetMachineFailureTrend validates its
 * inputs, widens the range through TrendHelper and loads matching rows with LoadTrendData. It then
 * sums FailureCount per SummaryDate and buckets those totals into intervals of intervalLength
 * minutes aligned to an offset taken from startDate, keeping each bucket's maximum.
 * TrendHelper.GroupByTimeline places the buckets on the requested timeline.
 * GetMachineFailureTrendByType does the same bucketing on rows already paired with a fault code,
 * and GetMachineFailureCount sums one snapped timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.Mappings;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.WorkspaceAnalytics.Common;
using System.Runtime.Caching;
using Obrotro.WorkspaceAnalytics.CasConfigClient;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using System.Net.Http;
using FailureCategoryCode = Obrotro.Monitor.Model.Enums.FailureCategory;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository: BaseRepository
    {
        /// <summary>
        /// Returns the trend segmented by timeline intervals that contain data based 
        /// of maximum failures grouped by time intervals, when datetimeend is not send, then it is assumed to be live.
        /// </summary>
        private IQueryable<TrendItem> GetMachineFailureTrendByType(IList<KeyValuePair<FailureLogSummary,int>> rawTrendData, DateTime startDate, DateTime? endDate, int intervalLength, MachineFaultStateCode machineFailureType)
        {
            // The offset anchors bucket boundaries, so buckets start at the offset plus whole
            // multiples of intervalLength rather than at arbitrary clock times.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // Keeps pairs whose int value equals the requested code, or every pair for
            // AllFaultStateCodes, and sums counts per timestamp. Each timestamp is moved back by
            // its remainder past the offset: with a 60-minute interval and an offset on the hour,
            // 10:45 gives a 45-minute remainder and lands in the 10:00 bucket. Buckets keep the
            // largest per-timestamp total, so totals 3, 7 and 5 yield 7, not 15.
            var filteredTrend = rawTrendData
                .Where(failure => (failure.Value == (int)machineFailureType) || (machineFailureType == MachineFaultStateCode.AllFaultStateCodes))
                .GroupBy(failure => failure.Key.SummaryDate)
                .Select(minuteGrouping => new TrendItem
                {
                    Date = minuteGrouping.Key,
                    Value = minuteGrouping.Sum(x => x.Key.FailureCount)
                })
                .GroupBy(failure => failure.Date.AddTicks((failure.Date.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1))//group by the start of each interval.
                .Select(intervalGrouping => new TrendItem
                    {
                        Date = intervalGrouping.Key,
                        Value = intervalGrouping.Max(x => x.Value)//select the max staying on this timeline
                    }
                ).ToList();
            // The requested startDate and endDate are passed here, not the widened query dates,
            // together with the UpdateSummaryUnused task logs.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, filteredTrend, false, this.DatabaseContext.TaskLogs, DataManagementTask.UpdateSummaryUnused, this.DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// An empty filter collection applies no restriction, because LoadTrendData treats a list
        /// with Count 0 as matching every row.
        /// </summary>
        public IQueryable<TrendItem> GetMachineFailureTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<MachineFaultStateCode> machineFailureTypeFilter, Collection<Guid> desktopGroupsFilter,
            Collection<SessionSupportCode> sessionSupportFilter)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, this.DatabaseContext.VirtualSiteContext);
            // Each enum collection is cast to ints so ValidateEnum can check every value against
            // the enum type before any query runs.
            ValidationHelper.ValidateEnum(typeof(MachineFaultStateCode), machineFailureTypeFilter.Cast<int>().ToList());
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), sessionSupportFilter.Cast<int>().ToList());

            // The query range comes from TrendHelper and may be wider than the requested range, so
            // a partly covered first or last interval still gets its rows.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // The range check repeats the one in LoadTrendData, but here it runs in memory on the
            // loaded list. Summing per SummaryDate before bucketing makes each bucket's maximum a
            // per-timestamp total across all fault codes and groups.
            var rawTrend = LoadTrendData(queryStartDate, queryEndDate, intervalLength, machineFailureTypeFilter.Cast<int>().ToList(), sessionSupportFilter.Cast<int>().ToList(), desktopGroupsFilter.ToList())
                .Where(failure => failure.SummaryDate < queryEndDate && failure.SummaryDate >= queryStartDate)//Avoid taking the hour after the end of the granularity
                .GroupBy(failure => failure.SummaryDate)
                .Select(minuteGrouping => new TrendItem
                {
                    Date = minuteGrouping.Key,
                    Value = minuteGrouping.Sum(x => x.FailureCount) 
                })
                .GroupBy(failure => failure.Date.AddTicks((failure.Date.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1))//group by the start of each interval.
                .Select(minuteGrouping => new TrendItem
                {
                    Date = minuteGrouping.Key,
                    Value = minuteGrouping.Max(x => x.Value)
                })
                .ToList();
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, rawTrend, false, this.DatabaseContext.TaskLogs, DataManagementTask.UpdateSummaryUnused, this.DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// A null date means the latest date with data in the UpdateSummaryUnused task logs. A null
        /// sessionSupport counts every session support type.
        /// </summary>
        public int GetMachineFailureCount(DateTime? date, SessionSupportCode? sessionSupport)
        {
            ValidationHelper.ValidateEnum(typeof(SessionSupportCode), (int?)sessionSupport);
            // -1 is a sentinel that turns the SessionSupport condition below into a match-all.
            var sessSuport = sessionSupport != null? (int)sessionSupport : -1;

            var countQueryDate = date.HasValue ? date.Value : TrendHelper.GetLatestDateWithData
                                        (this.DatabaseContext.TaskLogs, DataManagementTask.UpdateSummaryUnused, this.DatabaseContext.VirtualSiteContext);
            // Granularity is derived from the date itself, and the date is then snapped to that
            // granularity's boundary so that it equals stored SummaryDate values exactly.
            var granularity = TrendHelper.GetGranularity(countQueryDate, this.DatabaseContext.VirtualSiteContext);
            countQueryDate = TrendHelper.AdjustTimelineDate(countQueryDate, granularity);

            // The result is the sum of FailureCount over the matching rows.
            // DefaultIfEmpty(0) makes an empty match return 0 instead of failing on an empty
            // Sum.
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(machineFailure => machineFailure.SummaryDate == countQueryDate)
                .Where(machineFailure => machineFailure.FailureCategory == (int)FailureCategoryCode.MachineFailure)
                .Where(machineFailure => machineFailure.Granularity == granularity)
                .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.Unregistered)
                .Where(machineFailure => machineFailure.FailureCode != (int)MachineFaultStateCode.None)
                .Where(machineFailure => machineFailure.DesktopGroup.SessionSupport == sessSuport || sessSuport == -1)
                .Select(machineFailure => machineFailure.FailureCount).DefaultIfEmpty(0).Sum();
        }
        
        /// <summary>
        /// Returns the failure log summary entries based on the input filters
        /// </summary>
        private IList<FailureLogSummary> LoadTrendData(DateTime startDate, DateTime endDate, int intervalLength, List<int> machineFailureTypes, List<int> sessionSupport, List<Guid> desktopGroups)
        {
            // Granularity depends only on intervalLength, so rows of a single summary level are
            // read.
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // hourToQuery restricts rows to one hour of the day unless TrendHelper returns
            // ETrendDetails.AllDay, which disables that condition.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // Unlike GetMachineFailureCount, Unregistered and None codes are not excluded here;
            // only machineFailureTypes limits codes. ToList materializes the rows, so the callers'
            // grouping runs in memory.
            return DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.FailureLogSummaries)
                .Where(failureLog => failureLog.FailureCategory == (int)FailureCategoryCode.MachineFailure)
                .Where(failureLog => failureLog.Granularity == granularity)
                .Where(failureLog => failureLog.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(failureLog => failureLog.SummaryDate < endDate && failureLog.SummaryDate >= startDate)//Avoid taking the hour after the end of the granularity
                .Where(failureLog => machineFailureTypes.Contains(failureLog.FailureCode) || machineFailureTypes.Count == 0)
                .Where(failureLog => sessionSupport.Contains(failureLog.DesktopGroup.SessionSupport) || sessionSupport.Count == 0)
                .Where(failureLog => desktopGroups.Contains(failureLog.DesktopGroup.Id) || desktopGroups.Count == 0)
                .ToList();
        }
    }
}
