/*
 * Builds the average log-on duration trend, grouped by hour of day, day of week, month or year.
 * Session activity summaries with at least one log-on form the base rows. When the caller asks for
 * Breakdown, completed log-on connections are bucketed to the summary width, averaged per step,
 * and left-joined onto those rows in memory, replacing each matched row's totals. A switch on the
 * grouping interval then averages the per-row mean duration and the step averages per slot. It
 * joins the result onto a fixed range of slots, so every hour, day, month or year in range appears
 * even without data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using SessionState = Obrotro.Monitor.Common.SessionState;
using LogOnStep = Obrotro.Monitor.Model.Enums.LogOnStep;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// propertiesToLoad must not be null, since it is searched for Breakdown, and an empty
        /// desktopGroups collection means all groups. The result is an in-memory list ordered by
        /// slot with one item per slot. Each slot with data carries a Total step equal to its Value
        /// plus eight step averages.
        /// </summary>
        public IQueryable<GroupedLogOnDurationTrendItem> GetLogOnDurationAverageTrend(DateTime startDate, DateTime? endDate, GroupByInterval groupByInterval, Collection<Guid> desktopGroups, string[] propertiesToLoad)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateEnum(typeof(GroupByInterval), (int)groupByInterval);

            // The summary window is widened by the helpers, while the breakdown below filters
            // connections on the raw startDate and endDate, so the two sides may cover different
            // spans.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, 1);
            // Both window helpers get an interval length of 1. The end of this window is inclusive
            // in the summary filter below, unlike the half-open window of the application usage
            // trend.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, 1);
            // Granularity depends on the start date and the site context, not on groupByInterval.
            // The same value sets the width of the connection buckets, so both sides of the join
            // use one bucket size.
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            // With daily or coarser granularity, only summaries stamped at this hour are read, and
            // day buckets of connections are keyed at this hour so that they match those
            // summaries.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);
            // TotalLogOnCount > 0 keeps every base row's count positive, and a matched breakdown
            // bucket holds at least one connection. So the per-row division TotalDuration /
            // TotalLogOnCount in the switch never divides by zero.
            var summaryQueryable = DelegatedAdminHelper
                        .Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                        .Where(summary => (summary.SummaryDate >= queryStartDate) && summary.SummaryDate <= queryEndDate)
                        .Where(summary => summary.TotalLogOnCount > 0)
                        .Where(summary => summary.Granularity == granularity)
                        .Where(summary => summary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                        .Where(summary => desktopGroups.Contains(summary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // Step columns start as null so the projection has the same shape as the joined
            // result; without Breakdown, every step average in the output is null.
            var query = summaryQueryable
            .Select(summary => new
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
            // Contains on the array uses exact, case-sensitive string equality, so only the string
            // Breakdown turns the step averages on.
            if (propertiesToLoad.Contains("Breakdown"))
            {

                // A connection is counted only if its log-on span overlaps the raw start and end
                // (with an open end when endDate is null), it has both log-on times, it is not a
                // reconnect, and its session is neither ended nor disconnected. DiffMilliseconds
                // returns the milliseconds between a step's start and end, or null when either is
                // null. Average skips nulls, so a step recorded by only some connections is
                // averaged over those alone.
                var breakdown = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                    .Where(logonConnection => logonConnection.LogOnEndDate >= startDate && (endDate == null || logonConnection.LogOnStartDate <= endDate))
                    .Where(logonConnection => logonConnection.LogOnEndDate.HasValue)
                    .Where(logonConnection => logonConnection.LogOnStartDate.HasValue)
                    .Where(logonConnection => logonConnection.IsReconnect == false && logonConnection.Session.LifecycleState != (int)SessionState.Ended && logonConnection.Session.LifecycleState != (int)SessionState.Disconnected)
                    .Where(logonConnection => desktopGroups.Contains(logonConnection.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                .Select(logonConnection => new
                {
                    Date = ((DateTime)logonConnection.LogOnStartDate),
                    TotalDuration = logonConnection.Session.LogOnDuration,
                    BrokeringDuration = logonConnection.BrokeringDuration,
                    VMStartDuration = DbFunctions.DiffMilliseconds(logonConnection.VMStartStartDate, logonConnection.VMStartEndDate),
                    HdxDuration = DbFunctions.DiffMilliseconds(logonConnection.HdxStartDate, logonConnection.HdxEndDate),
                    AuthenticationDuration = logonConnection.AuthenticationDuration,
                    GpoDuration = DbFunctions.DiffMilliseconds(logonConnection.GpoStartDate, logonConnection.GpoEndDate),
                    LogOnScriptsDuration = DbFunctions.DiffMilliseconds(logonConnection.LogOnScriptsStartDate, logonConnection.LogOnScriptsEndDate),
                    ProfileLoadDuration = DbFunctions.DiffMilliseconds(logonConnection.ProfileLoadStartDate, logonConnection.ProfileLoadEndDate),
                    InteractiveDuration = DbFunctions.DiffMilliseconds(logonConnection.InteractiveStartDate, logonConnection.InteractiveEndDate)
                });

                // Connections are bucketed to the same width as the summaries so their keys can
                // match SummaryDate in the join below: below 60 the key keeps the minute, below
                // 1440 the hour, otherwise the start of the day counted from hourToQuery. For
                // example 14:37 becomes 14:37:00, 14:00:00 or, with hourToQuery 0, 00:00:00.
                var intervalAverages = breakdown.GroupBy(x => granularity < Granularity.GRANULARITY_DAY ? DbFunctions.CreateDateTime(x.Date.Year, x.Date.Month, x.Date.Day, x.Date.Hour, granularity < Granularity.GRANULARITY_HOUR ? x.Date.Minute : 0, 0) : DbFunctions.AddHours(DbFunctions.TruncateTime(DbFunctions.AddHours(x.Date, -hourToQuery)), hourToQuery)).Select(
                intervalGroup => new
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

                // The summary rows drive the join: a breakdown bucket with no summary row at the
                // same timestamp is dropped, and a summary row with no bucket keeps its own totals
                // with every step left null. When a bucket matches, its connection-level total and
                // count replace the summary's, so Value for that slot comes from connections
                // rather than summaries. Both sides are materialised first, so the join and
                // everything after it run in memory.
                query = query.ToList()
                    .GroupJoin(intervalAverages.ToList(), x => (DateTime?)x.SummaryDate, y => y.SummaryDate, (x, yGroup) => new { x, yGroup })
                        .SelectMany(a => a.yGroup.DefaultIfEmpty(),
                            (a, z) => new
                            {
                                a.x.SummaryDate,
                                TotalDuration = z == null ? a.x.TotalDuration : z.TotalDuration,
                                TotalLogOnCount = z == null ? a.x.TotalLogOnCount : z.TotalLogOnCount,
                                BrokeringDuration = z == null ? null : z.BrokeringDuration,
                                VMStartDuration = z == null ? null : z.VMStartDuration,
                                HdxDuration = z == null ? null : z.HdxDuration,
                                AuthenticationDuration = z == null ? null : z.AuthenticationDuration,
                                GpoDuration = z == null ? null : z.GpoDuration,
                                LogOnScriptsDuration = z == null ? null : z.LogOnScriptsDuration,
                                ProfileLoadDuration = z == null ? null : z.ProfileLoadDuration,
                                InteractiveDuration = z == null ? null : z.InteractiveDuration
                            }).AsQueryable();
            }
            // Stays empty for any interval the switch does not handle; ValidateEnum above rejects
            // values outside the enum.
            var trendQueryGroupedResults = new List<GroupedLogOnDurationTrendItem>();
            // Each case averages per-row means, so every row weighs the same whatever its log-on
            // count. Rows of 600 over 3 log-ons and 100 over 1 give (200 + 100) / 2 = 150, not 700
            // / 4 = 175. Step averages likewise average the bucket averages, and rows with no
            // matched bucket add only nulls.
            switch (groupByInterval)
            {
                // Keys are the hour (0 to 23) of each row's SummaryDate, so they line up with the
                // 0 to 23 range of the fill.
                case GroupByInterval.TimeOfDay:
                    // Without Breakdown, query still targets the database, so this grouping and
                    // averaging are translated to SQL. With Breakdown, they run in memory over the
                    // joined list. The Total step holds the same figure as Value.
                    trendQueryGroupedResults = query.GroupBy(d => d.SummaryDate.Hour).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                    {
                        GroupByDate = dGroup.Key,
                        Value = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount),
                        Breakdown = new Collection<LogOnStepItem>
                        {
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.BrokerLogOn, Duration = dGroup.Average(x => x.BrokeringDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.VmStart, Duration = dGroup.Average(x => x.VMStartDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.HdxConnection, Duration = dGroup.Average(x => x.HdxDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = dGroup.Average(x => x.AuthenticationDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.UserProfileSelection, Duration = dGroup.Average(x => x.ProfileLoadDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.GroupPolicy, Duration = dGroup.Average(x => x.GpoDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = dGroup.Average(x => x.LogOnScriptsDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.ExecutingShell, Duration = dGroup.Average(x => x.InteractiveDuration)}
                        }
                    }).ToList();
                    //Join to ensure trend has an entry for every hour, even if there is no data
                    trendQueryGroupedResults = Enumerable.Range(0, 24).ToList()
                        .GroupJoin(trendQueryGroupedResults, h => h, r => r.GroupByDate, (h, hourJoin) => new { h, hourJoin })
                            .SelectMany(a => a.hourJoin.DefaultIfEmpty(),
                                (a, hj) => new GroupedLogOnDurationTrendItem
                                {
                                    GroupByDate = a.h,
                                    Value = hj == null ? null : hj.Value,
                                    Breakdown = hj == null ? new Collection<LogOnStepItem>() : hj.Breakdown
                                }).ToList();
                    // The list now holds exactly 24 items, hours 0 to 23 in order. Hours with no
                    // rows have a null Value and an empty Breakdown rather than a Breakdown of
                    // null steps.
                    break;
                case GroupByInterval.DayOfWeek:
                    // Unlike the other cases, this groups after ToList, since DayOfWeek is grouped
                    // in memory. Keys run 0 (Sunday) to 6 (Saturday) and must match the 0 to 6
                    // range of the fill below.
                    trendQueryGroupedResults = query.ToList().GroupBy(d => d.SummaryDate.DayOfWeek).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                    {
                        GroupByDate = (int)dGroup.Key,
                        Value = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount),
                        Breakdown = new Collection<LogOnStepItem>
                        {
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.BrokerLogOn, Duration = dGroup.Average(x => x.BrokeringDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.VmStart, Duration = dGroup.Average(x => x.VMStartDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.HdxConnection, Duration = dGroup.Average(x => x.HdxDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = dGroup.Average(x => x.AuthenticationDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.UserProfileSelection, Duration = dGroup.Average(x => x.ProfileLoadDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.GroupPolicy, Duration = dGroup.Average(x => x.GpoDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = dGroup.Average(x => x.LogOnScriptsDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.ExecutingShell, Duration = dGroup.Average(x => x.InteractiveDuration)}
                        }
                    }).ToList();

                    // Join to ensure trend has an entry for every day, even if there is no data
                    trendQueryGroupedResults = Enumerable.Range(0, 7).ToList()
                        .GroupJoin(trendQueryGroupedResults, d => d, r => r.GroupByDate, (d, dayJoin) => new { d, dayJoin })
                            .SelectMany(a => a.dayJoin.DefaultIfEmpty(),
                                (a, dj) => new GroupedLogOnDurationTrendItem
                                {
                                    GroupByDate = a.d,
                                    Value = dj == null ? null : dj.Value,
                                    Breakdown = dj == null ? new Collection<LogOnStepItem>() : dj.Breakdown
                                }).ToList();
                    // There are now seven items, Sunday (0) to Saturday (6), and days with no rows
                    // are filled as for hours.
                    break;
                case GroupByInterval.Month:
                    // Months are shifted to 0 to 11 so the keys line up with the 0 to 11 range of
                    // the fill below; January is 0.
                    trendQueryGroupedResults = query.GroupBy(d => d.SummaryDate.Month - 1).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                    {
                        GroupByDate = dGroup.Key,
                        Value = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount),
                        Breakdown = new Collection<LogOnStepItem>
                        {
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.BrokerLogOn, Duration = dGroup.Average(x => x.BrokeringDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.VmStart, Duration = dGroup.Average(x => x.VMStartDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.HdxConnection, Duration = dGroup.Average(x => x.HdxDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = dGroup.Average(x => x.AuthenticationDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.UserProfileSelection, Duration = dGroup.Average(x => x.ProfileLoadDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.GroupPolicy, Duration = dGroup.Average(x => x.GpoDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = dGroup.Average(x => x.LogOnScriptsDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.ExecutingShell, Duration = dGroup.Average(x => x.InteractiveDuration)}
                        }

                    }).ToList();

                    //Join to ensure trend has an entry for every month, even if there is no data
                    trendQueryGroupedResults = Enumerable.Range(0, 12).ToList()
                        .GroupJoin(trendQueryGroupedResults, m => m, r => r.GroupByDate, (m, monthJoin) => new { m, monthJoin })
                            .SelectMany(a => a.monthJoin.DefaultIfEmpty(),
                                (a, mj) => new GroupedLogOnDurationTrendItem
                                {
                                    GroupByDate = a.m,
                                    Value = mj == null ? null : mj.Value,
                                    Breakdown = mj == null ? new Collection<LogOnStepItem>() : mj.Breakdown
                                }).ToList();
                    // There are now twelve items, January (0) to December (11).
                    break;
                // Keys are calendar years, and the fill runs from startDate's year through
                // queryEndDate's year. A start in year Y and a query end in year Y + 2 give three
                // items, one per year, each empty one with a null Value.
                case GroupByInterval.Year:
                    trendQueryGroupedResults = query.GroupBy(d => d.SummaryDate.Year).OrderBy(dGroup => dGroup.Key).Select(dGroup => new GroupedLogOnDurationTrendItem
                    {
                        GroupByDate = dGroup.Key,
                        Value = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount),
                        Breakdown = new Collection<LogOnStepItem>
                        {
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Total, Duration = dGroup.Average(x => (double)x.TotalDuration / x.TotalLogOnCount)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.BrokerLogOn, Duration = dGroup.Average(x => x.BrokeringDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.VmStart, Duration = dGroup.Average(x => x.VMStartDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.HdxConnection, Duration = dGroup.Average(x => x.HdxDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.Authentication, Duration = dGroup.Average(x => x.AuthenticationDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.UserProfileSelection, Duration = dGroup.Average(x => x.ProfileLoadDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.GroupPolicy, Duration = dGroup.Average(x => x.GpoDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.LogOnScripts, Duration = dGroup.Average(x => x.LogOnScriptsDuration)},
                            new LogOnStepItem {LogOnStep = (int)LogOnStep.ExecutingShell, Duration = dGroup.Average(x => x.InteractiveDuration)}
                        }

                    }).ToList();

                    //Join to ensure trend has an entry for every year, even if there is no data
                    trendQueryGroupedResults = Enumerable.Range(startDate.Year, queryEndDate.Year - startDate.Year + 1).ToList()
                        .GroupJoin(trendQueryGroupedResults, y => y, r => r.GroupByDate, (y, yearJoin) => new { y, yearJoin })
                            .SelectMany(a => a.yearJoin.DefaultIfEmpty(),
                                (a, yj) => new GroupedLogOnDurationTrendItem()
                                {
                                    GroupByDate = a.y,
                                    Value = yj == null ? null : yj.Value,
                                    Breakdown = yj == null ? new Collection<LogOnStepItem>() : yj.Breakdown
                                }).ToList();
                    break;
            }
            // The list is already materialised, so AsQueryable here only wraps it in memory; later
            // query operators do not reach the database.
            return trendQueryGroupedResults.AsQueryable();
        }
    }
}
