/*
 * Turns raw trend data into evenly spaced timelines and picks the interval bounds and granularity
 * used to query it. AdjustTimelineDate is the shared rounding step: the start, end and offset
 * helpers all floor dates through it, so query bounds and timeline marks land on the same points.
 * BuildTimeline lists those marks, optionally cut short at the last successful run of a data
 * management task found by GetLatestDateWithData. The GroupByTimeline overloads then left-join
 * result rows onto the marks by exact date and fill gaps with null or zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.V1.Helpers
{
    public static class TrendHelper
    {
        #region Get TimeSpans
        /// <summary>
        /// Floors a date to the start of its interval, with null meaning the current UTC time.
        /// Below 60 minutes, seconds are dropped and the ticks left over modulo intervalLength
        /// minutes (600000000 ticks per minute) are removed, so 10:37:45 with 15 becomes 10:30. At
        /// 60 or more only the hour is kept, so 10:37 with 1440 gives 10:00. An intervalLength of
        /// zero throws DivideByZeroException from the modulo.
        /// </summary>
        public static DateTime AdjustTimelineDate(DateTime? date, int intervalLength)
        {
            if (date == null)
            {
                date = DateTime.UtcNow;
            }

            DateTime result = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day,
                date.Value.Hour, intervalLength < 60 ? date.Value.Minute : 0, 0);

            if (intervalLength < 60)
            {
                result = result.AddTicks((result.Ticks % (intervalLength * 600000000L)) * -1);
            }

            return result;
        }

        /// <summary>
        /// Returns how far the floored start lies past a multiple of intervalLength minutes counted
        /// from DateTime.MinValue. Under 60 the floor already lands on such a multiple, so the
        /// offset is zero; longer intervals only truncate to the hour, so 10:00 with 1440 gives 10
        /// hours and 11:00 with 120 gives 1 hour.
        /// </summary>
        public static TimeSpan GetIntervalOffset(DateTime startDate, int intervalLength)
        {
            DateTime intervalAdjustedStartDate = AdjustTimelineDate(startDate, intervalLength);
            DateTime lastIntervalStartDate = intervalAdjustedStartDate.AddTicks(
                        (intervalAdjustedStartDate.Ticks % (intervalLength * 600000000L)) * -1);
            return intervalAdjustedStartDate - lastIntervalStartDate;
        }

        /// <summary>
        /// Under 60 minutes maps to minute, 60 to 1439 to hour, 1440 and above to day.
        /// </summary>
        public static int GetGranularity(int intervalLength)
        {
            int granularity;

            if (intervalLength < 60)
            {
                granularity = Granularity.GRANULARITY_MINUTE;
            }
            else if (intervalLength < 1440)
            {
                granularity = Granularity.GRANULARITY_HOUR;
            }
            else
            {
                granularity = Granularity.GRANULARITY_DAY;
            }

            return granularity;
        }
        /// <summary>
        /// Chooses the finest granularity still retained for a date's age, using the virtual site's
        /// configuration or the global instance when no context is passed. Age is measured against
        /// the current UTC time: 3 days old with minute retention 1 and hourly retention 7 gives
        /// hour.
        /// </summary>
        public static int GetGranularity(DateTime date, MonitorVirtualSiteContextBase virtualSiteContext)
        {
            int minutedataRetentionDays = virtualSiteContext?.MonitorSystemConfiguration.GroomMinuteRetentionDays
                                    ?? MonitorSystemConfiguration.GetInstance().GroomMinuteRetentionDays;
            int hourlyDataRetentionDays = virtualSiteContext?.MonitorSystemConfiguration.GroomHourlyRetentionDays
                                    ?? MonitorSystemConfiguration.GetInstance().GroomHourlyRetentionDays;

            if (DateTime.UtcNow - date < new TimeSpan(minutedataRetentionDays, 0, 0, 0))
            {
                return Granularity.GRANULARITY_MINUTE;
            }
            
            if (DateTime.UtcNow - date < new TimeSpan(hourlyDataRetentionDays, 0, 0, 0))
            {
                return Granularity.GRANULARITY_HOUR;
            }

            return Granularity.GRANULARITY_DAY;
        }

        /// <summary>
        /// Up to 2 hours inclusive is minute, up to 96 hours is hour, longer is day; a reversed
        /// range has a negative span and gets minute.
        /// </summary>
        public static int GetGranularity(DateTime startDate, DateTime endDate)
        {
            TimeSpan timeSpan = endDate - startDate;
            int granularity;
            if (timeSpan.TotalHours <= 2)
            {
                granularity = Granularity.GRANULARITY_MINUTE;
            }
            else if (timeSpan.TotalHours <= 96)
            {
                granularity = Granularity.GRANULARITY_HOUR;
            }
            else
            {
                granularity = Granularity.GRANULARITY_DAY;
            }

            return granularity;
        }

        /// <summary>
        /// Gives the upper bound for a query: the date, defaulting to and capped at now, is floored
        /// and then advanced one interval so the unfinished current interval is covered, e.g. 10:37
        /// with 15 gives 10:45.
        /// </summary>
        public static DateTime GetQueryEndDate(DateTime? date, int intervalLength)
        {
            if (date == null || date > DateTime.UtcNow)
            {
                date = DateTime.UtcNow;
            }

            DateTime adjustedEndDate = AdjustTimelineDate(date.Value, intervalLength);

            return adjustedEndDate.AddMinutes(intervalLength);
        }

        /// <summary>
        /// A null date yields default(DateTime), the earliest representable value; otherwise it is
        /// floored like the end bound.
        /// </summary>
        public static DateTime GetQueryStartDate(DateTime? date, int intervalLength)
        {
            DateTime queryStartDate = new DateTime();

            if (date != null)
            {
                queryStartDate = AdjustTimelineDate(date.Value, intervalLength);
            }

            return queryStartDate;
        }
        #endregion

        #region Timeline and LINQ queries
        /// <summary>
        /// Transforms a dataset into a timeline with intervals of intervalLength minutes that has null (or 0) for missing time marks
        /// </summary>
        public static IQueryable<TrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate,
            int intervalLength, IEnumerable<TrendItem> queryResults, bool nullForNoData,
            IQueryable<Monitor.Model.TaskLog> taskLogs, DataManagementTask? taskLogToCheck)
        {
            // The timeline is materialised with ToList and each mark is matched to rows whose Date
            // equals it exactly, so rows not already floored to the marks are dropped. A mark
            // without a row yields one item valued null or zero by nullForNoData; a mark with two
            // rows yields two items.
            return BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck).ToList()
                    .GroupJoin(queryResults, time => time, counts => counts.Date,  
                    (time, timeWithData) => new {time = time, timeWithData = timeWithData})
                    .SelectMany(a => a.timeWithData.DefaultIfEmpty(),
                    (a, timeJoined) => new TrendItem
                    {
                        Date = a.time, 
                        Value = timeJoined != null ? timeJoined.Value : (nullForNoData ? default(double?) : 0 )
                    }).AsQueryable();
        }

        /// <summary>
        /// Transforms a dataset into a timeline with intervals of intervalLength minutes that has null (or 0) for missing time marks for LoadIndexTrendItem
        /// </summary>
        public static IQueryable<LoadIndexTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate,
            int intervalLength, IEnumerable<LoadIndexTrendItem> queryResults,  bool nullForNoData,
            IQueryable<Monitor.Model.TaskLog> taskLogs, DataManagementTask? taskLogToCheck)
        {
            // Same left join as the TrendItem overload; marks without data also get an empty
            // Breakdown collection instead of null.
            return BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck).ToList()
                    .GroupJoin(queryResults, time => time, counts => counts.Date,
                    (time, timeWithData) => new { time = time, timeWithData = timeWithData })
                    .SelectMany(a => a.timeWithData.DefaultIfEmpty(),
                    (a, timeJoined) => new LoadIndexTrendItem
                    {
                        Date = a.time,
                        EffectiveLoadIndex = timeJoined != null ? timeJoined.EffectiveLoadIndex : (nullForNoData ? default(int?) : 0),
                        Breakdown = timeJoined != null ? timeJoined.Breakdown : new Collection<Repository.VShared.KeyValuePair>()
                    }).AsQueryable();
        }

        /// <summary>
        /// Transforms a dataset into a timeline with intervals of intervalLength minutes that has null (or 0) for missing time marks for LogOnDurationTrendItem
        /// </summary>
        public static IQueryable<LogOnDurationTrendItem> GroupByTimeline(DateTime startDate, DateTime? endDate,
            int intervalLength, IEnumerable<LogOnDurationTrendItem> queryResults, bool nullForNoData,
            IQueryable<Monitor.Model.TaskLog> taskLogs, DataManagementTask? taskLogToCheck)
        {
            // Same left join again, with Duration set to null or zero and an empty LogOnStepItem
            // collection for marks without data.
            return BuildTimeline(startDate, endDate, intervalLength, taskLogs, taskLogToCheck).ToList()
                    .GroupJoin(queryResults, time => time, counts => counts.Date,
                    (time, timeWithData) => new { time = time, timeWithData = timeWithData })
                    .SelectMany(a => a.timeWithData.DefaultIfEmpty(),
                    (a, timeJoined) => new LogOnDurationTrendItem
                    {
                        Date = a.time,
                        Duration = timeJoined != null ? timeJoined.Duration : (nullForNoData ? default(double?) : 0),
                        Breakdown = timeJoined != null ? timeJoined.Breakdown : new Collection<LogOnStepItem>()
                    }).AsQueryable();
        }

        /// <summary>
        /// Get the query hour based on the intervalLength.
        /// If intervalLength is 24 hours or more, the hour of startDate is returned;
        /// otherwise -1 is returned, which means data is not filtered by hour.
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="intervalLength"></param>
        public static int GetHourToQuery(DateTime startDate, int intervalLength)
        {
            // 1440 minutes is one day, the same point at which GetGranularity(int) switches to
            // day.
            if(intervalLength >= 1440)
            {
                return startDate.Hour;
            }
            return (int)ETrendDetails.AllDay;
        }

        /// <summary>
        /// Get the query hour base on the startDate.
        /// </summary>
        /// <param name="startDate"></param>
        public static int GetHourToQuery(DateTime startDate)
        {
            return startDate.Hour;
        }

        /// <summary>
        /// Produces marks from the floored start to the floored end inclusive, stepping
        /// intervalLength minutes, with a null end meaning now. 10:00 to 11:00 at 15 gives five
        /// marks; a start after the end gives none.
        /// </summary>
        public static Collection<DateTime> BuildTimeline(DateTime startDate, DateTime? endDate, int intervalLength,
            IQueryable<Monitor.Model.TaskLog> taskLogs, DataManagementTask? taskLogToCheck)
        {
            Collection<DateTime> dateList = new Collection<DateTime>();
            DateTime adjustedStartDate = AdjustTimelineDate(startDate, intervalLength);

            DateTime adjustedEndDate = AdjustTimelineDate(endDate, intervalLength);

            // Trimming needs both logs and a task. The latest run time, minute-truncated but not
            // interval-floored, replaces the end only when earlier, leaving out marks past the
            // last consolidated data.
            if (taskLogs != null && taskLogToCheck.HasValue)
            {
                DateTime latestDateWithData = GetLatestDateWithData(taskLogs, taskLogToCheck);
                if (latestDateWithData < adjustedEndDate && latestDateWithData != new DateTime())
                {
                    adjustedEndDate = latestDateWithData;
                }
                else if (latestDateWithData == new DateTime())
                {
                    //Add small gap to first data point in scenarios where datasets have no data
                    //This ensure that front end of session and current user chart will have different signatures and not display as the same dataset

                    adjustedStartDate = adjustedStartDate.AddMinutes(2);
                    // With the end one minute before the shifted start, the loop condition fails
                    // at once and the returned collection is empty.
                    adjustedEndDate = adjustedStartDate.AddMinutes(-1);
                }
            }

            for (DateTime currentTime = adjustedStartDate; currentTime <= adjustedEndDate;
                currentTime = currentTime.AddMinutes(intervalLength))
            {
                dateList.Add(currentTime);
            }

            return dateList;
        }

        /// <summary>
        /// Returns the time up to which data counts as available, truncated to the minute: one
        /// minute before the newest run of the task whose category and result both equal 1, or one
        /// minute before now when no task is given. A run at 10:37:45 gives 10:36:00.
        /// </summary>
        public static DateTime GetLatestDateWithData(IQueryable<Monitor.Model.TaskLog> taskLogs, DataManagementTask? consolidationTask)
        {
            var offset = new TimeSpan(0, 0, 1, 0);

            DateTime result;

            if (consolidationTask != null)
            {
                int consolidationTaskInteger = (int)consolidationTask;

                // FirstOrDefault returns default(DateTime) when no run matches; BuildTimeline
                // reads that value as no data.
                DateTime latestRun = taskLogs
                    .Where(taskLog => taskLog.Task == consolidationTaskInteger) //If I don't convert to int, EF will convert to operator to =='s which won't work
                    .Where(taskLog => taskLog.TaskCategory == 1)
                    .Where(taskLog => taskLog.Result == 1)
                    .OrderByDescending(taskLog => taskLog.RunDate)
                    .Select(taskLog => taskLog.RunDate)
                    .FirstOrDefault();

                // Subtracting a minute from default(DateTime), the minimum value, would throw
                // ArgumentOutOfRangeException, so only real run dates are shifted.
                if(latestRun != new DateTime())
                {
                    latestRun -= offset;
                }

                result = latestRun;
            }
            else
            {
                result = (DateTime.UtcNow - offset);
            }
            return new DateTime(result.Year, result.Month, result.Day, result.Hour, result.Minute, 0);
        }
        #endregion
    }
}
