/*
 * Builds a log-on duration trend for a date range, bucketed by hour of day, day of week, month or
 * year, with an optional per-step breakdown. Pre-aggregated session activity summaries of a single
 * granularity are read first. They are narrowed by the delegated admin filter, the date window and
 * the desktop groups, where an empty group collection means all groups. When "Breakdown" is
 * requested, individual connections are averaged per log-on step into buckets keyed like the
 * summary dates and left-joined onto the summary rows, replacing their totals where a bucket
 * matches. The chosen interval then re-averages the per-row means, and a final join pads every
 * slot of the interval, giving a slot with no data a null Value and an empty Breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Data;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Model.Notifications;
using System.Data.Entity.SqlServer;
using Obrotro.Monitor.Common.Extensions;
using System.Data.SqlTypes;
using System.Data.Entity;
using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
using LogOnSteps = Obrotro.Monitor.Model.Enums.LogOnStep;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Returns one GroupedLogOnDurationTrendItem per slot of the requested interval: 24 for
        /// TimeOfDay, 7 for DayOfWeek, 12 for Month, and one per calendar year from startDate.Year
        /// to the query end year for Year. Each item's Value is the mean per-logon duration of its
        /// slot, and Breakdown holds nine LogOnStepItem entries, or none for a padded slot. A
        /// GroupByInterval value without a case in the switch leaves the list empty, because the
        /// list starts empty. propertiesToLoad is searched for the exact string "Breakdown"; no
        /// other entry changes the result.
        /// </summary>
        public IQueryable<GroupedLogOnDurationTrendItem> GetLogOnDurationAverageTrend(
            DateTime startDate,
            DateTime? endDate,
            GroupByInterval groupByInterval,
            Collection<Guid> desktopGroups,
            string[] propertiesToLoad)
        {
            // Dates and interval are checked before any query is composed.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // The interval is passed as its underlying int, so a value cast from an arbitrary
            // integer is checked as well as the named members.
            ValidationHelper.ValidateEnum(typeof(GroupByInterval), (int)groupByInterval);

            // Only the summary query uses these adjusted bounds. The breakdown query below filters
            // connections on the raw startDate and endDate instead.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, 1);
            // The connection filter treats a null endDate as no upper bound. The Year case takes
            // its last year from queryEndDate rather than from endDate, so that case never reads
            // the nullable value directly.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, 1);
            // Picks which pre-aggregated summary rows are read; the comment below gives it in
            // minutes. The same value shapes the breakdown buckets. Below a day, a connection
            // keeps its hour. Below an hour, it also keeps its minute. Otherwise, connections are
            // grouped into whole days.
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // Used in two places that must agree. Daily summaries are kept only when their
            // SummaryDate falls on this hour, and breakdown connections are grouped into days that
            // begin at this hour, so their keys equal those summary dates. With hourToQuery 6, a
            // connection starting at 02:30 on day D is shifted to 20:30 on D-1, truncated to 00:00
            // on D-1 and moved to 06:00 on D-1, the key of the daily summary dated 06:00 on D-1.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            // Granularity is in minutes: 1440 is daily, 60 is hourly
            IQueryable<SessionActivitySummary> results = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(summary => summary.SummaryDate >= queryStartDate && summary.SummaryDate <= queryEndDate && summary.TotalLogOnCount > 0)
                .Where(summary => summary.Granularity == granularity)
                .Where(summary => summary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                .Where(summary => desktopGroups.Contains(summary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // Load the fields of interest
            var fastResults = results.Select(summary => new
            {
                summary.SummaryDate,
                TotalDuration = summary.TotalLogOnDuration,
                summary.TotalLogOnCount,
                BrokeringDuration = (double?)null,
                VMStartDuration = (double?)null,
                HdxDuration = (double?)null,
                AuthenticationDuration = (double?)null,
                GpoDuration = (double?)null,
                LogOnScriptsDuration = (double?)null,
                ProfileLoadDuration = (double?)null,
                InteractiveDuration = (double?)null
            });

            // Optional breakdown requested
            if (propertiesToLoad.Contains("Breakdown"))
            {
                // For the breakdown we only want the durations which were not in a reconnect state (the other durations are not available and/or are zero)
                // and for live sessions (sessions terminated by user would likely have terminated very early in logon process, e.g. Profile Load would be zero)
                var logOnConnections = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                    .Where(logonConnection =>
                        logonConnection.InteractiveEndDate >= startDate &&
                        (!endDate.HasValue || logonConnection.LogOnStartDate <= endDate) &&
                        logonConnection.InteractiveEndDate.HasValue &&
                        logonConnection.LogOnStartDate.HasValue &&
                        logonConnection.IsReconnect == false &&
                        logonConnection.Session.LifecycleState != (int)SessionLifecycleState.Terminated &&
                        logonConnection.Session.LifecycleState != (int)SessionLifecycleState.Unregistered &&
                        (desktopGroups.Contains(logonConnection.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0));

                // Each phase duration is computed by the database in milliseconds.
                // DiffMilliseconds yields null when either bound is null, and Average skips nulls,
                // so a connection lacking a phase is left out of that phase's mean rather than
                // counted as zero. DiffDays counts calendar-day boundaries. An interactive phase
                // from 23:00 on one day to 01:00 two days later crosses 2 boundaries and is
                // zeroed, while 23:00 to 22:00 the next day crosses 1 and keeps its real length.
                // Brokering and authentication durations are taken as stored.
                var fastLogonConnections = logOnConnections.Select(logonConnection => new
                {
                    // Log On Start Date
                    Date = logonConnection.LogOnStartDate.Value,

                    // Log On durations
                    TotalDuration = logonConnection.Session.LogOnDuration,

                    BrokeringDuration = logonConnection.BrokeringDuration,

                    VMStartDuration = DbFunctions.DiffMilliseconds(logonConnection.VMStartStartDate, logonConnection.VMStartEndDate),

                    HdxDuration = DbFunctions.DiffMilliseconds(logonConnection.HdxStartDate, logonConnection.HdxEndDate),

                    AuthenticationDuration = logonConnection.AuthenticationDuration,

                    GpoDuration = DbFunctions.DiffMilliseconds(logonConnection.GpoStartDate, logonConnection.GpoEndDate),

                    LogOnScriptsDuration = DbFunctions.DiffMilliseconds(logonConnection.LogOnScriptsStartDate, logonConnection.LogOnScriptsEndDate),

                    ProfileLoadDuration = DbFunctions.DiffMilliseconds(logonConnection.ProfileLoadStartDate, logonConnection.ProfileLoadEndDate),

                    // Interactive phases spanning more than a day are counted as zero
                    InteractiveDuration = DbFunctions.DiffDays(logonConnection.InteractiveStartDate, logonConnection.InteractiveEndDate) > 1 ?
                                            (int?)0 : DbFunctions.DiffMilliseconds(logonConnection.InteractiveStartDate, logonConnection.InteractiveEndDate)
                }
                );

                // Group the connections into the same intervals as the summaries (hour or day, depending on granularity)
                var intervalAverages = fastLogonConnections
                    .GroupBy(x => granularity < Granularity.GRANULARITY_DAY ? DbFunctions.CreateDateTime(
                        x.Date.Year,
                        x.Date.Month,
                        x.Date.Day,
                        x.Date.Hour,
                        granularity < Granularity.GRANULARITY_HOUR ? x.Date.Minute : 0,
                        0) : DbFunctions.AddHours(DbFunctions.TruncateTime(DbFunctions.AddHours(x.Date, -hourToQuery)), hourToQuery))
                    .Select(intervalGroup => new
                    {
                        SummaryDate = intervalGroup.Key,
                        TotalDuration = (double)intervalGroup.Sum(y => y.TotalDuration),
                        TotalLogOnCount = intervalGroup.Count(),
                        BrokeringDuration = intervalGroup.Average(y => y.BrokeringDuration),
                        VMStartDuration = intervalGroup.Average(y => y.VMStartDuration),
                        HdxDuration = intervalGroup.Average(y => y.HdxDuration),
                        AuthenticationDuration = intervalGroup.Average(y => y.AuthenticationDuration),
                        GpoDuration = intervalGroup.Average(y => y.GpoDuration),
                        LogOnScriptsDuration = intervalGroup.Average(y => y.LogOnScriptsDuration),
                        ProfileLoadDuration = intervalGroup.Average(y => y.ProfileLoadDuration),
                        InteractiveDuration = intervalGroup.Average(y => y.InteractiveDuration)
                    });

                // Left outer join the summaries with the connection averages of the same interval
                fastResults = fastResults.ToList()
                    .GroupJoin(
                        intervalAverages.ToList(),
                        x => (DateTime?)x.SummaryDate,
                        y => y.SummaryDate,
                        (x, yGroup) => new { x, yGroup })
                    .SelectMany(
                        a => a.yGroup.DefaultIfEmpty(),
                        (a, z) => new
                        {
                            SummaryDate = a.x.SummaryDate,
                            TotalDuration = z == null ? a.x.TotalDuration : z.TotalDuration,
                            TotalLogOnCount = z == null ? a.x.TotalLogOnCount : z.TotalLogOnCount,
                            BrokeringDuration = z != null ? z.BrokeringDuration : null,
                            VMStartDuration = z != null ? z.VMStartDuration : null,
                            HdxDuration = z != null ? z.HdxDuration : null,
                            AuthenticationDuration = z != null ? z.AuthenticationDuration : null,
                            GpoDuration = z != null ? z.GpoDuration : null,
                            LogOnScriptsDuration = z != null ? z.LogOnScriptsDuration : null,
                            ProfileLoadDuration = z != null ? z.ProfileLoadDuration : null,
                            InteractiveDuration = z != null ? z.InteractiveDuration : null
                        })
                    .AsQueryable();
            }

            // Break out the end result grouping by the requested interval
            List<GroupedLogOnDurationTrendItem> performanceIntevalAverage = new List<GroupedLogOnDurationTrendItem>();
            // By here fastResults holds one row per summary. After the breakdown join, a row whose
            // SummaryDate matched a connection bucket carries that bucket's summed TotalDuration,
            // its connection count and its per-step averages, and every summary row sharing that
            // date receives the same bucket. An unmatched row keeps the summary totals and null
            // steps, and a bucket without a summary row is dropped. With the breakdown,
            // fastResults is an in-memory list behind AsQueryable, so the grouping below runs in
            // memory; without it, the grouping is composed into the database query.
            switch (groupByInterval)
            {
                // Rows are keyed by SummaryDate.Hour, 0 to 23. Value averages each row's own mean
                // rather than pooling logons: rows of 100 ms over 1 logon and 2000 ms over 10
                // logons give (100 + 200) / 2 = 150, not 2100 / 11. Every row's TotalLogOnCount is
                // at least 1, because summaries are filtered to positive counts and a connection
                // bucket counts at least one connection, so the division never meets zero.
                case GroupByInterval.TimeOfDay:
                {
                    // For the Time Of Day interval
                    // Group by hour and re-average everything
                    // So from 10:00 am to 10:59 am, all the results will be averaged together
                    performanceIntevalAverage = fastResults.GroupBy(d => d.SummaryDate.Hour).OrderBy(dGroup => dGroup.Key).Select(dGroup =>
                        new GroupedLogOnDurationTrendItem
                        {
                            GroupByDate = dGroup.Key,
                            Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                            Breakdown = new Collection<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                    // Total is the same expression as Value, so the two always
                                    // agree. Without the breakdown request, every other step was
                                    // projected as null on every row, so their averages come out
                                    // null rather than zero.
                                    LogOnStep = (int)LogOnSteps.Total,
                                    Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Brokering,
                                    Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.VMStart,
                                    Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.HDX,
                                    Duration = dGroup.Average(x => x.HdxDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Authentication,
                                    Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.ProfileLoad,
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.GPO,
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonScripts,
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonTransition,
                                    Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                        }).ToList();

                     // To fill up missing time periods with default values, create a fake list with the default values.
                     List<int> hours = Enumerable.Range(0, 24).ToList();

                     // Left outer join the time periods and average list
                     performanceIntevalAverage = hours.GroupJoin(
                         performanceIntevalAverage,
                         h => h,
                         r => r.GroupByDate,
                         (h, hourJoin) => new { h, hourJoin })
                         .SelectMany(
                         a => a.hourJoin.DefaultIfEmpty(),
                         (a, hj) => new GroupedLogOnDurationTrendItem
                         {
                             Value = hj != null ? hj.Value : null, // null if no records
                             GroupByDate = a.h,
                             Breakdown = hj != null ? hj.Breakdown : new Collection<LogOnStepItem>()
                         }).ToList(); 
                }
                // After the fill, each hour 0 to 23 appears exactly once and in ascending order,
                // because the grouped list has unique keys and the outer hour list drives the
                // join. An hour with no rows gets a null Value and an empty Breakdown.
                break;
                // The list is materialized before grouping, so DayOfWeek is read in memory from
                // the DateTime. Value and Duration are double?, so an empty bucket can stay null,
                // which the fill step needs.
                case GroupByInterval.DayOfWeek:
                {
                    // For the Day Of Week interval —
                    // group by day of week, average everything found that day of week
                    // So for example group by Monday, and average everything for this day regardless of which day of the month it is
                    performanceIntevalAverage =
                     fastResults.ToList().GroupBy(d => d.SummaryDate.DayOfWeek).OrderBy(dGroup => dGroup.Key).Select(dGroup =>
                       new GroupedLogOnDurationTrendItem
                       {
                           GroupByDate = (int)dGroup.Key,
                           Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                           Breakdown = new Collection<LogOnStepItem>
                             {
                                new LogOnStepItem
                                {
                                    // GroupByDate holds the DayOfWeek value as an int, from Sunday
                                    // as 0 to Saturday as 6, which is the range the fill list
                                    // below enumerates. As in the TimeOfDay case, Total repeats
                                    // Value, and a step whose rows are all null averages to null.
                                    LogOnStep = (int)LogOnSteps.Total,
                                    Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Brokering,
                                    Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.VMStart,
                                    Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.HDX,
                                    Duration = dGroup.Average(x => x.HdxDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Authentication,
                                    Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.ProfileLoad,
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.GPO,
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonScripts,
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonTransition,
                                    Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                       }).ToList();

                    // Conveniently enough, DayOfWeek is 0-based
                    List<int> daysOfWeek = Enumerable.Range(0, 7).ToList();

                    // Left outer join the day of week and average list
                    performanceIntevalAverage = daysOfWeek.GroupJoin(
                        performanceIntevalAverage,
                        d => d,
                        r => r.GroupByDate,
                        (d, dayJoin) => new { d, dayJoin })
                        .SelectMany(
                        a => a.dayJoin.DefaultIfEmpty(),
                        (a, dj) => new GroupedLogOnDurationTrendItem
                        {
                            Value = dj != null ? dj.Value : null, // null if no records
                            GroupByDate = a.d,
                            Breakdown = dj != null ? dj.Breakdown : new Collection<LogOnStepItem>()
                        }).ToList();
                }
                // Seven items result, Sunday first. A weekday with no summary rows in the range is
                // padded with a null Value and an empty Breakdown, so callers always receive the
                // full week.
                break;
                // Months are keyed 0 to 11, with January as 0, and every year in the range is
                // pooled into the same slot, so a range spanning two Decembers averages both into
                // slot 11. Rows are averaged with the same unweighted per-row mean as the other
                // cases.
                case GroupByInterval.Month:
                {
                    // For the Month Of Year interval —
                    // Group by month, average everything found in that month
                    // So for example group by December and average everything for this month which will include entries from last December, 2 Decembers ago, etc.
                    performanceIntevalAverage = fastResults.GroupBy(d => d.SummaryDate.Month - 1).OrderBy(dGroup => dGroup.Key).Select(dGroup =>
                       new GroupedLogOnDurationTrendItem
                       {
                           GroupByDate = dGroup.Key,
                           Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                           Breakdown = new Collection<LogOnStepItem>
                             {
                                new LogOnStepItem
                                {
                                    // The nine steps follow the same fixed order in all four
                                    // cases: Total, Brokering, VMStart, HDX, Authentication,
                                    // ProfileLoad, GPO, LogonScripts, then the interactive
                                    // duration under LogonTransition.
                                    LogOnStep = (int)LogOnSteps.Total,
                                    Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Brokering,
                                    Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.VMStart,
                                    Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.HDX,
                                    Duration = dGroup.Average(x => x.HdxDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Authentication,
                                    Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.ProfileLoad,
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.GPO,
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonScripts,
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonTransition,
                                    Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                       }).ToList();

                    // Month - 1 makes the grouping key 0-based
                    List<int> months = Enumerable.Range(0, 12).ToList();

                    // Left outer join the months and average list
                    performanceIntevalAverage = months.GroupJoin(
                        performanceIntevalAverage,
                        m => m,
                        r => r.GroupByDate,
                        (m, monthJoin) => new { m, monthJoin })
                        .SelectMany(
                        a => a.monthJoin.DefaultIfEmpty(),
                        (a, mj) => new GroupedLogOnDurationTrendItem
                        {
                            Value = mj != null ? mj.Value : null, // null if no records
                            GroupByDate = a.m,
                            Breakdown = mj != null ? mj.Breakdown : new Collection<LogOnStepItem>()
                        }).ToList();
                }
                // Twelve items result, in month order from January, with months lacking data
                // padded with a null Value and an empty Breakdown.
                break;
                // Keys are calendar years, unlike the zero-based indexes of the other cases. The
                // slot list runs from startDate.Year to queryEndDate.Year, so a year present in
                // the data outside that span has no outer slot and is dropped by the fill join
                // rather than returned.
                case GroupByInterval.Year:
                {
                    // For the Year interval:
                    // Group by year, average everything found in that year
                    // So for example group by 2012 and average everything for this year which would include Jan 1, 2012 to Dec. 31, 2012 and that's it.
                    performanceIntevalAverage = fastResults.GroupBy(d => d.SummaryDate.Year).OrderBy(dGroup => dGroup.Key).Select(dGroup =>
                       new GroupedLogOnDurationTrendItem
                       {
                           GroupByDate = dGroup.Key,
                           Value = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount),
                           Breakdown = new Collection<LogOnStepItem>
                             {
                                new LogOnStepItem
                                {
                                    // Total again mirrors Value, and the per-step averages follow
                                    // the same null handling as in the other cases.
                                    LogOnStep = (int)LogOnSteps.Total,
                                    Duration = dGroup.Average(x => x.TotalDuration / x.TotalLogOnCount)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Brokering,
                                    Duration = dGroup.Average(x => x.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.VMStart,
                                    Duration = dGroup.Average(x => x.VMStartDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.HDX,
                                    Duration = dGroup.Average(x => x.HdxDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.Authentication,
                                    Duration = dGroup.Average(x => x.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.ProfileLoad,
                                    Duration = dGroup.Average(x => x.ProfileLoadDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.GPO,
                                    Duration = dGroup.Average(x => x.GpoDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonScripts,
                                    Duration = dGroup.Average(x => x.LogOnScriptsDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnSteps.LogonTransition,
                                    Duration = dGroup.Average(x => x.InteractiveDuration)
                                }
                            }
                       }).ToList();

                     // Up to N years, take the start date year to real query end year
                    List<int> years = Enumerable.Range(startDate.Year, queryEndDate.Year - startDate.Year + 1).ToList();

                    // Left outer join the time periods and average list
                    performanceIntevalAverage = years.GroupJoin(
                        performanceIntevalAverage,
                        y => y,
                        r => r.GroupByDate,
                        (y, yearJoin) => new { y, yearJoin })
                        .SelectMany(
                        a => a.yearJoin.DefaultIfEmpty(),
                        (a, yj) => new GroupedLogOnDurationTrendItem
                        {
                            Value = yj != null ? yj.Value : null, // null if no records
                            GroupByDate = a.y,
                            Breakdown = yj != null ? yj.Breakdown : new Collection<LogOnStepItem>()
                        }).ToList();
                }
                // One item per year in the span results, oldest first, with years lacking data
                // padded with a null Value and an empty Breakdown. A range inside a single year
                // yields one item.
                break;
            }

            // The list is already materialized, so AsQueryable only wraps it. Any query operators
            // a caller adds run in memory, not against the database.
            return performanceIntevalAverage.AsQueryable();
        }
    }
}
