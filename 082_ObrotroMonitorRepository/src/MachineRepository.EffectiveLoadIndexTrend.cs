/*
 * Builds a load index trend for single-session host machines over a date range, split into
 * intervals of intervalLength minutes. Inputs are validated first, then TrendHelper turns the
 * requested range into the query bounds. Intervals under 60 read raw load index rows, bucket them
 * by minute in memory and average each value. Longer intervals read pre-summarized rows at a
 * matching granularity and divide summed values by summed counts. Both branches produce
 * LoadIndexTrendItem values with a five-entry breakdown, which TrendHelper.GroupByTimeline places
 * onto the timeline along with the summarization task logs.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System.Data;
using LoadIndexResource = Obrotro.Monitor.Repository.VShared.LoadIndexType;

namespace Obrotro.Monitor.Repository
{
    public partial class MachineRepository : BaseRepository
    {
        #region GetEffectiveLoadIndexTrend
        /// <summary>
        /// An empty desktopGroups or machineSids collection means no filter on that field, while a
        /// non-empty one limits rows to the listed groups or SIDs. Both filters apply on top of the
        /// delegated admin filter. The value of intervalLength chooses the data source: below 60
        /// uses raw rows, and 60 or more uses summary rows.
        /// </summary>
        public IQueryable<LoadIndexTrendItem> GetEffectiveLoadIndexTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection<string> machineSids)
        {
            // These three checks run before any date arithmetic or database access, and the
            // interval-count check also uses the virtual site context.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The query bounds come from TrendHelper and may differ from startDate and endDate.
            // The row filters below use these bounds, while the timeline still starts at
            // startDate.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // The offset shifts the minute bucket boundaries in the raw branch and is derived from
            // startDate and intervalLength.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate,intervalLength);

            IEnumerable<LoadIndexTrendItem> trends;

            // Only values below 60 read the raw table, so an intervalLength of exactly 60 already
            // goes to the summary branch.
            if (intervalLength < 60)
            {

                // The where clause is run by the query provider, then ToList loads the matching
                // rows and the grouping runs in memory. Each row's key is CreatedDate moved back
                // by the remainder, in ticks, of its distance from intervalOffset modulo one
                // minute. For example, if that distance ends in 42.5 seconds, the row moves back
                // 42.5 seconds, so all rows in the same offset-aligned minute share one key.
                trends =
                    (from loadIndex in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexes)
                     where
                         loadIndex.CreatedDate >= queryStartDate &&
                         loadIndex.CreatedDate < queryEndDate &&
                         (desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0) &&
                         (machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0) &&
                         loadIndex.Machine.MachineRole == (int)MachineRole.Single_Session_Host
                     select loadIndex)
                    .ToList()
                    .GroupBy(
                        loadIndex => loadIndex.CreatedDate.AddTicks(-1 * (loadIndex.CreatedDate.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute)),
                        loadIndex =>
                            new
                            {
                                // Null Cpu, Memory, Network, Disk and SessionCount become 0 here,
                                // so a row with a missing reading still counts toward the average
                                // and lowers it. EffectiveLoadIndex is passed through unchanged.
                                // Each average is cast to int, which truncates: readings of 40 and
                                // 45 average to 42.5 and become 42.
                                loadIndex.EffectiveLoadIndex,
                                Cpu = loadIndex.Cpu == null ? 0 : loadIndex.Cpu.Value,
                                Memory = loadIndex.Memory == null ? 0 : loadIndex.Memory.Value,
                                Network = loadIndex.Network == null ? 0 : loadIndex.Network.Value,
                                Disk = loadIndex.Disk == null ? 0 : loadIndex.Disk.Value,                                
                                SessionCount = loadIndex.SessionCount == null ? 0 : loadIndex.SessionCount.Value                                                              
                            })
                    .Select(minuteGrouping =>
                        new
                        {
                            Date = minuteGrouping.Key,
                            EffectiveLoadIndex = (int)minuteGrouping.Average(li=>li.EffectiveLoadIndex),
                            Cpu = (int)minuteGrouping.Average(li => li.Cpu),
                            Memory = (int)minuteGrouping.Average(li=>li.Memory),
                            Network = (int)minuteGrouping.Average(li => li.Network),
                            Disk = (int)minuteGrouping.Average(li => li.Disk),
                            SessionCount = (int)minuteGrouping.Average(li => li.SessionCount),
                        })
                    .Select(q =>
                        new LoadIndexTrendItem
                        {
                            Date = q.Date,
                            EffectiveLoadIndex = q.EffectiveLoadIndex,
                            Breakdown = new Collection<KeyValuePair>()
                            {
                                new KeyValuePair
                                {
                                    // The breakdown always holds these five entries in this order,
                                    // keyed by the LoadIndexResource enum values cast to int, and
                                    // the summary branch builds the same shape.
                                    Key = (int) LoadIndexResource.CPU,
                                    Value = q.Cpu
                                }, 
                                new KeyValuePair
                                {
                                    Key = (int) LoadIndexResource.Memory,
                                    Value = q.Memory
                                }, 
                                new KeyValuePair
                                {
                                    Key = (int) LoadIndexResource.Network,
                                    Value = q.Network
                                }, 
                                new KeyValuePair
                                {
                                    Key = (int) LoadIndexResource.Disk,
                                    Value = q.Disk
                                },                                 
                                new KeyValuePair
                                {
                                    Key = (int) LoadIndexResource.SessionCount,
                                    Value = q.SessionCount
                                }
                            }
                        });

                // The raw branch passes queryEndDate as the timeline end, while the summary branch
                // passes the caller's endDate. Both pass true for nullForNoData, so intervals without
                // data stay null, and both hand over the task logs for SummarizeLoadIndex.
                return TrendHelper.GroupByTimeline(startDate, queryEndDate, intervalLength, trends.ToList(), true, DatabaseContext.TaskLogs, DataManagementTask.SummarizeLoadIndex, DatabaseContext.VirtualSiteContext);
            }
            else
            {
                // Granularity selects which summary level to read, and the filter below excludes
                // rows of any other granularity.
                int granularity = TrendHelper.GetGranularity(intervalLength);
                // When hourToQuery equals the ETrendDetails.AllDay value, rows from every hour are
                // kept; otherwise only summaries whose SummaryDate hour matches it are kept.
                int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

                // Unlike the raw branch, the filtering, grouping by SummaryDate and summing are
                // all part of the query itself before ToList. Rows from all matching machines that
                // share a SummaryDate fall into one group.
                var query = (from loadIndex in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexSummaries)
                             where
                                 loadIndex.SummaryDate >= queryStartDate && loadIndex.SummaryDate < queryEndDate &&
                                 ((loadIndex.SummaryDate.Hour == hourToQuery) || (hourToQuery == (int)ETrendDetails.AllDay))
                                 && (desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0) &&
                                 (machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0) &&
                                 loadIndex.Machine.MachineRole == (int)MachineRole.Single_Session_Host &&
                                 loadIndex.Granularity == granularity
                             group loadIndex by loadIndex.SummaryDate)

                             .Select(minuteGrouping =>
                                 new
                                 {
                                     // Summing both the sums and the counts across machines gives
                                     // a weighted mean rather than a mean of means. For example,
                                     // machines with a sum of 300 over 5 samples and 100 over 5
                                     // samples give 400 / 10 = 40.
                                     Date = minuteGrouping.Key,
                                     Count = minuteGrouping.Sum(li => li.SumCount),
                                     SumLoadIndex =
                                         minuteGrouping.Sum(li => li.SumLoadIndex),
                                     SumCpu =
                                         minuteGrouping.Sum(li => li.SumCpu),
                                     SumMemory =
                                         minuteGrouping.Sum(li => li.SumMemory),
                                     SumNetwork =
                                         minuteGrouping.Sum(li => li.SumNetwork),
                                     SumDisk =
                                         minuteGrouping.Sum(li => li.SumDisk),
                                     SumSessionCount = minuteGrouping.Sum(li => li.SumSessionCount)
                                 })
                             .Select(q =>
                                 new LoadIndexTrendItem
                                 {
                                     Date = q.Date,
                                     EffectiveLoadIndex = (q.Count == 0 ? 0 : (int?)(q.SumLoadIndex / q.Count)),
                                     Breakdown = new Collection<KeyValuePair>()
                                     {
                                         new KeyValuePair
                                         {
                                             // A zero total count yields 0 instead of dividing,
                                             // for every breakdown value as well as for
                                             // EffectiveLoadIndex.
                                             Key = (int) LoadIndexResource.CPU,
                                             Value = q.Count == 0 ? 0 : (q.SumCpu / q.Count)
                                         }, 
                                         new KeyValuePair
                                         {
                                             Key = (int) LoadIndexResource.Memory,
                                             Value = q.Count == 0 ? 0 : (q.SumMemory / q.Count)
                                         }, 
                                         new KeyValuePair
                                         {
                                             Key = (int) LoadIndexResource.Network,
                                             Value = q.Count == 0 ? 0 : (q.SumNetwork / q.Count)
                                         }, 
                                         new KeyValuePair
                                         {
                                             Key = (int) LoadIndexResource.Disk,
                                             Value = q.Count == 0 ? 0 : (q.SumDisk / q.Count)
                                         }, 
                                         new KeyValuePair
                                         {
                                             Key = (int) LoadIndexResource.SessionCount,
                                             Value = q.Count == 0 ? 0 : (q.SumSessionCount / q.Count)
                                         }
                                     }
                                 });

                // ToList executes the summary query here, and GroupByTimeline receives the loaded
                // list just as it does in the raw branch.
                return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, query.ToList(), true, DatabaseContext.TaskLogs, DataManagementTask.SummarizeLoadIndex, DatabaseContext.VirtualSiteContext);
            }
        }
        #endregion GetEffectiveLoadIndexTrend
}
}
