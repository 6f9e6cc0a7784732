using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.VShared;
using System.Collections.Generic;
using System.Data.Entity;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.DataModel;
using TaskLogResult = Obrotro.Monitor.Model.Enums.TaskResult;
using Obrotro.Monitor.Common.Extensions;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class TrendHelper
    {
        /// <summary>
        /// Caches the last successful run time per virtual site and consolidation task, so repeated
        /// trend calls avoid querying the task log every time. The map is static and shared across
        /// threads and sites, so the key must include the site id.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<Guid, DataManagementTask>, DateTime> TaskLogCache = new ConcurrentDictionary<Tuple<Guid, DataManagementTask>, DateTime>();
        /// <summary>
        /// Modifies the timeline date to ensure it's aligned to the interval length selected
        /// </summary>
        /// <param name="date"></param>
        /// <param name="intervalLength"></param>
        public static DateTime AdjustTimelineDate( DateTime? date, int intervalLength)
        {
            if (date == null)
            {
                date = DateTime.UtcNow;
            }

            // Seconds and sub-second ticks are always dropped here. Minutes are kept only for
            // sub-hour intervals.
            var adjustedDate = new DateTime( date.Value.Year, date.Value.Month, date.Value.Day, date.Value.Hour, intervalLength < MonitorConstants.MinutesInOneHour ? date.Value.Minute : MonitorConstants.IntervalZeroMinutes, MonitorConstants.IntervalZeroSeconds);

            if (intervalLength < MonitorConstants.MinutesInOneHour)
            {
                // This subtracts the remainder of the ticks modulo the interval length. The
                // interval must be positive, or the modulo throws on zero.
                adjustedDate = adjustedDate.AddTicks((adjustedDate.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1);
            }

            return adjustedDate;
        }

        /// <summary>
        /// Modifies the timeline date to ensure it's aligned to the interval length selected
        /// </summary>
        /// <param name="date"></param>
        /// <param name="intervalLength"></param>
        /// <returns></returns>
        public static DateTime AdjustSmartScaleTrendTimelineDate(DateTime? date, int intervalLength)
        {
            if (date == null)
            {
                date = DateTime.UtcNow;
            }

            DateTime adjustedDate;

            if (intervalLength == MonitorConstants.MinutesInOneHour)
            {
                adjustedDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, date.Value.Hour, MonitorConstants.IntervalZeroMinutes, MonitorConstants.IntervalZeroSeconds);
            }
            else
            {
                adjustedDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, intervalLength < MonitorConstants.MinutesInOneHour ? date.Value.Hour : MonitorConstants.IntervalZeroMinutes, intervalLength < MonitorConstants.MinutesInOneHour ? date.Value.Minute : MonitorConstants.IntervalZeroMinutes, MonitorConstants.IntervalZeroSeconds);
            }

            return adjustedDate;
        }

        /// <summary>
        /// Gets the offset between the adjusted date and the date aligned to the interval length.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="intervalLength"></param>
        /// <returns></returns>
        public static TimeSpan GetIntervalOffset(DateTime startDate, int intervalLength)
        {
            var adjustedDate = AdjustTimelineDate(startDate, intervalLength);
            return adjustedDate - adjustedDate.AddTicks((adjustedDate.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1);
        }

        /// <summary>
        /// Since our data is consolidated at different intervals, this helps configure the consolidation level we should return
        /// </summary>
        /// <param name="intervalLength"></param>
        /// <returns></returns>
        public static int GetGranularity(int intervalLength)
        {
            if (intervalLength < MonitorConstants.MinutesInOneHour)   //minute granularity
            {
                return Granularity.GRANULARITY_MINUTE;
            }
            
            if (intervalLength < MonitorConstants.MinutesInOneDay)   //hourly granularity
            {
                return Granularity.GRANULARITY_HOUR;
            }
            return Granularity.GRANULARITY_DAY;
        }

        /// <summary>
        /// Gets the granularity for resource utilization.
        /// </summary>
        /// <param name="intervalLength">Length of the interval.</param>
        /// <returns></returns>
        public static int GetGranularityForResourceUtilization(int intervalLength)
        {
            if (intervalLength < 10)//minute granularity (actual resource utilization granualrity) for less than 10 min intervals
            {
                return Granularity.GRANULARITY_MINUTE;
            }

            if (intervalLength < 120)//minute granularity aggregated to consolidation granularity of 10 min
            {
                return Granularity.GRANULARITY_TEN_MINUTES;
            }

            if (intervalLength < MonitorConstants.MinutesInOneDay)//hourly granularity
            {
                return Granularity.GRANULARITY_HOUR;
            }
            return Granularity.GRANULARITY_DAY;
        }

        /// <summary>
        /// Gets the granularity for top5 process utilization.
        /// </summary>
        /// <param name="intervalLength">Length of the interval.</param>
        /// <returns>Granularity</returns>
        public static int GetGranularityForProcessUtilization(int intervalLength)
        {
            if (intervalLength < 20)//uses 5 min granularity how it is stored
            {
                return Granularity.GRANULARITY_FIVE_MINUTES;
            }

            if (intervalLength < 120)//two hrs - granularity 20 min. Date starting with 20 min granularity (DayStats, DayMetrics) is not available. Available later.
            {
                return Granularity.GRANULARITY_TWENTY_MINUTES;
            }

            if (intervalLength < MonitorConstants.MinutesInOneDay) //4hr, 24 hr - granularity 2 hr. Date aggregated at 2hr granularity (2hr is 120min) is not there, we need to do a on the fly aggregation on DayStats
            {
                return Granularity.GRANULARITY_TWO_HOURS;
            }

            return Granularity.GRANULARITY_DAY; //chosen without any reason since there is no Graph2 data
        }

        /// <summary>
        /// Gets the granularity for machine metric.
        /// </summary>
        /// <param name="intervalLength">Length of the interval.</param>
        /// <returns>Granularity</returns>
        public static int GetGranularityForMachineMetric(int intervalLength)
        {
            //For intervals less than 24 hrs the machine metrics are aggregated in client...pick hourly granularity
            if (intervalLength < MonitorConstants.MinutesInOneDay)
            {
                return Granularity.GRANULARITY_HOUR;
            }
            
            return Granularity.GRANULARITY_DAY;
        }

        /// <summary>
        /// This picks the finest level still kept for a point in time, based on how long ago it
        /// was. For example, with 7 minute-retention days, a date 3 days old reads minute data and
        /// one 10 days old falls through to the hourly check. Without a site context, the global
        /// configuration supplies the retention days.
        /// </summary>
        public static int GetGranularity(DateTime date, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            int minuteRetention = (virtualSiteContext != null) ? virtualSiteContext.MonitorSystemConfiguration.GroomMinuteRetentionDays : MonitorSystemConfiguration.GetInstance().GroomMinuteRetentionDays;
            int hourlyRetention = (virtualSiteContext != null) ? virtualSiteContext.MonitorSystemConfiguration.GroomHourlyRetentionDays : MonitorSystemConfiguration.GetInstance().GroomHourlyRetentionDays;
            
            TimeSpan diff = DateTime.UtcNow - date;
            if (diff < new TimeSpan(minuteRetention, 0, 0, 0))
            {
                return Granularity.GRANULARITY_MINUTE;
            }

            if (diff < new TimeSpan(hourlyRetention, 0, 0, 0))
            {
                return Granularity.GRANULARITY_HOUR;
            }

            return Granularity.GRANULARITY_DAY;
        }

        /// <summary>
        /// Both bounds are inclusive. Exactly 2 hours still returns minute data, and exactly 96
        /// hours still returns hourly data.
        /// </summary>
        public static int GetGranularity(DateTime startDate, DateTime endDate)
        {
            TimeSpan rangeToRetrieve = endDate - startDate;
            if (rangeToRetrieve.TotalHours <= MonitorConstants.Hours2)
            {
                return Granularity.GRANULARITY_MINUTE;
            }
            else if (rangeToRetrieve.TotalHours <= MonitorConstants.Hours96)
            {
                return Granularity.GRANULARITY_HOUR;
            }
            else
            {
                return Granularity.GRANULARITY_DAY;
            }
        }
        
        /// <summary>
        /// Configures the end date of the query so that it's aligned to the current time period
        /// </summary>
        /// <param name="date"></param>
        /// <param name="intervalLength"></param>
        /// <returns></returns>
        public static DateTime GetQueryEndDate(DateTime? date, int intervalLength)
        {
            if (date == null || date > DateTime.UtcNow)
            {
                date = DateTime.UtcNow; // end date can never be > current date, prevents returning a bunch of logically invalid 0's in the response.
            }

            DateTime end = AdjustTimelineDate(date.Value, intervalLength);
            return end.AddMinutes(intervalLength); // so that the last hour interface is always filled with all of the days we just added
        }

        /// <summary>
        /// A null start yields DateTime.MinValue, which is the default of new DateTime().
        /// </summary>
        public static DateTime GetQueryStartDate(DateTime? date, int intervalLength)
        {
            return date == null ? new DateTime() : AdjustTimelineDate(date.Value, intervalLength);
        }

        /// <summary>
        /// Every timeline point appears in the result, filled from queryResults only where a Date
        /// matches the point exactly. A row whose Date is not aligned to the interval is never
        /// joined. Two rows with the same Date produce two items for that point.
        /// </summary>
        public static IQueryable<TrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<TrendItem> queryResults, bool nullForNoData,
                                                          IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
           var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).AsQueryable();    //Get the correct count

            return timeline.ToList().GroupJoin(
                queryResults,
                time => time,
                counts => counts.Date,
                (time, timeWithData) => new { time, timeWithData },
                a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                (a, timeJoined) => new TrendItem { Date = a.time, Value = (timeJoined != null ? timeJoined.Value : (nullForNoData ? null : 0)) })
                .AsQueryable();
        }

        public static IQueryable<LoadIndexTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<LoadIndexTrendItem> queryResults, bool nullForNoData,
                                                                   IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).AsQueryable();    //Get the correct count

            return timeline.ToList().GroupJoin(
                queryResults,
                time => time,
                counts => counts.Date,
                (time, timeWithData) => new { time, timeWithData },
                a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                (a, timeJoined) => new LoadIndexTrendItem
                                      {
                                          Date = a.time,
                                          EffectiveLoadIndex = timeJoined != null ? timeJoined.EffectiveLoadIndex : (nullForNoData ? null : 0),
                                          Breakdown = timeJoined != null ? timeJoined.Breakdown : new Collection<KeyValuePair>()
                                      })
                .AsQueryable();
        }

        public static IQueryable<LogOnDurationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<LogOnDurationTrendItem> queryResults, bool nullForNoData,
                                                                   IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            {
                var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).AsQueryable();    //Get the correct count

                return timeline.ToList().GroupJoin(
                    queryResults,
                    time => time,
                    counts => counts.Date,
                    (time, timeWithData) => new { time, timeWithData },
                    a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                    (a, timeJoined) => new LogOnDurationTrendItem
                    {
                        Date = a.time,
                        Duration = timeJoined != null ? timeJoined.Duration : (nullForNoData ? null : 0),
                        Breakdown = timeJoined != null ? timeJoined.Breakdown : new Collection<LogOnStepItem>()
                    })
                    .AsQueryable();
            }
        }

        /// <summary>
        /// Intervals under 10 minutes build the timeline directly from the two dates. That timeline
        /// is not trimmed to the last consolidation run, and a null end date means the current
        /// time. nullForNoData is not used, so gaps are always 0.
        /// </summary>
        public static IQueryable<ResourceUtilizationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<ResourceUtilizationTrendItem> queryResults, bool nullForNoData,
                                                                   IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            List<DateTime> timeline = new List<DateTime>();
            if (intervalLength < 10) //this is a sanity check for minute intervals..we want members otherwise query shd return empty collection
            {
                var offsetStartDate = AdjustTimelineDate(startDate, intervalLength);
                var offsetEndDate = AdjustTimelineDate(endDate, intervalLength);
                for (DateTime date = offsetStartDate; date <= offsetEndDate; date = date.AddMinutes(intervalLength))
                {
                    timeline.Add(date);
                }
            }
            else
            {
                timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).ToList(); //Get the correct count
            }

            return timeline.GroupJoin(
                queryResults,
                time => time,
                counts => counts.Date,
                (time, timeWithData) => new { time, timeWithData },
                a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                (a, timeJoined) => new ResourceUtilizationTrendItem
                                       {
                                           Date = a.time,
                                           MemoryUtilizationInBytes = (timeJoined != null ? timeJoined.MemoryUtilizationInBytes : 0),
                                           MemoryUtilizationInPercentage =
                                               (timeJoined != null ? timeJoined.MemoryUtilizationInPercentage : 0),
                                           ProcessorLoad = (timeJoined != null ? timeJoined.ProcessorLoad : 0),
                                           TotalSessionCount = (timeJoined != null ? timeJoined.TotalSessionCount : 0)
                                       })
                .AsQueryable();
        }

        public static IQueryable<ProcessUtilizationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<ProcessUtilizationTrendItem> queryResults, bool nullForNoData,
                                                                   IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            List<DateTime> timeline = new List<DateTime>();
            if (intervalLength < 10) //this is a sanity check..we want members otherwise query shd return empty collection
            {
                // For short intervals with no rows at all, the timeline stays empty and the method
                // returns an empty collection instead of a run of zeros.
                if (queryResults.Count() > 0)
                {
                    var offsetStartDate = AdjustTimelineDate(startDate, intervalLength);
                    var offsetEndDate = AdjustTimelineDate(endDate, intervalLength);
                    for (DateTime date = offsetStartDate; date <= offsetEndDate; date = date.AddMinutes(intervalLength))
                    {
                        timeline.Add(date);
                    }
                }
            }
            else
            {
                timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).ToList(); //Get the correct count
            }

            return timeline.GroupJoin(
                queryResults,
                time => time,
                counts => counts.Date,
                (time, timeWithData) => new { time, timeWithData },
                a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                (a, timeJoined) => new ProcessUtilizationTrendItem
                {
                    Date = a.time,
                    ProcessorLoad = (timeJoined != null ? timeJoined.ProcessorLoad : 0),
                    MemoryUtilizationInPercentage =
                        (timeJoined != null ? timeJoined.MemoryUtilizationInPercentage : 0)
                })
                .AsQueryable();
        }

        public static IQueryable<MachinesOverviewTrend> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<MachinesOverviewTrend> queryResults,
                                                               IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            //We do not need to handle extra gnrations here, since this trend depends on machine history hence the data
            //is not coming from summary table which may not have all the dates 
            return
                BuildTimeline(AdjustSmartScaleTrendTimelineDate(startDate, intervalLength), AdjustSmartScaleTrendTimelineDate(endDate, intervalLength), intervalLength, taskLogs, taskLogToCheck, virtualSiteContext, false)
                    .ToList().GroupJoin(queryResults,
                                        time => time,
                                        counts => counts.Date,
                                        (time, timeWithData) => new {time, timeWithData},
                                        a => a.timeWithData.DefaultIfEmpty(),
                                        //Guaranteed to always have one element in the collection, might be null
                                        (a, timeJoined) => new MachinesOverviewTrend
                                        {
                                            Date = a.time,
                                            PoweredOnMachinesCount =
                                                timeJoined != null ? timeJoined.PoweredOnMachinesCount : 0,
                                            PoweredOffMachinesCount =
                                                timeJoined != null ? timeJoined.PoweredOffMachinesCount : 0,
                                            RegisteredMachinesCount =
                                                timeJoined != null ? timeJoined.RegisteredMachinesCount : 0,
                                            UnderMaintenanceMachinesCount =
                                                timeJoined != null ? timeJoined.UnderMaintenanceMachinesCount : 0,
                                            TotalMachinesCount = timeJoined != null ? timeJoined.TotalMachinesCount : 0
                                        })
                    .AsQueryable();
        }
        
        public static IQueryable<DiskUtilizationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<DiskUtilizationTrendItem> queryResults, bool nullForNoData,
                                                                  IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // Dropping the task logs skips the trim to the last consolidation run, so sub-day
            // timelines cover the full requested range.
            if(intervalLength < MonitorConstants.MinutesInOneDay) //We need to generate extra dates "scaffold" for hourly and minute level data
                taskLogs = null;
            var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext, false).AsQueryable();    //Get the correct count

            return timeline.ToList().GroupJoin(
                queryResults,
                time => time,
                counts => counts.Date,
                (time, timeWithData) => new { time, timeWithData },
                a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                (a, timeJoined) => new DiskUtilizationTrendItem
                                       {
                                           Date = a.time,
                                           AverageIops = (timeJoined != null ? timeJoined.AverageIops : 0),
                                           PeakIops = (timeJoined != null ? timeJoined.PeakIops : 0),
                                           AverageLatency = (timeJoined != null ? timeJoined.AverageLatency : 0),
                                       })
                .AsQueryable();
        }

        public static IQueryable<MachineUsageTrend> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<MachineUsageTrend> queryResults, bool nullForNoData,
                                                                   IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            //We do not need to handle extra gnrations here, since this trend depends on machine history hence the data
            //is not coming from summary table which may not have all the dates 
            var timeline = BuildTimeline(AdjustSmartScaleTrendTimelineDate(startDate, intervalLength), AdjustSmartScaleTrendTimelineDate(endDate, intervalLength), intervalLength, taskLogs, taskLogToCheck, virtualSiteContext, false).AsQueryable();    //Get the correct count

            return timeline.ToList().GroupJoin(queryResults,
                                        time => time,
                                        counts => counts.Date,
                                        (time, timeWithData) => new { time, timeWithData },
                                        a => a.timeWithData.DefaultIfEmpty(),  //Guaranteed to always have one element in the collection, might be null
                                        (a, timeJoined) => new MachineUsageTrend
                                        {
                                            Date = a.time,
                                            MachinesOnCount = timeJoined != null ? timeJoined.MachinesOnCount : 0,
                                            MachinesRegisteredCount = timeJoined != null ? timeJoined.MachinesRegisteredCount : 0,
                                            MachinesUnderMaintenanceCount = timeJoined != null ? timeJoined.MachinesUnderMaintenanceCount : 0
                                        })
                .AsQueryable();
        }
        
        /// <summary>
        /// This returns -1 for intervals shorter than a day.
        /// </summary>
        public static int GetHourToQuery(DateTime startDate, int intervalLength)
        {
            if (intervalLength >= MonitorConstants.MinutesInOneDay)
                return startDate.Hour;
            return (int)ETrendDetails.AllDay;
        }

        public static int GetHourToQuery(DateTime startDate)
        {
            return startDate.Hour;
        }

        /// <summary>
        /// The timeline holds aligned points from start to end inclusive, one interval apart. A
        /// null end date means now. When both taskLogs and taskLogToCheck are given, the end is
        /// pulled back to the latest consolidated minute so no empty points are reported beyond it.
        /// </summary>
        public static Collection<DateTime> BuildTimeline(DateTime startDate, DateTime? endDate, int intervalLength,
                                            IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext, bool withConsolidation = true)
        {
            var timeline = new Collection<DateTime>();
            var startOffset = AdjustTimelineDate(startDate, intervalLength);
            var endOffset = AdjustTimelineDate(endDate, intervalLength);

            if (taskLogs != null && taskLogToCheck != null)
            {
                var lastGenerationDate = GetLatestDateWithData(taskLogs, taskLogToCheck, virtualSiteContext);
                // The end is only ever moved earlier. A last run later than the requested end
                // leaves the end unchanged.
                if (lastGenerationDate < endOffset && lastGenerationDate != DateTime.MinValue)
                {
                    endOffset = lastGenerationDate;
                }
                else if (lastGenerationDate == DateTime.MinValue)
                {
                    if (withConsolidation)
                    {
                        //calls like time range calls(that come from browsers) that do not get data for certain dates
                        //since we do not provide sufficient time for consolidation tasks to be executed.
                        startOffset = startOffset.AddMinutes(2);
                        endOffset = startOffset.AddMinutes(-1);
                    }
                }
            }

            for (DateTime date = startOffset; date <= endOffset; date = date.AddMinutes(intervalLength))
            {

                timeline.Add(date);
            }

            return timeline;
        }


        /// <summary>
        /// Gets the latest date for which consolidated data is available, based on the last successful run of the consolidation task.
        /// </summary>
        /// <param name="taskLogs">taskLogs</param>
        /// <param name="consolidationTask">type of consolidation</param>
        /// <param name="virtualSiteContext">site context</param>
        /// <returns></returns>
        public static DateTime GetLatestDateWithData(IQueryable<TaskLog> taskLogs, DataManagementTask? consolidationTask, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            TimeSpan oneMinute = new TimeSpan(0, MonitorConstants.OneMinute, 0);
            DateTime lastGenerationDate;
            if (consolidationTask != null)
            {
                lastGenerationDate = GetLastSuccessfulTaskDateTime(taskLogs, consolidationTask.Value, virtualSiteContext);
                if (lastGenerationDate != DateTime.MinValue)
                {
                    // The guard against DateTime.MinValue is needed because subtracting from
                    // MinValue would throw.
                    lastGenerationDate = lastGenerationDate - oneMinute;
                }
            }
            else
            {
                lastGenerationDate = DateTime.UtcNow - oneMinute;
            }
            return new DateTime(lastGenerationDate.Year, lastGenerationDate.Month, lastGenerationDate.Day, lastGenerationDate.Hour, lastGenerationDate.Minute, 0);
        }

        private static DateTime GetLastSuccessfulTaskDateTime(IQueryable<TaskLog> taskLogs, DataManagementTask consolidationTask, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // Without a site context, the cache key uses Guid.Empty.
            Guid virtualSiteId = virtualSiteContext != null ? virtualSiteContext.VirtualSiteId : Guid.Empty;
            DateTime lastRunDatetime;
            if (TaskLogCache.TryGetValue(new Tuple<Guid, DataManagementTask>(virtualSiteId, consolidationTask), out lastRunDatetime))
            {
                var consolidationTaskInterval = ConsolidationWorker.GetConsolidationTaskInterval(consolidationTask);
                // A cached time is reused only while it is younger than that task's consolidation
                // interval, after which the database is queried again.
                if (DateTime.UtcNow - lastRunDatetime < consolidationTaskInterval) return lastRunDatetime;
            }

            // Only successful scheduler-job runs of this task count. FirstOrDefault yields
            // DateTime.MinValue when there are none.
            lastRunDatetime = taskLogs.Where(taskLog => (taskLog.Task == (int)consolidationTask)).Where(taskLog => taskLog.TaskCategory == (int)TaskCategory.SchedulerJob).Where(taskLog => taskLog.Result == (int)TaskLogResult.Success).OrderByDescending(
                    taskLog => taskLog.RunDate).Select(taskLog => taskLog.RunDate).FirstOrDefault();
            // A missing run is not cached, so every call re-queries until a run succeeds.
            if (lastRunDatetime != DateTime.MinValue)
            {
                TaskLogCache[new Tuple<Guid, DataManagementTask>(virtualSiteId, consolidationTask)] = lastRunDatetime;
            }
                return lastRunDatetime;
        }
    }
}
