/*
 * Builds time-bucketed trend series: dates are snapped to interval bands, a list of band start
 * times is generated between a start and an end, and query results are left-joined onto that list
 * so every band appears even when it has no data. When a consolidation task is given, the end is
 * clipped to the last minute that task has summarized, found from the newest successful overall
 * TaskLog run. That run date sits in a static cache per virtual site and task, shared by all
 * callers. Other helpers pick minute, hour or day granularity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Logic;
using TaskLogHandler = Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.V2.Helpers
{
    public static class TrendHelper
    {
        /// <summary>
        /// Keyed by virtual site id (Guid.Empty without a context) and task, and holds the newest
        /// successful run date found for that pair; being static, entries live for the whole
        /// process and are shared across threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<Guid, DataManagementTask>, DateTime> TaskLogCache 
            = new ConcurrentDictionary<Tuple<Guid, DataManagementTask>, DateTime>();

        /// <summary>
        /// Snaps a date to the start of its band: null means now, seconds are dropped, and
        /// intervals of 60 or more also drop the minutes, so 11:18 with interval 60 or 1440 gives
        /// 11:00. intervalLength must be positive, since below 60 it is used as a divisor.
        /// </summary>
        public static DateTime AdjustTimelineDate(DateTime? date, int intervalLength)
        {
            if (date == null)
            {
                date = DateTime.UtcNow;
            }
            
            // Convert Timeband Date to SQL DateTime format with date, hour and minute, eg 2011-09-02 11:18
            var newDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, date.Value.Hour, intervalLength < 60 ? date.Value.Minute : 0, 0);

            // Subtracting the tick remainder modulo the interval floors to a multiple of the
            // interval counted from DateTime.MinValue; with interval 15, 11:18 becomes 11:15, and
            // when the interval divides 60 the bands line up with the hour.
            if (intervalLength < 60)
            {
                // Rounding for intervals of 60 minutes or less in order to match the timebands in the view
                // (hour timebands processed this way as well to be offset by the same value)
                newDate = newDate.AddTicks(newDate.Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1);
            }

            return newDate;
        }

        /// <summary>
        /// Returns how far the adjusted start lies past a whole multiple of the interval. Below 60
        /// the adjusted date is already aligned, so the result is zero; with 1440 a start of 11:18
        /// adjusts to 11:00 and floors to midnight, giving 11 hours, and with 120 it gives 1 hour.
        /// </summary>
        public static TimeSpan GetIntervalOffset(DateTime startDate, int intervalLength)
        {
            var adjustedStartDate = AdjustTimelineDate(startDate, intervalLength);
            var flooredStartDate = adjustedStartDate.AddTicks(adjustedStartDate.Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1);
            return adjustedStartDate - flooredStartDate;
        }

        //based on the time interval we determine the granularity for different time intervals
        public static int GetGranularity(int intervalLength)
        {
            // An interval of exactly 60 is not below 60, so it gets hour granularity, and 1440
            // gets day.
            if (intervalLength < 60) //1-hour interval
            {
                return Granularity.GRANULARITY_MINUTE;
            }
            if (intervalLength < 1440) //1-day interval
            {
                return Granularity.GRANULARITY_HOUR;
            }
            return Granularity.GRANULARITY_DAY; //else 7-day interval
        }

        /// <summary>
        /// Picks granularity from how old the date is compared with the minute and hourly retention
        /// days, read from the virtual site's configuration or the global instance when no context
        /// is given. With 7 minute days and 30 hourly days, a date 10 days old gives hour and one
        /// 40 days old gives day.
        /// </summary>
        public static int GetGranularity(DateTime date, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // Because database is using UTC time
            var minuteWindow = virtualSiteContext != null ? virtualSiteContext.MonitorSystemConfiguration.GroomMinuteRetentionDays : MonitorSystemConfiguration.GetInstance().GroomMinuteRetentionDays;
            var hourWindow = virtualSiteContext != null ? virtualSiteContext.MonitorSystemConfiguration.GroomHourlyRetentionDays : MonitorSystemConfiguration.GetInstance().GroomHourlyRetentionDays;
            var now = DateTime.UtcNow;
            if (now - date < new TimeSpan(minuteWindow, 0, 0, 0))
            {
                return Granularity.GRANULARITY_MINUTE; // 1 minute within the minute retention window (min period)
            }
            if (now - date < new TimeSpan(hourWindow, 0, 0, 0))
            {
                return Granularity.GRANULARITY_HOUR; // 60 minutes within the hourly retention window (hour period)
            }
            return Granularity.GRANULARITY_DAY; // 1 day beyond the hourly retention window (day period)
        }
        #region New part for determining effective granularity for the given timespan
        /// <summary>
        /// A 3-day span (72 hours) falls in the hour band; a negative span, with end before start,
        /// returns minute granularity.
        /// </summary>
        public static int GetGranularity(DateTime startDate, DateTime endDate)
        {
            var timeSpan = endDate - startDate;
            if (timeSpan.TotalHours <= 2)
            {
                return Granularity.GRANULARITY_MINUTE; // 1 minute for spans up to 2 hours (min period)
            }
            if (timeSpan.TotalHours <= 24 * 4)
            {
                return Granularity.GRANULARITY_HOUR; // 60 minutes for spans up to 4 days (hour period)
            }
            return Granularity.GRANULARITY_DAY; // 1 day for longer spans (day period)
        }
        #endregion

        /// <summary>
        /// Future or null dates are clamped to now before snapping. With interval 15, 11:18 snaps
        /// to 11:15 and one interval is added, giving 11:30, so the band holding 11:18 lies inside
        /// the query range.
        /// </summary>
        public static DateTime GetQueryEndDate(DateTime? date, int intervalLength)
        {
            if (date == null || date > DateTime.UtcNow)
            {
                date = DateTime.UtcNow;
            }
            // Roll up the time stamp
            var queryDate = AdjustTimelineDate(date.Value, intervalLength);

            // When querying the view extend the query date by an interval to get up to 'now'
            // This is because the view pre-caculates to the end of the time band i.e. 11:00:00 - 11:00:59
            const int delta = 1;

            return queryDate.AddMinutes(intervalLength * delta);
        }

        /// <summary>
        /// A null start yields DateTime.MinValue rather than a snapped date, leaving the lower
        /// bound effectively open.
        /// </summary>
        public static DateTime GetQueryStartDate(DateTime? date, int intervalLength)
        {
            if (date == null)
            {
                return new DateTime();
            }
            return AdjustTimelineDate(date.Value, intervalLength);
        }
        /// <summary>
        /// Left-joins the query results onto the generated timeline by exact Date equality, so the
        /// results must carry the same snapped band start times. A band without a match gets null
        /// or 0 depending on nullForNoData, and a band with two matching results appears twice. The
        /// result is an in-memory sequence wrapped with AsQueryable.
        /// </summary>
        public static IQueryable<TrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<TrendItem> queryResults, bool nullForNoData, IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).ToList();

            var leftJoin =
                from time in timeline
                join counts in queryResults on time equals counts.Date into timeWithData
                from timeJoined in timeWithData.DefaultIfEmpty()
                select new TrendItem
                    {
                        Date = time,
                        Value = timeJoined != null ? timeJoined.Value : (nullForNoData ? null : 0)
                    };

            return leftJoin.AsQueryable();
        }
        /// <summary>
        /// Same join as the TrendItem overload; empty bands also get an empty breakdown collection.
        /// </summary>
        public static IQueryable<LoadIndexTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<LoadIndexTrendItem> queryResults, bool nullForNoData, IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).ToList();

            var leftJoin =
                from time in timeline
                join counts in queryResults on time equals counts.Date into timeWithData
                from timeJoined in timeWithData.DefaultIfEmpty()
                select new LoadIndexTrendItem
                {
                    Date = time,
                    EffectiveLoadIndex = timeJoined != null ? timeJoined.EffectiveLoadIndex : (nullForNoData ? null : 0),
                    Breakdown = timeJoined == null ? new Collection<KeyValuePair>() : timeJoined.Breakdown
                };

            return leftJoin.AsQueryable();
        }
        public static IQueryable<LogOnDurationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IEnumerable<LogOnDurationTrendItem> queryResults, bool nullForNoData, IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var timeline = BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck, virtualSiteContext).ToList();

            var leftJoin =
                from time in timeline
                join counts in queryResults on time equals counts.Date into timeWithData
                from timeJoined in timeWithData.DefaultIfEmpty()
                select new LogOnDurationTrendItem
                {
                    Date = time,
                    Duration = timeJoined != null ? timeJoined.Duration : (nullForNoData ? null : 0),
                    Breakdown = timeJoined == null ? new Collection<LogOnStepItem>() : timeJoined.Breakdown
                };

            return leftJoin.AsQueryable();
        }

        /// <summary>
        /// Day intervals (1440 or more) query the start hour; shorter ones pass the
        /// ETrendDetails.AllDay value instead.
        /// </summary>
        public static int GetHourToQuery(DateTime startDate, int intervalLength)
        {
            if (intervalLength >= 1440) //day interval
                return startDate.Hour;

            return (int)ETrendDetails.AllDay;
        }

        public static int GetHourToQuery(DateTime startDate)
        {
            return startDate.Hour;
        }

        /// <summary>
        /// Both ends are snapped first, with a null end meaning now; the loop then adds each band
        /// start from the start up to and including the end, stepping by intervalLength.
        /// </summary>
        public static Collection<DateTime> BuildTimeline(DateTime startDate, DateTime? endDate, int intervalLength, IQueryable<TaskLog> taskLogs, DataManagementTask? taskLogToCheck, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var timeCollection = new Collection<DateTime>();

            var adjStartDate = AdjustTimelineDate(startDate, intervalLength);
            var adjEndDate = AdjustTimelineDate(endDate, intervalLength);
            if (taskLogs != null && taskLogToCheck != null)
            {
                var lastDate = GetLatestDateWithData(taskLogs, taskLogToCheck, virtualSiteContext);

                //adjusted time to avoid issue when adjEndDate is greater than the last available data
                if (lastDate < adjEndDate && lastDate != default(DateTime))
                {
                    // The clipped end need not be band-aligned: with a start of 10:00, interval 15
                    // and a last date of 10:37, the timeline is 10:00, 10:15 and 10:30.
                    adjEndDate = lastDate;
                }
                else
                {
                    // No successful run was found, so the start moves 2 minutes later and the end
                    // is set 1 minute before it; for a 10:00 start that gives 10:02 and 10:01, so
                    // the loop never runs and the timeline is empty.
                    if (lastDate == default(DateTime))
                    {
                        adjStartDate = adjStartDate.AddMinutes(2);
                        adjEndDate = adjStartDate.AddMinutes(-1);
                    }
                }
            }

            for (var dateTime = adjStartDate; dateTime <= adjEndDate; dateTime = dateTime.AddMinutes(intervalLength))
            {
                timeCollection.Add(dateTime);
            }
            return timeCollection;
        }

        /// <summary>
        /// There will be some latency between the raw events and data summary data considering the Consolidation
        /// intervals. Since the Last date query is using raw database data, this will not be correct because 
        /// raw data is available before its respective summary data.
        /// 
        /// We use the latest successful task Date from TaskLog for query the last summary data. 
        /// </summary>
        public static DateTime GetLatestDateWithData(IQueryable<TaskLog> taskLogs, DataManagementTask? consolidationTask, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            // The result sits one minute before the reference time and is truncated to the minute,
            // so a last successful run at 11:05:40 gives 11:04.
            var intervalOffset = TimeSpan.FromMinutes(1);
            DateTime latestTimestampCalc;
            if (consolidationTask != null)
            {
                var lastSuccessfulTaskDate = GetLastSuccessfulTaskDateTime(taskLogs, (DataManagementTask)consolidationTask, virtualSiteContext);
                // A default date means no successful run and is passed through unchanged, so it is
                // still default after truncation and BuildTimeline treats it as having no data;
                // skipping the subtraction also keeps it from going below DateTime.MinValue.
                if (lastSuccessfulTaskDate != default(DateTime))
                {
                    lastSuccessfulTaskDate -= intervalOffset;
                }
                latestTimestampCalc = lastSuccessfulTaskDate;
            }
            else
            {
                latestTimestampCalc = DateTime.UtcNow - intervalOffset;
            }

            return new DateTime(latestTimestampCalc.Year, latestTimestampCalc.Month, latestTimestampCalc.Day, latestTimestampCalc.Hour, latestTimestampCalc.Minute, 0);
        }

        /// <summary>
        /// Returns the newest RunDate among the overall, succeeded TaskLog rows for the task, or
        /// default when there are none.
        /// </summary>
        private static DateTime GetLastSuccessfulTaskDateTime(IQueryable<TaskLog> taskLogs, DataManagementTask consolidationTask, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            var virtualSiteId = virtualSiteContext?.VirtualSiteId ?? Guid.Empty;

            // A cached date is reused only while it is younger than the task's consolidation
            // repeat interval, measured from the run date itself and not from when it was cached,
            // so once the last success is older than one interval every call queries again.
            if (TaskLogCache.TryGetValue(Tuple.Create(virtualSiteId, consolidationTask), out var latestTask))
            {
                var consolidationRepeatInterval = ConsolidationWorker.GetConsolidationTaskInterval(consolidationTask);
                if (DateTime.UtcNow - latestTask < consolidationRepeatInterval)
                {
                    return latestTask;
                }
            }

            latestTask = taskLogs
                .Where(taskLog => taskLog.Task == (int)consolidationTask)
                .Where(taskLog => taskLog.TaskCategory == (int)TaskLogHandler.TaskCategory.Overall)
                .Where(taskLog => taskLog.Result == (int)TaskLogHandler.TaskResult.Succeeded)
                .OrderByDescending(taskLog => taskLog.RunDate)
                .Select(taskLog => taskLog.RunDate)
                .FirstOrDefault();

            // Default dates are not cached, so a site with no successful runs is queried again on
            // each call; concurrent callers may both query, and the later write overwrites the
            // entry.
            if (latestTask != default(DateTime))
            {
                TaskLogCache[Tuple.Create(virtualSiteId, consolidationTask)] = latestTask;
            }
            return latestTask;
        }
    }
}
