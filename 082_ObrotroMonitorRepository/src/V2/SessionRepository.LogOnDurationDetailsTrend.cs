/*
 * Builds a log-on duration trend over a date range cut into intervals of intervalLength minutes.
 * Pre-aggregated session activity summaries are filtered by delegated-admin scope, date window,
 * granularity, hour and desktop groups. They are then bucketed by interval in memory and reduced
 * to one weighted average per bucket. When "Breakdown" is requested, per-step timings are averaged
 * from individual connections, grouped by interval in the database, and left-joined onto those
 * buckets by time before the list goes to TrendHelper.GroupByTimeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V2
{
    public  partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// An empty desktopGroups collection disables the desktop-group filter in both queries, and
        /// propertiesToLoad must not be null because Contains is called on it; the returned
        /// IQueryable comes from TrendHelper.GroupByTimeline over already materialized lists.
        /// </summary>
        public IQueryable<LogOnDurationTrendItem> GetLogOnDurationDetailsTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, 
            String[] propertiesToLoad)
        {
            // Validation runs before any query is built, so rejected dates, interval lengths or
            // interval counts never reach the database.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The query window uses these derived bounds rather than startDate and endDate
            // directly; both filters below compare with a lower bound inclusive and an upper bound
            // exclusive.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            // Only summary rows whose Granularity equals this value are read, so the chosen
            // granularity decides which stored aggregation level feeds the trend.
            int granularity = TrendHelper.GetGranularity(intervalLength);
            // Summaries are limited to this hour of day unless it equals ETrendDetails.AllDay, in
            // which case every hour passes.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // intervalOffset shifts the in-memory bucket boundaries so they line up with startDate
            // instead of with midnight.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            //Trend filter
            IQueryable<Model.V2.SessionActivitySummary> sessionSummaries =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                    .Where(sessionSummary =>
                        sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                    .Where(sessionSummary => sessionSummary.Granularity == granularity)
                    .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    //Desktop Group Filter
                    .Where(sessionSummary => desktopGroups.Contains(sessionSummary.DesktopGroup.Id) || desktopGroups.Count == 0);

            // The first ToList runs the SQL; seconds are then dropped in memory. The bucket key
            // subtracts the remainder of (minute − offset) modulo the interval, e.g. 15-minute
            // intervals, offset 5 min, 10:27 → 10:22 → remainder 7 → key 10:20. Each bucket's
            // Duration is total duration divided by total log-ons, a log-on-weighted average, and
            // a NaN result after truncation is stored as null.
            IEnumerable<LogOnDurationTrendItem> trendedLogOnDuration = sessionSummaries.Select(sessionSummary => new
                {
                    Minute = sessionSummary.SummaryDate,
                    Duration = sessionSummary.TotalLogOnDuration,
                    LogOns = sessionSummary.TotalLogOnCount
                })
                .ToList()
                .Select(x => new { Minute = new DateTime(x.Minute.Year, x.Minute.Month, x.Minute.Day, x.Minute.Hour, x.Minute.Minute, 0), Duration = x.Duration, LogOns = x.LogOns })
                .ToList()
                .GroupBy(logonDuration => logonDuration.Minute.AddTicks(-1*(logonDuration.Minute.Subtract(intervalOffset).Ticks % (intervalLength*TimeSpan.TicksPerMinute))))
                .Select(durationGrouping => new { Time = durationGrouping.Key, Duration = durationGrouping.Sum(u => u.Duration)/durationGrouping.Sum(u => u.LogOns) })
                .ToList()
                .Select(r => new LogOnDurationTrendItem
                {
                    Date = r.Time,
                    Duration = !Double.IsNaN(Math.Truncate(r.Duration)) ? Math.Truncate(r.Duration) : null,
                    Breakdown = new Collection<LogOnStepItem>()
                });
            // Without a breakdown, each item keeps its empty Breakdown collection; the earlier
            // ToList calls already fetched the data, so this only re-runs the final in-memory
            // projection.
            IEnumerable<LogOnDurationTrendItem> results = trendedLogOnDuration.ToList();

            // The breakdown is built only if "Breakdown" appears exactly in propertiesToLoad. It
            // reads connections that are not reconnects, run on Server-role machines, are not in
            // Reserved or Terminal sessions, and have both dates set. Their InteractiveEndDate
            // must fall in the query window. Grouping runs in SQL and is aligned to
            // queryStartDate. For example, with a 10:00 start and 15-minute intervals, an end at
            // 10:37:20 gives 2240 s, minus 2240 % 900 = 440, so 1800 s and key 10:30. Timestamp
            // pairs are averaged as millisecond differences, while Authentication and Brokering
            // are averaged as stored.
            if (propertiesToLoad.Contains("Breakdown"))
            {
                
            //Breakdown filter
            var breakdownLogOnDurations =
                                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                        .Where(connections => connections.InteractiveEndDate < queryEndDate && connections.InteractiveEndDate >= queryStartDate)
                                        //Desktop Group Filter
                                        .Where(connections =>desktopGroups.Contains(connections.Session.Machine.DesktopGroup.Id) || desktopGroups.Count==0)
                                        .Where(connections => connections.InteractiveEndDate != null && connections.EstablishmentDate != null)
                                        .Where(connections => connections.IsReconnect == false)
                                        .Where(connections => connections.Session.LifecycleState != (short)LifecycleState.Reserved)
                                        .Where(connections => connections.Session.LifecycleState != (short)LifecycleState.Terminal)
                                        .Where(connections => connections.Session.Machine.MachineRole == (short)MachineRole.Server)
                                        .GroupBy(
                                            connections => DbFunctions.AddSeconds(queryStartDate, DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate) - DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate) % (intervalLength * 60)))
                                        .Select(detailGrouping => new
                                            {
                                                Time = detailGrouping.Key,
                                                Hdx = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.HdxStartDate, cxn.HdxEndDate)),
                                                Gpo = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.GpoStartDate, cxn.GpoEndDate)),
                                                Interactive =
                                                    detailGrouping.Average(
                                                        cxn => DbFunctions.DiffMilliseconds(cxn.InteractiveStartDate, cxn.InteractiveEndDate)),
                                                Authentication = detailGrouping.Average(cxn => cxn.AuthenticationDuration),
                                                Brokering = detailGrouping.Average(cxn => cxn.BrokeringDuration),
                                                ProfileLoad =
                                                    detailGrouping.Average(
                                                        cxn => DbFunctions.DiffMilliseconds(cxn.ProfileLoadStartDate, cxn.ProfileLoadEndDate)),
                                                LogonScripts =
                                                    detailGrouping.Average(
                                                        cxn =>
                                                        DbFunctions.DiffMilliseconds(cxn.LogOnScriptsStartDate, cxn.LogOnScriptsEndDate)),
                                                VmStart =
                                                    detailGrouping.Average(
                                                        cxn => DbFunctions.DiffMilliseconds(cxn.VMStartStartDate, cxn.VMStartEndDate))
                                            }).ToList();

            // GroupJoin followed by SelectMany over DefaultIfEmpty is a left outer join on Date
            // equal to Time. Every trend bucket survives, and a bucket with no matching connection
            // group gets sg as null, leaving all steps except Total null.
            results = trendedLogOnDuration.ToList()
                .GroupJoin(breakdownLogOnDurations.ToList(), lt => lt.Date, s => s.Time,
                    (lt, sGroup) => new { lt, sGroup })
                .SelectMany(a => a.sGroup.DefaultIfEmpty(), (a, sg) => new LogOnDurationTrendItem
                {
                    Date = a.lt.Date,
                    Duration = a.lt.Duration,
                    Breakdown = new Collection<LogOnStepItem>()
                    {
                        new LogOnStepItem
                        {
                            // Total repeats the bucket's weighted average from the session
                            // summaries, not a figure from the connection data; the eight other
                            // steps come from the connection averages.
                            LogOnStep = (int)LogOnStep.Total,
                            Duration = a.lt.Duration
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.Brokering,
                            Duration = sg == null ? null : sg.Brokering
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.VMStart,
                            Duration = sg == null ? null : sg.VmStart
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.Hdx,
                            Duration = sg == null ? null : sg.Hdx
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.Authentication,
                            Duration = sg == null ? null : sg.Authentication
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.Gpos,
                            Duration = sg == null ? null : sg.Gpo
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.LogOnScripts,
                            Duration = sg == null ? null : sg.LogonScripts
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.ProfileLoad,
                            Duration = sg == null ? null : sg.ProfileLoad
                        },
                        new LogOnStepItem
                        {
                            LogOnStep = (int)LogOnStep.Interactive,
                            Duration = sg == null ? null : sg.Interactive
                        }
                    }
                }).ToList();
            }
            
            // The original startDate and endDate are passed here rather than the derived query
            // bounds, together with the materialized results and the task logs for the
            // DataAggregator task.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, results, true, DatabaseContext.TaskLogs, Model.Enums.DataManagementTask.DataAggregator, DatabaseContext.VirtualSiteContext);
        }
    }
}
