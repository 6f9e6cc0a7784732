/*
 * Builds trend series and per-desktop-group summaries for sessions, logons, connection failures
 * and hosted applications. Most methods filter summary rows or raw sessions from
 * LongLivedDataContext by time window, summary level, hour and desktop group, materialise them
 * with ToList, then group in memory into TrendItem, SessionSummary or ApplicationUsage values.
 * Bucketing shares one rule: a timestamp is pulled back to the start of its intervalLength-minute
 * bucket by subtracting its tick count modulo the interval width, with intervalOffset applied
 * before or after that step depending on the method. QueryLogOnSummary feeds
 * GetAverageLogonDurationTrend, LimitBySession feeds GetAverageHoursPerDay, and
 * GetForwardCacheUniqueUserHourlyUsage feeds UniqueUserHourlyUsage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Model.Enums;
using Unity;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Retrieves a list containing the total number of connected sessions per defined time interval per broker specified during
        /// the time interval defined by queryStartDate and queryEndDate.
        /// </summary>
        /// <param name="queryStartDate">Start (UTC) of interval to be plotted</param>
        /// <param name="queryEndDate">End (UTC) of interval to be plotted</param>
        /// <param name="includeConcurrent">Whether to include concurrent sessions in the data returned</param>
        /// <param name="includeConnected">Whether to include non-concurrent, connected session in the data returned</param>
        /// <param name="includeDisconnected">Whether to include non-concurrent, disconnected sessions in the data returned</param>
        /// <param name="sessionSupportFilterInteger">Session Support values to filter by</param>
        /// <param name="desktopGroupFilter">Desktop Group(s) to filter on</param>
        /// <param name="intervalLength">How many minutes wide each plotted interval should be</param>
        /// <param name="intervalOffset">Offset that should be used to when plotting the interval. (specified in ticks)</param>
        /// <param name="hourToQuery">Hour to query, or -1 for all hours</param>
        /// <returns>A sequence of time-value pairs to be plotted</returns>
        public IEnumerable<TrendItem> GetSessionCount(DateTime queryStartDate, DateTime queryEndDate, bool includeConcurrent, bool includeConnected, bool includeDisconnected, Collection<int> sessionSupportFilterInteger, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset, int hourToQuery)
        {
            // Selects which summary level of SessionCounts rows to read; the choice depends only
            // on intervalLength in minutes.
            int granularity;

            // Intervals shorter than a day read hourly rows whether or not they are under an hour,
            // so a 30-minute and a 180-minute interval both query Hourly; 1440 minutes or more
            // switches to Daily.
            if (intervalLength < 60)
            {
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else if (intervalLength < (60 * 24))
            {
                // Ok query in hourly detail, then grab as needed later to fake minute granularity
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else
            {
                // Daily rows are used once the interval spans at least a full day, e.g. an
                // intervalLength of 10080 for a week.
                granularity = SummaryDatabaseGranularity.Daily;
            }

            // Retrieve the relevant data from the database
            var sessionCounts =
                from s in this.LongLivedDataContext.SessionCounts
                where s.Time >= queryStartDate
                where s.Time <= queryEndDate
                where s.SummaryLevel == granularity
                where hourToQuery < 0 || s.Hour == hourToQuery
                where includeConcurrent || s.Concurrent == 0
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(s.DesktopGroupUid) : true
                where sessionSupportFilterInteger.Contains(s.SessionSupport)
                select new
                {
                    // Rows pass when their Time lies in the inclusive window, their SummaryLevel
                    // matches, their Hour equals hourToQuery (any hour when it is negative) and
                    // their SessionSupport is in sessionSupportFilterInteger, so an empty support
                    // list returns nothing. Concurrent rows are dropped unless includeConcurrent
                    // is set. Count adds Connected and Disconnected according to the two flags;
                    // with both flags off, each row still creates a bucket, but with a count of 0.
                    Minute = s.Time,
                    Count = (includeConnected ? s.Connected : 0) + (includeDisconnected ? s.Disconnected : 0)
                };

            // Sum the counts, and group by the plotting interval
            var ticks = sessionCounts.ToList()
                .GroupBy(
                    sessionCount => sessionCount.Minute.AddTicks((sessionCount.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                    (key, group) => new TrendItem
                    {
                        Date = key,
                        Value = group.Sum(x => x.Count)
                    });

            // The result is a deferred GroupBy over the materialised list, so the database is read
            // once but grouping reruns on each enumeration. Each bucket key is Minute minus
            // ((Minute - intervalOffset).Ticks mod width), which aligns buckets to the offset:
            // with a 60-minute interval and a 15-minute offset, a 10:40 row maps to 10:15 and a
            // 10:10 row maps to 09:15. Values are sums of Count, and buckets without rows are
            // absent rather than zero.
            return ticks;
        }

        /// <summary>
        /// Retrieves a list containing the peak number of application instances per defined time interval per broker specified during the
        /// time interval defined by queryStartDate and queryEndDate.
        /// </summary>
        /// <param name="queryStartDate">Start (UTC) of interval to be plotted</param>
        /// <param name="queryEndDate">End (UTC) of interval to be plotted</param>
        /// <param name="desktopGroupFilter">DesktopGroup Uid(s) to filter on</param>
        /// <param name="intervalLength">How many minutes wide each plotted interval should be</param>
        /// <param name="intervalOffset">Offset that should be used to when plotting the interval. (specified in ticks)</param>
        /// <param name="hourToQuery">Hour to query, or -1 for all hours</param>
        /// <returns>A sequence of time-value pairs to be plotted</returns>
        public IEnumerable<TrendItem> PeakConcurrentHostedApplicationInstances(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset, int hourToQuery)
        {
            // Uses the same summary-level choice as GetSessionCount: Hourly below 1440 minutes,
            // Daily at or above it.
            int granularity;

            if (intervalLength < 60)
            {
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else if (intervalLength < (60 * 24))
            {
                // Ok query in hourly detail, then grab as needed later to fake minute granularity
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else
            {
                granularity = SummaryDatabaseGranularity.Daily;
            }

            // Retrieve the relevant data from the database
            var appInstanceCounts =
                from a in this.LongLivedDataContext.ApplicationInstanceCounts
                where a.Time >= queryStartDate
                where a.Time <= queryEndDate
                where a.SummaryLevel == granularity
                where hourToQuery < 0 || a.Hour == hourToQuery
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(a.DesktopGroupUid) : true
                select new
                {
                    // Rows are filtered as in GetSessionCount, but without the concurrency and
                    // session-support tests; Count is the row's Connected value.
                    Minute = a.Time,
                    Count = a.Connected
                };

            // Take the peak of the counts, and group by the plotting interval
            var ticks = appInstanceCounts.ToList()
                .GroupBy(
                    appInstanceCount => appInstanceCount.Minute.AddTicks((appInstanceCount.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                    (key, group) => new TrendItem
                    {
                        Date = key,
                        Value = group.Max(x => x.Count)
                    });

            // Buckets use the same offset-aligned key as GetSessionCount but take the largest
            // Count instead of the sum: hourly rows of 3, 5 and 4 inside one 180-minute bucket
            // give 5. Max cannot meet an empty group, because GroupBy only yields groups with at
            // least one element.
            return ticks;
        }

        /// <summary>
        /// Retrieves a list containing the peak number of user connections that were logging on per defined time interval per broker specified during the
        /// time interval defined by queryStartDate and queryEndDate.
        /// </summary>
        /// <param name="queryStartDate">Start (UTC) of interval to be plotted</param>
        /// <param name="queryEndDate">End (UTC) of interval to be plotted</param>
        /// <param name="desktopGroups">DesktopGroup Uid(s) to filter on</param>
        /// <param name="intervalLength">How many minutes wide each plotted interval should be</param>
        /// <param name="intervalOffset">Offset that should be used to when plotting the interval. (specified in ticks)</param>
        /// <param name="hourToQuery">Hour to query, or -1 for all hours</param>
        /// <returns>A sequence of time-value pairs to be plotted</returns>
        public IEnumerable<TrendItem> PeakUniqueUsersLoggingOn(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroups, int intervalLength, TimeSpan intervalOffset, int hourToQuery)
        {
            // Summary level follows the same intervalLength thresholds as the methods above.
            int granularity;

            if (intervalLength < 60)
            {
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else if (intervalLength < (60 * 24))
            {
                // Ok query in hourly detail, then grab as needed later to fake minute granularity
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else
            {
                granularity = SummaryDatabaseGranularity.Daily;
            }

            // Retrieve the relevant data from the database
            var appInstancePeaks =
                from a in this.LongLivedDataContext.UsageApplications
                where a.Time >= queryStartDate
                where a.Time <= queryEndDate
                where a.SummaryLevel == granularity
                where hourToQuery < 0 || a.Hour == hourToQuery
                where (desktopGroups != null && desktopGroups.Count > 0) ? desktopGroups.Contains(a.DesktopGroupUid) : true
                select new
                {
                    // Each UsageApplications row keeps its time, application, instance count and
                    // session key after filtering by window, summary level, hour and desktop
                    // groups.
                    Minute = a.Time,
                    ApplicationId = a.ApplicationUid,
                    ApplicationInstances = a.ApplicationInstances,
                    SessionKey = a.SessionKey
                };

            // The bucket start here ignores intervalOffset: Minute is pulled back by Minute.Ticks
            // mod width, and the offset is added only to the output Date after grouping. With a
            // 60-minute interval and a 15-minute offset, rows at 10:40 and at 10:10 both land in
            // key 10:00 and are reported at 10:15. Each bucket's value counts rows per
            // (application, session key) pair and keeps the largest count; the appended 0 keeps
            // Max defined and floors the result at zero.
            var appInstancePeaksWithMinuteDetail = appInstancePeaks.ToList().Select(appInstancePeak => new
            {
                Minute = appInstancePeak.Minute.AddTicks((appInstancePeak.Minute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                ApplicationId = appInstancePeak.ApplicationId,
                ApplicationInstances = appInstancePeak.ApplicationInstances,
                SessionKey = appInstancePeak.SessionKey
            });

            // Sum the counts, and group by the plotting interval
            return appInstancePeaksWithMinuteDetail
                .GroupBy(
                    x => x.Minute,
                    (key, group) => new { Minute = key, Count = group.GroupBy(x => Tuple.Create(x.ApplicationId, x.SessionKey), (idKey, idGroup) => new { SessionId = idKey, Value = idGroup.Count() }) })
                .Select(x => new TrendItem { Date = x.Minute.Add(intervalOffset), Value = x.Count.Select(g => g.Value).Concat(new[] { 0 }).Max() });
        }

        /// <summary>
        /// Produces the average logon duration grouped three ways (by day of week, by month and by
        /// year), each with a per-step breakdown. All three views come from the same bucketed
        /// LogOnSummary totals. Each view is padded so that every day of the week, every month, and
        /// every year from the query's start year to its end year has an entry; entries without
        /// data carry a null Value.
        /// </summary>
        public GroupedLogOnDurationTrendItemWithChildren GetAverageLogonDurationTrend(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset)
        {
            // Holds the three padded views. Each property receives a deferred query, so the
            // averaging runs when a caller enumerates that property.
            GroupedLogOnDurationTrendItemWithChildren results = new GroupedLogOnDurationTrendItemWithChildren();

            IEnumerable<GroupedLogOnDurationTrendItem> dayOfWeekAverages;

            // QueryLogOnSummary reads the database eagerly through its own ToList, so the three
            // views below regroup the same in-memory rows. Buckets with no logons are dropped
            // here, which keeps the TotalDuration / TotalLogOnCount divisions below from dividing
            // by zero.
            var averageLogonTimes = QueryLogOnSummary(this.LongLivedDataContext, queryStartDate, queryEndDate, granularity, hourToQuery, desktopGroupFilter, false, intervalLength, intervalOffset).Where(d => d.LogOnCount > 0);

            // Over-aggregate, to produce terminal results and then fold, to produce group-by-level trend items and child breakdowns

            var over = averageLogonTimes.Select(d => new
            {
                Time = d.Time,
                TotalDuration = d.TotalDurationInSeconds,
                TotalLogOnCount = d.LogOnCount,
                HdxDuration = d.TotalHdxDurationInSeconds,
                LogOnScriptsDuration = d.TotalLogOnScriptsDurationInSeconds,
                GpoDuration = d.TotalGpoDurationInSeconds,
                ProfileLoadDuration = d.TotalProfileLoadDurationInSeconds,
                AuthenticationDuration = d.TotalAuthenticationDurationInSeconds,
                BrokeringDuration = d.TotalBrokeringDurationInSeconds,
                VMStartDuration = d.TotalVmStartDurationInSeconds,
                InteractiveDuration = d.TotalInteractiveDurationInSeconds
            });

            // Each bucket's average is its total duration divided by its logon count, and the
            // group value is the mean of those bucket averages, not a weighted overall average.
            // Buckets with a zero logon count are left out before grouping.
            dayOfWeekAverages = from dGroup in over
                                group dGroup by dGroup.Time.DayOfWeek into dGroup
                                orderby dGroup.Key descending

                                select new GroupedLogOnDurationTrendItem
                                {
                                    // DayOfWeek converts to 0 for Sunday through 6 for Saturday,
                                    // matching the 0–6 range joined below. The StartToEnumeration
                                    // step repeats the overall average, while every other step
                                    // averages each bucket's summed step duration without dividing
                                    // by its logon count. For two Monday buckets with 120 s over 4
                                    // logons and 50 s over 1 logon, Value is (30 + 50) / 2 = 40.
                                    GroupByDate = (int)dGroup.Key,
                                    Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),

                                    Breakdown = new Collection<LogOnStepItem>()
                                    {
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.StartToEnumeration, Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.BrokerCreateDelay, Duration = dGroup.Average(x => x.BrokeringDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.VmStart, Duration = dGroup.Average(x => x.VMStartDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.HdxConnection, Duration = dGroup.Average(x => x.HdxDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Pluginprep, Duration = dGroup.Average(x => x.AuthenticationDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.ProfileLoad, Duration = dGroup.Average(x => x.ProfileLoadDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.GroupPolicy, Duration = dGroup.Average(x => x.GpoDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.LogonScripts, Duration = dGroup.Average(x => x.LogOnScriptsDuration) },
                                        new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.InteractiveSessionStartup, Duration = dGroup.Average(x => x.InteractiveDuration) }
                                    }
                                };
            // join with all days of week (to account for no days) Weeks is 0 to 6  we need to join 0-6 and a NULL item or one that exists
            var daysJoined = from d in Enumerable.Range(0, 7)
                             join dg in dayOfWeekAverages on d equals dg.GroupByDate into dayJoin
                             select new
                             {
                                 // Pairs each day number with its matching averages; the match is
                                 // empty when no bucket fell on that day.
                                 d,
                                 dayJoin
                             };
            // DefaultIfEmpty turns an empty match into a single null, so a day without data
            // becomes an item with a null Value and an empty Breakdown. Output follows the 0–6
            // order of the range, not the descending order used when grouping.
            var newDaysWithNulls = from d in daysJoined
                                   from r in d.dayJoin.DefaultIfEmpty()
                                   select new GroupedLogOnDurationTrendItem {
                                       GroupByDate = d.d,
                                       Value = r != null ? r.Value : null,
                                       Breakdown = r == null ? new Collection<LogOnStepItem> { } : r.Breakdown
                                   };

            // The assigned value is a deferred query; the grouping, join and averages run when the
            // caller enumerates DayOfWeek.
            results.DayOfWeek = newDaysWithNulls;

            IEnumerable<GroupedLogOnDurationTrendItem> monthAverages;
            // Rebuilds the same projection. It produces the same anonymous type, so it can be
            // assigned back to over.
            over = averageLogonTimes.Select(d => new
            {
                Time = d.Time,
                TotalDuration = d.TotalDurationInSeconds,
                TotalLogOnCount = d.LogOnCount,
                HdxDuration = d.TotalHdxDurationInSeconds,
                LogOnScriptsDuration = d.TotalLogOnScriptsDurationInSeconds,
                GpoDuration = d.TotalGpoDurationInSeconds,
                ProfileLoadDuration = d.TotalProfileLoadDurationInSeconds,
                AuthenticationDuration = d.TotalAuthenticationDurationInSeconds,
                BrokeringDuration = d.TotalBrokeringDurationInSeconds,
                VMStartDuration = d.TotalVmStartDurationInSeconds,
                InteractiveDuration = d.TotalInteractiveDurationInSeconds
            });
                           
            // Months group by calendar month alone, so the same month in different years falls
            // into one group; Value and Breakdown follow the day-of-week rules.
            monthAverages = from mGroup in over
                            group mGroup by mGroup.Time.Month into mGroup
                            orderby mGroup.Key descending

                            select new GroupedLogOnDurationTrendItem
                            {
                                // Month numbers 1–12 line up with the Enumerable.Range(1, 12) join
                                // below.
                                GroupByDate = mGroup.Key,
                                Value = mGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),

                                Breakdown = new Collection<LogOnStepItem>()
                                {
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.StartToEnumeration, Duration = mGroup.Average(x => x.TotalDuration / x.TotalLogOnCount) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.BrokerCreateDelay, Duration = mGroup.Average(x => x.BrokeringDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.VmStart, Duration = mGroup.Average(x => x.VMStartDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.HdxConnection, Duration = mGroup.Average(x => x.HdxDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Pluginprep, Duration = mGroup.Average(x => x.AuthenticationDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.ProfileLoad, Duration = mGroup.Average(x => x.ProfileLoadDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.GroupPolicy, Duration = mGroup.Average(x => x.GpoDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.LogonScripts, Duration = mGroup.Average(x => x.LogOnScriptsDuration) },
                                    new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.InteractiveSessionStartup, Duration = mGroup.Average(x => x.InteractiveDuration) }
                                }
                            };
            // join with all months (to account for no months) Months is 1 to 12  we need to join 1-12 and a NULL item or one that exists
            var monthsJoined = from m in Enumerable.Range(1, 12)
                               join mg in monthAverages on m equals mg.GroupByDate into monthJoin
                               select new
                               {
                                   // Pairs each month 1–12 with its averages; the match is empty
                                   // when no bucket fell in that month.
                                   m,
                                   monthJoin
                               };
            // Months without data become items with a null Value and an empty Breakdown, listed in
            // ascending month order.
            var newMonthsWithNulls = from m in monthsJoined
                                     from r in m.monthJoin.DefaultIfEmpty()
                                   select new GroupedLogOnDurationTrendItem {
                                       GroupByDate = m.m,
                                       Value = r != null ? r.Value : null,
                                       Breakdown = r == null ? new Collection<LogOnStepItem> { } : r.Breakdown
                                   };
                                   
            // Like DayOfWeek, this is deferred and evaluated on enumeration.
            results.Month = newMonthsWithNulls;

            IEnumerable<GroupedLogOnDurationTrendItem> yearAverages;
            // Builds the same projection again, this time feeding the year grouping.
            over = averageLogonTimes.Select(d => new
            {
                Time = d.Time,
                TotalDuration = d.TotalDurationInSeconds,
                TotalLogOnCount = d.LogOnCount,
                HdxDuration = d.TotalHdxDurationInSeconds,
                LogOnScriptsDuration = d.TotalLogOnScriptsDurationInSeconds,
                GpoDuration = d.TotalGpoDurationInSeconds,
                ProfileLoadDuration = d.TotalProfileLoadDurationInSeconds,
                AuthenticationDuration = d.TotalAuthenticationDurationInSeconds,
                BrokeringDuration = d.TotalBrokeringDurationInSeconds,
                VMStartDuration = d.TotalVmStartDurationInSeconds,
                InteractiveDuration = d.TotalInteractiveDurationInSeconds
            });
                             
            // Year groups use the calendar year of each bucket's Time. That Time already includes
            // the intervalOffset added by QueryLogOnSummary, so a bucket near a year boundary can
            // move into the next year; the same shift affects the day-of-week and month groups.
            yearAverages = from yGroup in over
                           group yGroup by yGroup.Time.Year into yGroup
                           orderby yGroup.Key descending

                           select new GroupedLogOnDurationTrendItem
                           {
                               GroupByDate = yGroup.Key,
                               Value = yGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                               
                               Breakdown = new Collection<LogOnStepItem>()
                               {
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.StartToEnumeration, Duration = yGroup.Average(x => x.TotalDuration / x.TotalLogOnCount) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.BrokerCreateDelay, Duration = yGroup.Average(x => x.BrokeringDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.VmStart, Duration = yGroup.Average(x => x.VMStartDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.HdxConnection, Duration = yGroup.Average(x => x.HdxDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Pluginprep, Duration = yGroup.Average(x => x.AuthenticationDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.ProfileLoad, Duration = yGroup.Average(x => x.ProfileLoadDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.GroupPolicy, Duration = yGroup.Average(x => x.GpoDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.LogonScripts, Duration = yGroup.Average(x => x.LogOnScriptsDuration) },
                                   new LogOnStepItem { LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.InteractiveSessionStartup, Duration = yGroup.Average(x => x.InteractiveDuration) }
                               }
                           };
            // join with all years and get year groups function
            var yearsJoined = from y in Enumerable.Range(queryStartDate.Year, queryEndDate.Year - queryStartDate.Year + 1)
                              join yg in yearAverages on y equals yg.GroupByDate into yearJoin
                              select new
                              {
                                  // Years run from queryStartDate's year through queryEndDate's
                                  // year inclusive, so a window from year Y to year Y+2 yields
                                  // three entries. If the end year is before the start year, the
                                  // count is negative and Enumerable.Range throws
                                  // ArgumentOutOfRangeException. Groups whose year lies outside
                                  // this range are dropped by the join.
                                  y,
                                  yearJoin
                              };
            // Years without data become items with a null Value and an empty Breakdown, in
            // ascending year order.
            var newYearsWithNulls = from y in yearsJoined
                                    from r in y.yearJoin.DefaultIfEmpty()
                                    select new GroupedLogOnDurationTrendItem {
                                        GroupByDate = y.y,
                                        Value = r != null ? r.Value : null,
                                        Breakdown = r == null ? new Collection<LogOnStepItem> { } : r.Breakdown
                                    };

            results.Year = newYearsWithNulls;

            // All three views are still unevaluated here; each time the caller enumerates one, its
            // grouping is recomputed over the same in-memory rows.
            return results;
        }

        /// <summary>
        /// Reads LogOnSummary rows for the window, summary level, hour and desktop groups, then
        /// totals them per intervalLength bucket. It yields one LogOnSummaryDataResult per
        /// non-empty bucket, whose Time is the bucket start plus intervalOffset.
        /// </summary>
        private IEnumerable<LogOnSummaryDataResult> QueryLogOnSummary(
            LongLivedDataContext context,
            DateTime queryStartDate,
            DateTime queryEndDate,
            int granularity,
            int hourToQuery,
            Collection<Guid> desktopGroupFilter,
            bool successOnlySummaries,
            int intervalLength,
            TimeSpan intervalOffset)
        {
            // The query does not execute until the ToList below. Its Hour test accepts any hour
            // when hourToQuery is negative, and a null or empty desktopGroupFilter accepts every
            // group.
            var logonDurations = from s in context.LogOnSummary
                                 where s.Time >= queryStartDate
                                 where s.Time <= queryEndDate
                                 where s.SummaryLevel == granularity
                                 where hourToQuery < 0 || s.Hour == hourToQuery
                                 where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(s.DesktopGroupUid) : true
                                 select new
                                 {
                                     s.Time,
                                     s.LogOnDuration,
                                     s.LogOnCount,
                                     s.BrokeringDuration,
                                     s.VmStartDuration,
                                     s.HdxDuration,
                                     s.AuthenticationDuration,
                                     s.GpoDuration,
                                     s.LogonScriptsDuration,
                                     s.ProfileLoadDuration,
                                     s.InteractiveSessionStartupDuration
                                 };

            // ToList runs the database query at this point. The bucket start ignores
            // intervalOffset (Time minus Time.Ticks mod width), and the offset is added after
            // grouping. Null step durations become 0 so they add nothing to the sums, while
            // LogOnDuration and LogOnCount pass through as stored.
            var logonDurationsWithMinuteDetail = logonDurations.ToList().Select(logonDuration => new
            {
                Minute = logonDuration.Time.AddTicks((logonDuration.Time.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                Duration = logonDuration.LogOnDuration,
                LogonCount = logonDuration.LogOnCount,
                BrokeringDuration = logonDuration.BrokeringDuration ?? 0,
                VmStartDuration = logonDuration.VmStartDuration ?? 0,
                HdxDuration = logonDuration.HdxDuration ?? 0,
                AuthenticationDuration = logonDuration.AuthenticationDuration ?? 0,
                GpoDuration = logonDuration.GpoDuration ?? 0,
                LogonScriptsDuration = logonDuration.LogonScriptsDuration ?? 0,
                ProfileLoadDuration = logonDuration.ProfileLoadDuration ?? 0,
                InteractiveDuration = logonDuration.InteractiveSessionStartupDuration ?? 0
            });

            // Every field is a plain sum over the bucket. For example, hourly rows with 40 s over
            // 2 logons and 20 s over 1 logon inside one 120-minute bucket give 60 s over 3 logons.
            // Averaging is left to the caller.
            var finalResult = logonDurationsWithMinuteDetail
                .GroupBy(
                    x => x.Minute,
                (key, group) => new LogOnSummaryDataResult
                {
                    Time = key.Add(intervalOffset),
                    TotalDurationInSeconds = group.Sum(x => x.Duration),
                    LogOnCount = group.Sum(x => x.LogonCount),
                    TotalBrokeringDurationInSeconds = group.Sum(x => x.BrokeringDuration),
                    TotalVmStartDurationInSeconds = group.Sum(x => x.VmStartDuration),
                    TotalHdxDurationInSeconds = group.Sum(x => x.HdxDuration),
                    TotalAuthenticationDurationInSeconds = group.Sum(x => x.AuthenticationDuration),
                    TotalGpoDurationInSeconds = group.Sum(x => x.GpoDuration),
                    TotalLogOnScriptsDurationInSeconds = group.Sum(x => x.LogonScriptsDuration),
                    TotalProfileLoadDurationInSeconds = group.Sum(x => x.ProfileLoadDuration),
                    TotalInteractiveDurationInSeconds = group.Sum(x => x.InteractiveDuration)
                });

            // The grouping is deferred over the materialised list, so each enumeration regroups
            // the same rows.
            return finalResult;
        }

        /// <summary>
        /// Returns total failures per timestamp at the given summary granularity. The failure-type
        /// test compares connectionFailureType with codesToQuery rather than with any column of the
        /// row, so within one call it keeps either every row in the window or none. Type 0 keeps
        /// them all; any other type keeps them only when codesToQuery contains the type's value.
        /// </summary>
        public IEnumerable<TrendItem> FailureCountTrend(ConnectionFailureType connectionFailureType, int granularity, DateTime queryStartDate, DateTime queryEndDate, int hourToQuery, List<int> codesToQuery)
        {
            IEnumerable<ConnectionFailureTrend> failureTrends;
            // ToList runs the query, so the grouping and ordering below work in memory.
            List<ConnectionFailureTrend> fullData = LongLivedDataContext.ConnectionFailureTrend.Where(x => x.Granularity == granularity &&
                                                                                x.Time >= queryStartDate &&
                                                                                x.Time <= queryEndDate &&
                                                                                (hourToQuery < 0 || x.Hour == hourToQuery) &&
                                                                                (codesToQuery.Any(s => s == (int)connectionFailureType) || connectionFailureType == 0)).ToList();

            // Rows that share a Time are merged into one item whose TotalFailureCount is their
            // sum; rows with 2 and 3 failures at the same hour give 5.
            failureTrends = fullData.GroupBy(
                x => x.Time,
                y => y,
                (key, group) => new ConnectionFailureTrend { TotalFailureCount = group.Sum(x => x.TotalFailureCount), TotalFailureDate = key })
                .ToList();

            // Sorts the items ascending by TotalFailureDate; the Any check scans failureTrends
            // once for each row of fullData.
            var allFailureTrends = failureTrends.Concat(fullData.Where(x => !failureTrends.Any(y => y.TotalFailureDate == x.Time))
                .Select(s => new ConnectionFailureTrend { TotalFailureCount = 0, TotalFailureDate = s.Time })).OrderBy(s => s.TotalFailureDate);

            // Only the count and the date reach the TrendItem; failure codes are not carried over.
            return allFailureTrends.Select(s => new TrendItem { Value = s.TotalFailureCount, Date = s.TotalFailureDate });
        }

        /// <summary>
        /// Returns failures summed per timestamp and failure code. Type 0 keeps every code; any
        /// other type keeps only rows whose ConnectionFailureCode equals its value.
        /// </summary>
        public IEnumerable<ConnectionFailureTrend> FailureCountTrend(ConnectionFailureType connectionFailureType, int granularity, DateTime queryStartDate, DateTime queryEndDate, int hourToQuery)
        {
            IEnumerable<ConnectionFailureTrend> failureTrends;
            List<ConnectionFailureTrend> fullData = LongLivedDataContext.ConnectionFailureTrend.Where(x => x.Granularity == granularity &&
                                                                                x.Time >= queryStartDate &&
                                                                                x.Time <= queryEndDate &&
                                                                                (hourToQuery < 0 || x.Hour == hourToQuery) &&
                                                                                (connectionFailureType == 0 || x.ConnectionFailureCode == (int)connectionFailureType)).ToList();

            // Grouping on both Time and ConnectionFailureCode keeps codes separate, so one
            // timestamp can yield several items. Rows (hour H, code A, 2), (H, A, 3) and (H, B, 4)
            // give (H, A, 5) and (H, B, 4).
            failureTrends = fullData.GroupBy(
                x => new { x.Time, x.ConnectionFailureCode },
                y => y,
                (key, group) => new ConnectionFailureTrend { TotalFailureCount = group.Sum(x => x.TotalFailureCount), TotalFailureDate = key.Time, ConnectionFailureCode = key.ConnectionFailureCode })
                .ToList();

            // The list is already materialised, so callers receive fixed results.
            return failureTrends;
        }

        /// <summary>
        /// Returns the raw ConnectionFailureTrend rows with no grouping and no granularity filter,
        /// so rows of every summary level in the window come back. The type test is the same
        /// call-wide check against codesToQuery as in the first overload.
        /// </summary>
        public ICollection<ConnectionFailureTrend> FailureCountTrend(ConnectionFailureType connectionFailureType, DateTime queryStartDate, DateTime queryEndDate, int hourToQuery, List<int> codesToQuery)
        {
            return LongLivedDataContext.ConnectionFailureTrend.Where(x => x.Time >= queryStartDate &&
                                                                        x.Time <= queryEndDate &&
                                                                        (hourToQuery < 0 || x.Hour == hourToQuery) &&
                                                                        (codesToQuery.Any(s => s == (int)connectionFailureType) || connectionFailureType == 0)).ToList();
        }

        /// <summary>
        /// Counts distinct users per interval bucket from raw Session rows. Each session is placed
        /// in every bucket from the one holding its start to the one holding its end, and a
        /// per-bucket HashSet removes repeat users.
        /// </summary>
        public IEnumerable<TrendItem> UniqueUserTrend(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroups, Collection<string> machineSids, List<int> sessionSupportFilterInteger, int intervalLength, TimeSpan intervalOffset)
        {
            // The window test applies only to a session's start, so a session that started before
            // queryStartDate is not counted even while it was still active.
            var query = this.LongLivedDataContext.Session.Where(x => x.StartDate >= queryStartDate)
                                            .Where(x => x.StartDate <= queryEndDate);

            if (desktopGroups != null && desktopGroups.Count > 0)
            {
                query = query.Where(x => desktopGroups.Contains(x.DesktopGroupUid));
            }

            // An open session's EndDate becomes DateTime.UtcNow at query time, so it counts in
            // every bucket up to that moment within the range. UserTicks is the most recent user's
            // SearchableSid. ToList runs the query here, and the machineSids filter below then
            // works in memory.
            var sessions = query.Where(x => sessionSupportFilterInteger.Contains(x.SessionSupport))
                .Select(x => new
                {
                    StartDate = x.StartDate,
                    EndDate = x.EndDate ?? DateTime.UtcNow,
                    UserTicks = x.SessionUsers.FirstOrDefault(s2u => s2u.IsMostRecent == true).User.SearchableSid
                }).ToList();

            // A non-null machineSids keeps only sessions whose UserTicks, converted to a string,
            // appears in the collection. An empty collection therefore removes every session,
            // while null skips the filter entirely.
            if (machineSids != null)
            {
                sessions = sessions
                                .Where(s =>
                                        machineSids.Contains(s.UserTicks.ToString())
                                ).ToList();
            }

            // Both ends are shifted back by intervalOffset, so bucket positions are measured on
            // the same shifted timeline as the session times below.
            var startTime = queryStartDate.Subtract(intervalOffset).Ticks;
            var endTime = queryEndDate.Subtract(intervalOffset).Ticks;

            // The count includes a bucket for the end time itself: a six-hour range with a
            // 60-minute interval gives 1 + 6 = 7 buckets. An intervalLength of 0 makes the divisor
            // zero, and the division throws DivideByZeroException.
            var numBuckets = 1 + ((endTime - startTime) / (intervalLength * TimeSpan.TicksPerMinute)); //Number of buckets to split time range between startTime and endTime into
            // One set per bucket. The sets hold user keys, so a user with several sessions in a
            // bucket counts once.
            var users = new HashSet<long>[numBuckets];

            // Creating and Initializing hash table of hash sets for every bucket to store the user Ticks
            for (int i = 0; i < numBuckets; i++)
            {
                users[i] = new HashSet<long>();
            }

            //For each session iterate over the buckets that session is active and inser the UserTicks into the set
            foreach (var session in sessions)
            {
                // Computes the start of the bucket holding the session's start on the shifted
                // timeline; with a 60-minute width, a shifted start of 11:30 gives 11:00.
                var startDateBucketStart = session.StartDate.Subtract(intervalOffset).Ticks - (session.StartDate.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute));
                var endDateBucketStart = session.EndDate.Subtract(intervalOffset).Ticks - (session.EndDate.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute));
                // startTime is not aligned to a bucket, so the index comes from integer division
                // of the gap. With a shifted startTime of 10:20, a session bucket starting at
                // 11:00 gives 40 minutes / 60 = 0, and one starting at 10:00 gives -20 / 60, which
                // truncates to 0.
                var startIndex = (startDateBucketStart - startTime) / (intervalLength * TimeSpan.TicksPerMinute);
                var endIndex = (endDateBucketStart - startTime) / (intervalLength * TimeSpan.TicksPerMinute);
                // The i < numBuckets bound stops sessions that end past queryEndDate, such as open
                // sessions ending at the current time, from writing beyond the array.
                for (var i = startIndex; i <= endIndex && i < numBuckets; i++)
                {
                    // Adding to a set means a second session of the same user in this bucket
                    // leaves the count unchanged.
                    users[i].Add(session.UserTicks);
                }
            }
            // Each Date is queryStartDate plus whole intervals, without intervalOffset. Value is
            // the number of distinct user keys in that bucket, and empty buckets report 0.
            return users.Select((timePoint, index) => new TrendItem { Date = queryStartDate.AddMinutes(index * intervalLength), Value = timePoint.Count });
        }

        /// <summary>
        /// Builds per-bucket totals of LogOnCount from LogOnSummary rows. The average duration
        /// computed along the way only decides which bucket dates appear in the result.
        /// </summary>
        public IEnumerable<TrendItem> AverageHostedApplicationUsageTrend(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroups, int intervalLength, TimeSpan intervalOffset, int hourToQuery)
        {
            // Uses the same Hourly/Daily thresholds on intervalLength as the methods above.
            int granularity;

            if (intervalLength < 60)
            {
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else if (intervalLength < (60 * 24))
            {
                // Ok query in hourly detail, then grab as needed later to fake minute granularity
                granularity = SummaryDatabaseGranularity.Hourly;
            }
            else
            {
                granularity = SummaryDatabaseGranularity.Daily;
            }

            // Rows with zero logons are excluded, which keeps the duration division below away
            // from zero.
            var logonDurations = from s in this.LongLivedDataContext.LogOnSummary
                                 where s.Time >= queryStartDate
                                 where s.Time <= queryEndDate
                                 where s.SummaryLevel == granularity
                                 where hourToQuery < 0 || s.Hour == hourToQuery
                                 where (desktopGroups != null && desktopGroups.Count > 0) ? desktopGroups.Contains(s.DesktopGroupUid) : true
                                 where s.LogOnCount > 0
                                 select new
                                 {
                                     Minute = s.Time,
                                     s.LogOnDuration,
                                     s.LogOnCount
                                 };

            // Buckets are offset-aligned as in GetSessionCount, and each holds total LogOnDuration
            // divided by total LogOnCount. For 90 s over 3 logons and 30 s over 1 logon, the value
            // is 120 / 4 = 30.
            var logonTrend = logonDurations.ToList().GroupBy(
                            logonDuration => logonDuration.Minute.AddTicks((logonDuration.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                            (key, group) => new TrendItem
                            {
                                Date = key,
                                Value = group.Sum(x => x.LogOnDuration) / group.Sum(x => x.LogOnCount),
                            });

            // Applies the same filters as the first query, so it returns the same rows, this time
            // with counts only; it is a second database round trip.
            var logonCounts = from a in this.LongLivedDataContext.LogOnSummary
                              where a.Time >= queryStartDate
                              where a.Time <= queryEndDate
                              where a.SummaryLevel == granularity
                              where hourToQuery < 0 || a.Hour == hourToQuery
                              where (desktopGroups != null && desktopGroups.Count > 0) ? desktopGroups.Contains(a.DesktopGroupUid) : true
                              where a.LogOnCount > 0
                              select new
                              {
                                  Minute = a.Time,
                                  a.LogOnCount
                              };

            // Uses the identical key expression, so these Minute values match the Date values in
            // logonTrend.
            var logonCountsWithMinuteDetail = logonCounts.ToList().GroupBy(
                            logonCount => logonCount.Minute.AddTicks((logonCount.Minute.Subtract(intervalOffset).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                            (key, group) => new
                            {
                                Minute = key,
                                LogOnCount = group.Sum(x => x.LogOnCount)
                            });

            // The inner join keeps each date present in both sequences and takes Value from the
            // summed LogOnCount. A bucket with 3 and 1 logons therefore reports 4, not the average
            // of 30. Both ToList calls run as this query is built.
            var logonCountTrend = from l in logonTrend.ToList()
                                  join a in logonCountsWithMinuteDetail.ToList() on l.Date equals a.Minute
                                  select new TrendItem
                                  {
                                      Date = l.Date,
                                      Value = a.LogOnCount
                                  };

            // The join itself runs when the caller enumerates, over the two lists built above.
            return logonCountTrend;
        }

        /// <summary>
        /// Finds the average hours per day spent in application sessions for each desktop group
        /// </summary>
        /// <param name="queryStartDate">Start of time interval to be queried</param>
        /// <param name="queryEndDate">End of time interval to be queried</param>
        /// <param name="desktopGroups"> If defined, is used to filter the desktop groups that are queried for data</param>
        /// <returns>Grouped session count data</returns>
        public ICollection<SessionSummary> GetAverageHostedApplicationUsage(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroups)
        {
            // Selects application sessions that have ended and overlap the window, meaning they
            // started before its end and ended after its start.
            var sessions = from s in this.LongLivedDataContext.Session
                           where s.StartDate < queryEndDate
                           where s.EndDate > queryStartDate
                           where (desktopGroups != null && desktopGroups.Count > 0) ? desktopGroups.Contains(s.DesktopGroupUid) : true
                           where s.EndDate != null
                           where s.SessionType == (int)SessionType.Application
                           select new
                           {
                               StartDate = s.StartDate,
                               EndDate = (System.DateTime?)s.EndDate,
                               DesktopGroupUid = s.DesktopGroupUid,
                               UserTicks = s.SessionUsers.FirstOrDefault(s2u => s2u.IsMostRecent == true).User.SearchableSid,
                               SessionSupport = (int)s.SessionSupport,
                             SessionKey = s.SessionKey
                           };

            // For each desktop group, the average full session length in hours is divided by the
            // whole days in the window, with a minimum of 1; sessions are not clipped to the
            // window. Sessions of 2 h and 4 h over a 7-day window give 3 / 7 ≈ 0.43 hours per day.
            var results = sessions.ToList().GroupBy(x => x.DesktopGroupUid, (y, sess) => new SessionSummary
            {
                    DesktopGroup = new DesktopGroupDataTransfer
                    {
                        Id = y
                    },
                    AverageHoursPerDay = sess.Average(x => (x.EndDate.Value).Subtract(x.StartDate).TotalSeconds) / 3600.0 / (Math.Max(queryEndDate.Subtract(queryStartDate).Days, 1)),
                });
            // ToList fixes the grouped results before returning.
            return results.ToList();
        }

        /// <summary>
        /// Given a period of query, get the average hours per day per user for each desktop group
        /// </summary>
        public IEnumerable<SessionSummary> GetAverageHoursPerDayPerUser(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, List<int> sessionSupport, Collection<Guid> desktopGroupFilter, bool includeConnected, bool includeDisconnected, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all of the sessions in our query period
            var sessions = from s in this.LongLivedDataContext.Session
                           where s.StartDate < queryEndDate
                           where s.EndDate > queryStartDate
                           where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(s.DesktopGroupUid) : true
                           where s.EndDate != null
                           where sessionSupport.Contains(s.SessionSupport)
                           where s.SessionType == (int)SessionType.Desktop
                           where hourToQuery < 0 || s.StartDate.Hour == hourToQuery
                           select new
                           {
                               // Keeps desktop sessions that have ended, overlap the window, match
                               // the session-support list and, when hourToQuery is not negative,
                               // started in that hour. UserKey is the most recent user's
                               // SearchableSid.
                               StartDate = s.StartDate,
                               EndDate = (DateTime?)s.EndDate,
                               DesktopGroupUid = s.DesktopGroupUid,
                               Duration = s.Duration,
                               // Note - using UserKey here because of an issue with SQL and grouping by non-primitive types
                               UserKey = s.SessionUsers.FirstOrDefault(s2u => s2u.IsMostRecent == true).User.SearchableSid,
                               SessionSupport = s.SessionSupport,
                             SessionKey = s.SessionKey
                           };

            // Sum the count of sessions for this desktop group and session type
            var results = sessions.ToList().GroupBy(x => x.DesktopGroupUid, (y, sess) => new SessionSummary
            {
                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = y
                },
                AverageHoursPerDay = sess.Average(x => x.Duration.Value / 3600.0) / (sess.Select(a => a.UserKey).Distinct().Select(u => sess.Where(s => s.UserKey != null && s.UserKey.Equals(u)).Sum(s => s.Duration.Value) / 3600.0 / 24.0).ToArray().DefaultIfEmpty(1).Average())
            });

            // AverageHoursPerDay is the mean session length in hours divided by the mean, over
            // distinct user keys, of each key's total session hours expressed in days. Sessions
            // with a null user key add 0 to their key's total. One user with sessions of 2 h and 4
            // h gives 3 / (6 / 24) = 12. A null Duration makes .Value throw
            // InvalidOperationException.
            return results.ToList();
        }

        /// <summary>
        /// Given a period of query, get the average session hours per day for each desktop group and hour of the day
        /// </summary>
        public IEnumerable<SessionSummary> GetAverageHoursPerDay(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, List<int> sessionSupport, Collection<Guid> desktopGroupFilter, bool includeConnected, bool includeDisconnected, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all of the sessions in our query period
            var sessions = from s in this.LongLivedDataContext.Session
                           where s.StartDate < queryEndDate
                           where s.EndDate > queryStartDate
                           where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(s.DesktopGroupUid) : true
                           where s.EndDate != null
                           where s.SessionType == (int)SessionType.Desktop
                           where hourToQuery < 0 || s.StartDate.Hour == hourToQuery
                           select new
                           {
                               // Keeps desktop sessions that have ended and overlap the window; no
                               // session-support filter applies here. The query stays unexecuted
                               // and is evaluated again for each hour in the loop below.
                               StartDate = s.StartDate,
                               EndDate = (System.DateTime?)s.EndDate,
                               DesktopGroupUid = s.DesktopGroupUid,
                               SessionSupport = (int)s.SessionSupport,
                               Duration = s.Duration,
                             SessionKey = s.SessionKey
                           };

            // Get the profile count for the involved Desktop Groups
            var profileCounts = this.LongLivedDataContext.UserProfileCount.GroupBy(
                            x => new { x.DesktopGroupUid, x.Time },
                            y => new { y.Concurrent, y.NonConcurrent },
                            (key, group) =>
                                new
                                {
                                    Key = key,
                                    Value = group.Sum(prof => (prof.Concurrent == 0) ? 0 : prof.Concurrent + ((includeDisconnected || includeConnected) ? prof.NonConcurrent / 2 : prof.NonConcurrent))
                                });

            // profileCounts, built above, sums UserProfileCount rows per desktop group and time. A
            // row with Concurrent 0 adds 0; otherwise it adds Concurrent plus NonConcurrent, with
            // NonConcurrent halved when either include flag is set. Concurrent 4 and NonConcurrent
            // 6 with includeConnected add 4 + 3 = 7.
            List<SessionSummary> resultSummaries = new List<SessionSummary>();

            // A negative hourToQuery produces one summary per desktop group for each hour 0–23 in
            // which sessions started; otherwise only the requested hour is summarised.
            if (hourToQuery < 0)
            {
                // Do a simple stepping through each hour
                foreach (var hr in Enumerable.Range(0, 24))
                {
                    // Sum the count of sessions for each hour
                    // There may be none at a particular hour, so we need to set to 0 to accommodate
                    var results = sessions
                        .Where(x => x.StartDate.Hour == hr)
                        .GroupBy(x => x.DesktopGroupUid, (y, sess) => new SessionSummary
                        {
                            DesktopGroup = new DesktopGroupDataTransfer
                            {
                                Id = y
                            },
                            HourOfDay = hr,
                            PerHourTotalDuration = (double)(sess
                                .SelectMany(x => LimitBySession(queryStartDate, queryEndDate, x.StartDate, x.EndDate.Value, hr, hr))
                                .Sum(x => (x.End - x.Start).TotalMilliseconds) / 1000d),

                        }
                    );

                    // Each group's total is the clipped length, in seconds, of sessions that
                    // started in this hour; LimitBySession receives this hour as both its start
                    // and end bound.
                    foreach (var r in results)
                    {
                        // Looks up the profile count stored for this group at queryStartDate plus
                        // hr hours. With no match the value is 0, which the divisor below treats
                        // as 1.
                        var profileExcess = profileCounts.FirstOrDefault(x => x.Key.DesktopGroupUid == r.DesktopGroup.Id && x.Key.Time == queryStartDate.AddHours(hr))?.Value ?? 0;
                        // Hours are divided by the whole days between the two dates (at least 1),
                        // multiplied by the profile count (or 1 when it is not positive). 36000 s
                        // is 10 h; over 5 days with a profile count of 2, that gives 10 / (5 × 2)
                        // = 1.
                        resultSummaries.Add(
                            new SessionSummary()
                            {
                                DesktopGroup = new DesktopGroupDataTransfer
                                {
                                    Id = r.DesktopGroup.Id
                                },
                                HourOfDay = r.HourOfDay,
                                AverageHoursPerDay = (double)(r.PerHourTotalDuration / 3600d) / ((Math.Max(Math.Max(queryEndDate.Date.Subtract(queryStartDate.Date).Days, 1), 1)) * ((profileExcess > 0) ? profileExcess : 1)),
                            });
                    }
                }
            }
            else
            {
                // Sum the count of sessions just for this hour
                var results = sessions
                    .GroupBy(x => x.DesktopGroupUid, (y, sess) => new SessionSummary
                    {
                        DesktopGroup = new DesktopGroupDataTransfer
                        {
                            Id = y
                        },
                        HourOfDay = hourToQuery,
                        PerHourTotalDuration = (double)(sess
                            .SelectMany(x => LimitBySession(queryStartDate, queryEndDate, x.StartDate, x.EndDate.Value, hourToQuery, hourToQuery))
                            .Sum(x => (x.End - x.Start).TotalMilliseconds) / 1000d)
                    }
                );

                // In this single-hour branch, sessions are already limited to hourToQuery by the
                // query's start-hour test.
                foreach (var r in results)
                {
                    // Here the profile row must be stamped exactly at queryStartDate, with no hour
                    // added.
                    var profileExcess = profileCounts.FirstOrDefault(x => x.Key.DesktopGroupUid == r.DesktopGroup.Id && x.Key.Time == queryStartDate)?.Value ?? 0;
                    // Uses the same divisor as the all-hours branch.
                    resultSummaries.Add(
                        new SessionSummary()
                        {
                            DesktopGroup = new DesktopGroupDataTransfer
                            {
                                Id = r.DesktopGroup.Id
                            },
                            HourOfDay = r.HourOfDay,
                            AverageHoursPerDay = (r.PerHourTotalDuration / 3600d) / ((Math.Max(Math.Max(queryEndDate.Date.Subtract(queryStartDate.Date).Days, 1), 1)) * ((profileExcess > 0) ? profileExcess : 1)),
                        });
                }
            }

            // In the all-hours branch, entries are appended hour by hour from 0 to 23.
            return resultSummaries;
        }

        /// <summary>
        /// Given a period of query, get the average hours per day of hosted application usage for each desktop group
        /// </summary>
        public IEnumerable<SessionSummary> GetAverageHoursPerDayHosted(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, List<int> sessionSupport, Collection<Guid> desktopGroupFilter, Collection<Guid> machineFilter, bool includeConnected, bool includeDisconnected, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all of the sessions in our query period
            var sessions =
                from s in this.LongLivedDataContext.Session
                where s.StartDate < queryEndDate
                where s.EndDate > queryStartDate
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(s.DesktopGroupUid) : true
                where s.EndDate != null
                where sessionSupport.Contains(s.SessionSupport)
                where s.SessionType == (int)SessionType.Application
                where hourToQuery < 0 || s.StartDate.Hour == hourToQuery
                // Let's make sure we only get application sessions by removing desktop sessions
                from su in s.SessionMachines
                from app in su.SessionApplications
                where ((machineFilter != null && machineFilter.Count > 0) ? machineFilter.Contains(su.MachineUid) : true) // filter on machine to find session that occurred on those machines only
                select new
                {
                    // The joins through SessionMachines and SessionApplications yield one row per
                    // application record, so a session with three application records contributes
                    // three rows. A null MachineUid becomes Guid.Empty, and when machineFilter has
                    // entries, only records on those machines are kept.
                    StartDate = s.StartDate,
                    EndDate = (System.DateTime?)s.EndDate,
                    DesktopGroupUid = s.DesktopGroupUid,
                    AppStartDate = app.StartDate,
                    AppEndDate = app.EndDate,
                    ApplicationUid = app.ApplicationUid,
                    MachineUid = su.MachineUid != null ? su.MachineUid : Guid.Empty,
                    SessionSupport = (int)s.SessionSupport,
                    Duration = app.Duration,
                    // Note - using UserKey here because of an issue with SQL and grouping by non-primitive types
                    UserKey = s.SessionUsers.FirstOrDefault(s2u => s2u.IsMostRecent == true).User.SearchableSid,
                    SessionKey = s.SessionKey
                };

            // Sum the count of sessions for this desktop group and session type
            var results = sessions.ToList().GroupBy(x => new { x.DesktopGroupUid }, (y, sess) => new SessionSummary
            {
                DesktopGroup = new DesktopGroupDataTransfer()
                {
                    Id = y.DesktopGroupUid
                },
                AverageHoursPerDay = sess.Average(x => x.Duration.Value / 3600.0) / Math.Max((int)(queryEndDate.Subtract(queryStartDate).TotalDays), 1),
            });

            // AverageHoursPerDay is the mean application Duration in hours divided by the window's
            // whole days, truncated and at least 1. Records of 1 h and 3 h over a 10.5-day window
            // give 2 / 10 = 0.2. A null Duration makes .Value throw.
            return results.ToList();
        }

        /// <summary>
        /// Clips one session to the query window and returns it as a one-element array, so callers
        /// can SelectMany over it. A clipped session whose start and end fall on the same day of
        /// the year, with both hours outside startHour–endHour, is collapsed to a zero-length
        /// interval.
        /// </summary>
        private SessionInterval[] LimitBySession(
            DateTime queryStartDate,
            DateTime queryEndDate,
            DateTime sessionStartDate,
            DateTime sessionEndDate,
            int startHour,
            int endHour)
        {
            // Clip off the time at the beginning of the first day that won't be included in the query period
            DateTime virtualSessionStartTime = queryStartDate;

            // Sessions that began before the window are counted from queryStartDate.
            if (sessionStartDate > queryStartDate)
            {
                virtualSessionStartTime = sessionStartDate;
            }

            // Clip off the time at the end of the last day
            DateTime virtualSessionEndTime = sessionEndDate;
            // Sessions still running past queryEndDate are cut at queryEndDate.
            if (sessionEndDate > queryEndDate)
            {
                virtualSessionEndTime = queryEndDate;
            }

            // If the session starts and ends on the same day outside the start and end hours, count it as zero length
            if (virtualSessionStartTime.DayOfYear == virtualSessionEndTime.DayOfYear)
            {
                // The session is zeroed only when both ends lie outside the hour range. With
                // startHour and endHour of 9, a session from 07:00 to 08:30 becomes zero, while
                // one from 08:00 to 09:30 keeps its full 90 minutes because its end hour is 9.
                if ((virtualSessionStartTime.Hour < startHour || virtualSessionStartTime.Hour > endHour) &&
                    (virtualSessionEndTime.Hour < startHour || virtualSessionEndTime.Hour > endHour))
                {
                    // The zero-length interval is placed at midnight UTC on the session's end
                    // date; the caller only sums End - Start, so its position does not matter
                    // there.
                    virtualSessionStartTime = new DateTime(sessionEndDate.Year, sessionEndDate.Month, sessionEndDate.Day, 0, 0, 0, DateTimeKind.Utc);
                    virtualSessionEndTime = virtualSessionStartTime;
                }
            }

            var clippedSession =
                    new SessionInterval
                    {
                        Start = virtualSessionStartTime,
                        End = virtualSessionEndTime
                    };

            // The returned array has exactly one element in every case.
            return new[] { clippedSession };
        }

        /// <summary>
        /// Start/end pair for a clipped session; callers compute End - Start from it.
        /// </summary>
        private class SessionInterval
        {
            public DateTime Start { get; set; }

            public DateTime End { get; set; }
        }

        /// <summary>
        /// Given a period of query, get a trend by period of time of number of unique users
        /// </summary>
        public IEnumerable<SessionSummary> UniqueUserHourlyUsage(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroupFilter, List<int> sessionSupport, int intervalLength, TimeSpan intervalOffset, int hourToQuery)
        {
            // Declared as an IQueryable so that both branches can assign a filtered query without
            // running it.
            IQueryable<ForwardCache_UniqueUserHourlyUsage_v1> sessions;
            // if desktop group selection exists
            if (desktopGroupFilter != null && desktopGroupFilter.Count > 0)
            {
                // The desktop-group filter applies only when the collection has entries.
                sessions = from session in GetForwardCacheUniqueUserHourlyUsage(queryStartDate, queryEndDate, sessionSupport)
                           where desktopGroupFilter.Contains(session.DesktopGroupUid)
                           select session;
            }
            else
            {
                sessions = from session in GetForwardCacheUniqueUserHourlyUsage(queryStartDate, queryEndDate, sessionSupport)
                           select session;
            }

            // Sum the count of users for hour of the day and filter on days if they exist
            var uniqueUsersPerDayHour =
                sessions.GroupBy(x => new { x.DesktopGroupUid, x.WorkingDay, x.Hour }).Select(sess => new
                {
                    sess.Key.DesktopGroupUid,
                    sess.Key.WorkingDay,
                    sess.Key.Hour,
                    UniqueUserCount = sess.Count()
                });

            // Generate the average unique users trend for each desktop group / hour of day
            var avgUniqueUsersPerDay = new List<SessionSummary>();
            // uniqueUsersPerDayHour, defined above, counts session rows per desktop group,
            // working-day flag and start hour. times begins with one Guid.Empty entry per whole
            // hour of the window; a 48-hour window gives 48 entries.
            var times = Enumerable.Range(0, (int)(queryEndDate - queryStartDate).TotalHours).Select(x => new { DesktopGroupUid = Guid.Empty, Time = queryStartDate.AddHours(x) });
            // Each group/working-day/hour combination then adds one entry on a fixed anchor day,
            // moved one day later for working-day rows, with the hour added so the grouping below
            // can recover it.
            times = times.Concat(uniqueUsersPerDayHour.Select(x => new { DesktopGroupUid = x.DesktopGroupUid, Time = new DateTime(2000, 1, 1).AddDays(x.WorkingDay ? 1 : 0).AddHours(x.Hour) }));

            // Groups by desktop group, hour, and a WorkingDay flag that is true when the entry's
            // date is one or two days after the anchor. The Guid.Empty group also collects the
            // real window hours, flagged by the same date test.
            var days = times.GroupBy(x => new { x.DesktopGroupUid, CumulativeDays = x.Time.Hour, WorkingDay = (x.Time.Year == 2000 && x.Time.Month == 1 && x.Time.Day == 2) || (x.Time.Year == 2000 && x.Time.Month == 1 && x.Time.Day == 3) });
            // UniqueUserCount sums the matching counts and divides by 1 when hourToQuery equals
            // ETrendDetails.AllDay, otherwise by the number of entries in the group; it then
            // rounds half away from zero and floors at 0. Counts summing to 15 over a group of 2
            // entries give 7.5, which rounds to 8. DayOfWeek carries 1 for working days and 0
            // otherwise.
            avgUniqueUsersPerDay.AddRange(days.Select(x => new SessionSummary
            {
                DesktopGroup = new DesktopGroupDataTransfer
                {
                    Id = x.Key.DesktopGroupUid
                },
                HourOfDay = x.Key.CumulativeDays,
                DayOfWeek = x.Key.WorkingDay ? 1 : 0,
                UniqueUserCount = Math.Max(0, (int)Math.Round(uniqueUsersPerDayHour.Where(y => y.DesktopGroupUid == x.Key.DesktopGroupUid && y.Hour == x.Key.CumulativeDays && y.WorkingDay == x.Key.WorkingDay).Sum(y => (double)y.UniqueUserCount) / (hourToQuery == (int)ETrendDetails.AllDay ? 1 : x.Count()), 0, MidpointRounding.AwayFromZero))
            }));

            // AddRange enumerates everything, so the results are fixed before the method returns.
            return avgUniqueUsersPerDay;
        }

        /// <summary>
        /// Get the application usage summary for each hosted application across a time range by DesktopGroup uid(s)
        /// </summary>
        /// <param name="queryStartDate">Start of time interval to be queried</param>
        /// <param name="queryEndDate">End of time interval to be queried</param>
        /// <param name="desktopGroupFilter"> If defined, is used to filter the desktop groups that are queried for data</param>
        /// <returns>ApplicationUsed data</returns>
        public IEnumerable<ApplicationUsage> AppsUsage(DateTime queryStartDate, DateTime queryEndDate, Collection<Guid> desktopGroupFilter, int granularity, int hourToQuery)
        {
            // Query the database to find all of the applications in our query period
            var applicationsQueried = from a in this.LongLivedDataContext.Application
                                      where (desktopGroupFilter != null && desktopGroupFilter.Count > 0)
                                      ? a.DesktopGroupApplications.Any(dg => desktopGroupFilter.Contains(dg.DesktopGroupUid))
                                      : true
                                      select a;

            // ToList loads the matching Application rows, each becoming an ApplicationUsage with
            // zeroed usage fields. A null or empty filter loads every application.
            var applications = applicationsQueried.ToList().Select(partialResult => new ApplicationUsage
            {
                ApplicationId = partialResult.Id,
                ApplicationFolder = partialResult.AdminFolder,
                ApplicationName = partialResult.Name,
                PeakConcurrentApplicationInstances = 0,
                ApplicationUsageDurationInHours = 0.0,
                TotalApplicationInstances = 0,
                TotalApplicationLaunches = 0,
            });

            // Query the database to find all instances and launches of all applications within a time frame
            var usageApplicationsQueried = from usage in this.LongLivedDataContext.UsageApplications
                  where usage.Time >= queryStartDate
                  where usage.Time <= queryEndDate
                  where usage.SummaryLevel == granularity
                  where hourToQuery < 0 || usage.Hour == hourToQuery
                  where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(usage.DesktopGroupUid) : true
                  select usage;

            // Usage rows are totalled per application, with ApplicationInstances and Launches each
            // summed over the window.
            var usageApplications = usageApplicationsQueried.ToList().GroupBy(x => x.ApplicationUid, (appUid, appResults) => new
            {
                Id = appUid,
                ApplicationInstances = appResults.Sum(x => x.ApplicationInstances),
                Launches = appResults.Sum(x => x.Launches)
            });

            // Left join: applications without usage keep zero totals, and usage for applications
            // missing from the loaded list is dropped.
            var applicationSummaryData = from apps in applications
                                         join usageApps in usageApplications on apps.ApplicationId equals usageApps.Id into both
                                         from app in both.DefaultIfEmpty()
                                         select new
                                         {
                                             // Peak instances and usage duration stay at the zeros
                                             // set above; only the instance and launch totals come
                                             // from usage.
                                             ApplicationId = apps.ApplicationId,
                                             ApplicationFolder = apps.ApplicationFolder,
                                             ApplicationName = apps.ApplicationName,
                                             PeakConcurrentApplicationInstances = apps.PeakConcurrentApplicationInstances,
                                             ApplicationUsageDurationInHours = apps.ApplicationUsageDurationInHours,
                                             TotalApplicationInstances = app != null ? app.ApplicationInstances : 0,
                                             TotalApplicationLaunches = app != null ? app.Launches : 0
                                         };

            // Only applications with at least one launch are returned, so zero-filled rows from
            // the left join drop out. An application with 3 launches and 5 instances keeps its
            // entry, while 0 launches removes it.
            return applicationSummaryData.Where(x => x.TotalApplicationLaunches > 0).Select(x => new ApplicationUsage()
            {
                ApplicationId = x.ApplicationId,
                ApplicationFolder = x.ApplicationFolder,
                ApplicationName = x.ApplicationName,
                PeakConcurrentApplicationInstances = x.PeakConcurrentApplicationInstances,
                ApplicationUsageDurationInHours = x.ApplicationUsageDurationInHours,
                TotalApplicationInstances = x.TotalApplicationInstances,
                TotalApplicationLaunches = x.TotalApplicationLaunches,
            }).ToList();
        }

        /// <summary>
        /// Get the application usage trend trend within a specified time by an interval and offset by not-null parameters to filter by
        /// </summary>
        public IEnumerable<TrendItem> AppUsageTrend(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, Collection<Guid> applicationFilter, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all machines
            var appInstancePeaks =
                from a in this.LongLivedDataContext.UsageApplications
                where a.Time >= queryStartDate
                where a.Time <= queryEndDate
                where a.SummaryLevel == granularity
                where hourToQuery < 0 || a.Hour == hourToQuery
                where (applicationFilter != null && applicationFilter.Count > 0) ? applicationFilter.Contains(a.ApplicationUid) : true
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(a.DesktopGroupUid) : true
                select new
                {
                    // Uses the same row shape and filters as PeakUniqueUsersLoggingOn, plus an
                    // optional application filter.
                    Minute = a.Time,
                    ApplicationId = a.ApplicationUid,
                    ApplicationInstances = a.ApplicationInstances,
                    SessionKey = a.SessionKey
                };

            // The bucket key ignores intervalOffset (Minute minus Minute.Ticks mod width), and the
            // offset is added to the reported Date after grouping. Per bucket, rows are counted
            // per (application, session key) and those counts are summed, so the value equals the
            // number of rows in the bucket; the appended 0 makes an empty sum 0.
            var appInstancePeaksWithMinuteDetail = appInstancePeaks.ToList().Select(appInstancePeak => new
            {
                Minute = appInstancePeak.Minute.AddTicks((appInstancePeak.Minute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                ApplicationId = appInstancePeak.ApplicationId,
                ApplicationInstances = appInstancePeak.ApplicationInstances,
                SessionKey = appInstancePeak.SessionKey
            });

            // Last aggregation step will transform stats with higher degrees of granularity into what we need to plot
            return appInstancePeaksWithMinuteDetail
                .GroupBy(
                    x => x.Minute,
                    (key, group) => new { Minute = key, Count = group.GroupBy(x => Tuple.Create(x.ApplicationId, x.SessionKey), (idKey, idGroup) => new { SessionId = idKey, Value = idGroup.Count() }) })
                .Select(x => new TrendItem { Date = x.Minute.Add(intervalOffset), Value = x.Count.Select(g => g.Value).Concat(new[] { 0 }).Sum() });
        }

        /// <summary>
        /// Get the application single instance duration trend within a specified time by an interval and offset by not-null parameters to filter by
        /// </summary>
        public IEnumerable<TrendItem> GetSingleInstanceDurationForAppUsageTrend(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, Collection<Guid> applicationFilter, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all machines
            var appInstancePeaks =
                from a in this.LongLivedDataContext.UsageApplications
                where a.Time >= queryStartDate
                where a.Time <= queryEndDate
                where a.SummaryLevel == granularity
                where hourToQuery < 0 || a.Hour == hourToQuery
                where (applicationFilter != null && applicationFilter.Count > 0) ? applicationFilter.Contains(a.ApplicationUid) : true
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(a.DesktopGroupUid) : true
                select new
                {
                    // Carries the related Session entity, so its State and Duration can be read
                    // after materialisation.
                    Minute = a.Time,
                    ApplicationUid = a.ApplicationUid,
                    Session = a.Session
                };

            // Buckets align without the offset, which is added to the reported Date. For each
            // application in a bucket, Duration is summed over rows whose session State equals 1;
            // Sum over int? skips nulls, and the appended 0 keeps the total defined. Two matching
            // rows with durations 60 and 120, plus one row in another state, give 180.
            var appInstancePeaksWithMinuteDetail = appInstancePeaks.ToList().Select(appInstancePeak => new
            {
                Minute = appInstancePeak.Minute.AddTicks((appInstancePeak.Minute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                ApplicationUid = appInstancePeak.ApplicationUid,
                State = appInstancePeak.Session.State,
                Duration = appInstancePeak.Session.Duration
            });

            // Last aggregation step will transform stats with higher degrees of granularity into what we need to plot
            return appInstancePeaksWithMinuteDetail
                .GroupBy(
                    x => x.Minute,
                    (key, group) => new { Minute = key, Count = group.GroupBy(x => x.ApplicationUid, (idKey, idGroup) => new { ApplicationUid = idKey, Value = idGroup.Where(s => s.State == 1).Sum(s => s.Duration) }) })
                .Select(x => new TrendItem { Date = x.Minute.Add(intervalOffset), Value = (double)x.Count.Select(g => g.Value).Concat(new int?[] { 0 }).Sum() });
        }

        /// <summary>
        /// Get the application single instance session count trend within a specified time by an interval and offset by not-null parameters to filter by
        /// </summary>
        public IEnumerable<TrendItem> GetSingleInstanceSessionCountForAppUsageTrend(DateTime queryStartDate, DateTime queryEndDate, int granularity, int hourToQuery, Collection<Guid> applicationFilter, Collection<Guid> desktopGroupFilter, int intervalLength, TimeSpan intervalOffset)
        {
            // Query the database to find all machines
            var appInstancePeaks =
                from a in this.LongLivedDataContext.UsageApplications
                where a.Time >= queryStartDate
                where a.Time <= queryEndDate
                where a.SummaryLevel == granularity
                where hourToQuery < 0 || a.Hour == hourToQuery
                where (applicationFilter != null && applicationFilter.Count > 0) ? applicationFilter.Contains(a.ApplicationUid) : true
                where (desktopGroupFilter != null && desktopGroupFilter.Count > 0) ? desktopGroupFilter.Contains(a.DesktopGroupUid) : true
                select new
                {
                    // Reads the session key through the Session navigation.
                    Minute = a.Time,
                    ApplicationUid = a.ApplicationUid,
                    SessionKey = a.Session.SessionKey
                };

            // Buckets align as in AppUsageTrend. The value is the row count per application summed
            // over applications, which equals the row count of the bucket; applications with 2 and
            // 3 rows in a bucket give 5.
            var appInstancePeaksWithMinuteDetail = appInstancePeaks.ToList().Select(appInstancePeak => new
            {
                Minute = appInstancePeak.Minute.AddTicks((appInstancePeak.Minute.Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1),
                ApplicationUid = appInstancePeak.ApplicationUid,
                SessionKey = appInstancePeak.SessionKey
            });

            // Last aggregation step will transform stats with higher degrees of granularity into what we need to plot
            return appInstancePeaksWithMinuteDetail
                .GroupBy(
                    x => x.Minute,
                    (key, group) => new { Minute = key, Count = group.GroupBy(x => x.ApplicationUid, (idKey, idGroup) => new { ApplicationUid = idKey, Value = idGroup.Count() }) })
                .Select(x => new TrendItem { Date = x.Minute.Add(intervalOffset), Value = x.Count.Select(g => g.Value).Concat(new[] { 0 }).Sum() });
        }

        #region QueryModel
        #region ForwardChache_UniqueUserHourlyUsage_v1
        /// <summary>
        /// Composes, without running it, a query over sessions that have ended, overlap the window
        /// and match the session-support list. Hour is the start hour, and WorkingDay is true
        /// unless the session started on a Saturday or Sunday. The caller adds desktop-group
        /// filtering and grouping on top.
        /// </summary>
        private IQueryable<ForwardCache_UniqueUserHourlyUsage_v1> GetForwardCacheUniqueUserHourlyUsage(DateTime queryStartDate, DateTime queryEndDate, List<int> sessionSupport)
        {
            return from session in this.LongLivedDataContext.Session
                   where session.StartDate < queryEndDate
                   where session.EndDate > queryStartDate
                   where sessionSupport.Contains(session.SessionSupport)
                   where session.EndDate != null
                   select new ForwardCache_UniqueUserHourlyUsage_v1
                   {
                       StartDate = session.StartDate,
                       EndDate = session.EndDate,
                       DesktopGroupUid = session.DesktopGroupUid,
                       UserKey = session.SessionUsers.FirstOrDefault(s2u => s2u.IsMostRecent == true).User.SearchableSid,
                       Hour = session.StartDate.Hour,
                       WorkingDay = session.StartDate.DayOfWeek != System.DayOfWeek.Sunday && session.StartDate.DayOfWeek != System.DayOfWeek.Saturday
                   };
        }

        /// <summary>
        /// Projection target for that query, with one instance per session.
        /// </summary>
        private class ForwardCache_UniqueUserHourlyUsage_v1
        {
            public System.DateTime StartDate { get; set; }

            public System.DateTime? EndDate { get; set; }

            public int? ExitCode { get; set; }

            public System.Guid DesktopGroupUid { get; set; }

            public long? UserKey { get; set; }

            public int Hour { get; set; }

            public bool WorkingDay { get; set; }
        }
        #endregion
        #endregion
    }
}
