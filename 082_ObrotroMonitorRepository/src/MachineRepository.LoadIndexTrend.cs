/*
 * Builds load index trends for VDI machines over a date range, one trend per requested load index
 * type, each a list of dated averages. The request is validated and turned into a query window. A
 * single database query then groups either raw load index samples by timestamp or, for intervals
 * of 60 and above, pre-aggregated summary rows by summary date. Both branches fill the same list
 * of per-timestamp counts and sums. The per-type loop regroups that list onto offset-aligned
 * minute keys, averages it and passes each trend through TrendHelper.GroupByTimeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting.Contexts;
using System.Threading;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.WorkspaceAnalytics.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// MachineRepository contains operations contained with querying the Machine table.
    /// </summary>
    public partial class MachineRepository : BaseRepository
    {
        /// <summary>
        /// Returns information about machine loads.
        /// </summary>
        public IQueryable<LoadIndexTrend> GetLoadIndexTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, Collection<string> machineSids, Collection<LoadIndexType> indexTypes)
        {
            //Validate the request
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);
            ValidationHelper.ValidateEnum(typeof (LoadIndexType), indexTypes.Cast<int>().ToList());

            //Modify date for hourly query
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            // endDate may be null, and TrendHelper turns it into a concrete DateTime so both
            // branches can filter on the half-open range from queryStartDate up to but excluding
            // queryEndDate.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            //interval offset
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            //determine which load index property should be used in the query
            List<LoadIndexType> requestedIndexTypes = ((LoadIndexType[])(Enum.GetValues(typeof(LoadIndexType)))).ToList().Where(x => indexTypes.Contains(x) || indexTypes.Count == 0).ToList();

            //query aggregates the request data
            var trendItems = new[] { new { Date = DateTime.MinValue, Count = 0, SumLoadIndex = 0, SumCpu = (int?)null, SumMemory = (int?)null, SumNetwork = (int?)null, SumDisk = (int?)null, SumSessionCount = (int?)null } }.ToList();
            // The one-element array only fixes the anonymous element type so both query branches
            // can assign to the same variable; clearing it keeps the template row out of the
            // results.
            trendItems.Clear();

            // Intervals shorter than 60 read the raw LoadIndexes rows; 60 and longer read
            // LoadIndexSummaries rows at a granularity chosen from the interval length.
            if (intervalLength < 60)
                #region Query MinuteIntervalTrendItems

            {
                // Rows pass the delegated-admin filter and must fall in the date window, belong to
                // a listed desktop group and machine SID (an empty collection accepts all) and
                // come from a VDI machine; rows with the exact same CreatedDate form one group
                // across machines.
                var intervalGroups = (from loadIndex in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexes)
                    where
                        (loadIndex.CreatedDate < queryEndDate && loadIndex.CreatedDate >= queryStartDate)
                        && (desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                        && (machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                        && (loadIndex.Machine.MachineRole == (int)MachineRole.VDI)
                    group loadIndex by loadIndex.CreatedDate);

                // ToList runs the query once and materialises the per-timestamp rows, so the
                // per-type loop below works on this list in memory instead of querying again for
                // each index type.
                trendItems = (from loadIndexGroup in intervalGroups
                    select new
                    {
                        Date = loadIndexGroup.Key,
                        //these properties gets filled out according to the LoadIndexTrend type property
                        Count = loadIndexGroup.Count(),
                        SumLoadIndex = loadIndexGroup.Sum(li => li.EffectiveLoadIndex),
                        SumCpu = loadIndexGroup.Sum(li => li.Cpu),
                        SumMemory = loadIndexGroup.Sum(li => li.Memory),
                        SumNetwork = loadIndexGroup.Sum(li => li.Network),
                        SumDisk = loadIndexGroup.Sum(li => li.Disk),
                        SumSessionCount = loadIndexGroup.Sum(li => li.SessionCount)
                    }).ToList();
            }

                #endregion
            else
                #region Query HourIntervalTrendItems

            {
                // hourToQuery limits summary rows to one hour of the day; the ETrendDetails.AllDay
                // value turns that hour check off in the where clause below.
                int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
                // Only summary rows whose Granularity equals this value are read, so rows of
                // different granularities are never added into one sum.
                int granularity = TrendHelper.GetGranularity(intervalLength);

                var intervalGroups = (from loadIndex in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.LoadIndexSummaries)
                    where
                        (loadIndex.SummaryDate < queryEndDate && loadIndex.SummaryDate >= queryStartDate &&
                         loadIndex.Granularity == granularity &&
                         (loadIndex.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay))
                        && (desktopGroups.Contains(loadIndex.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                        && (machineSids.Contains(loadIndex.Machine.Sid) || machineSids.Count == 0)
                        && (loadIndex.Machine.MachineRole == (int)MachineRole.VDI)
                    group loadIndex by loadIndex.SummaryDate);

                // The int? casts make this projection the same anonymous type as the template
                // list, which the assignment to trendItems requires.
                trendItems = (from loadIndexGroup in intervalGroups
                    select new
                    {
                        // Count adds each row's SumCount rather than counting rows, so the later
                        // division is weighted by those values instead of by the number of summary
                        // rows.
                        Date = loadIndexGroup.Key,
                        //these properties gets filled out according to the LoadIndexTrend type property
                        Count = loadIndexGroup.Sum(li => li.SumCount),
                        SumLoadIndex = loadIndexGroup.Sum(li => li.SumLoadIndex),
                        SumCpu = (int?)loadIndexGroup.Sum(li => li.SumCpu),
                        SumMemory = (int?)loadIndexGroup.Sum(li => li.SumMemory),
                        SumNetwork = (int?)loadIndexGroup.Sum(li => li.SumNetwork),
                        SumDisk = (int?)loadIndexGroup.Sum(li => li.SumDisk),
                        SumSessionCount = (int?)loadIndexGroup.Sum(li => li.SumSessionCount)
                    }).ToList();
            }

                #endregion
            //transform the query into IQueryable<LoadIndexTrend>
            List<LoadIndexTrend> result = new List<LoadIndexTrend>();
            // requestedIndexTypes holds every LoadIndexType when indexTypes is empty, otherwise
            // only the requested ones, in Enum.GetValues order; one LoadIndexTrend is added per
            // entry.
            foreach (LoadIndexType indexType in requestedIndexTypes)
            {
                LoadIndexTrend loadIndexTrend = new LoadIndexTrend();
                loadIndexTrend.LoadIndexType = (int) indexType;
                // Every case below regroups trendItems the same way and differs only in which sum
                // it averages.
                switch (indexType)
                {
                    case LoadIndexType.Cpu:
                        // The key strips the sub-minute remainder measured from intervalOffset:
                        // with a 15-second offset, 10:05:37 minus 15 s is 10:05:22, remainder 22
                        // s, key 10:05:15. The value is summed SumCpu over summed Count with
                        // integer division (250 / 3 gives 83), and null when the count total is 0,
                        // which avoids dividing by zero.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumCpu)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                    case LoadIndexType.Disk:
                        // As for Cpu, averaging SumDisk over Count on the same offset-aligned key.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumDisk)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                    case LoadIndexType.EffectiveLoadIndex:
                        // Averages SumLoadIndex, which the minute branch fills from
                        // EffectiveLoadIndex.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumLoadIndex)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                    case LoadIndexType.Memory:
                        // Same pattern, averaging SumMemory.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumMemory)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                    case LoadIndexType.Network:
                        // Same pattern, averaging SumNetwork.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumNetwork)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                    case LoadIndexType.SessionCount:
                        // Averages SumSessionCount, giving a truncated mean session count per
                        // sample.
                        loadIndexTrend.Trend = trendItems.GroupBy(i => i.Date.AddTicks((i.Date.Subtract(intervalOffset).Ticks % TimeSpan.TicksPerMinute) * -1)).Select(intervalGroup => new TrendItem
                            {
                                Date = intervalGroup.Key,
                                Value =
                                    intervalGroup.Sum(li => li.Count) != 0
                                        ? (intervalGroup.Sum(li => li.SumSessionCount)/intervalGroup.Sum(li => li.Count))
                                        : null
                            }).ToList();
                        break;
                }

                // The averaged points, the caller's original start and end dates and interval
                // length go to TrendHelper.GroupByTimeline together with the task logs, the
                // DailySummaries task and the site context; its result replaces Trend.
                loadIndexTrend.Trend = TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, loadIndexTrend.Trend, true, DatabaseContext.TaskLogs, DataManagementTask.DailySummaries, DatabaseContext.VirtualSiteContext).ToList();
                result.Add(loadIndexTrend);
            }
            // AsQueryable wraps the in-memory list, so query operators a caller adds run in
            // memory, not against the database.
            return result.AsQueryable();
        }
    }
}
