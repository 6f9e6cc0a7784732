/*
 * Builds a logon duration trend for a date range by reading session activity summaries in the
 * query window, bucketing them into intervals of intervalLength minutes and averaging total
 * duration over total count per bucket. When propertiesToLoad names "Breakdown", connection rows
 * in the same window are grouped per interval in the database, averaged per logon step, and
 * left-joined onto the trend rows by bucket time. Both queries pass through the delegated-admin
 * filter and share a desktop-group filter in which an empty collection means no restriction. The
 * assembled list is then handed to TrendHelper.GroupByTimeline together with the summary-creation
 * task logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Obrotro.Monitor.Repository.Exceptions;
using Obrotro.Monitor.Repository.V2.Helpers;
using System.Data.Entity;
using System.Collections;
using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
using LogonStepType = Obrotro.Monitor.Model.Enums.LogOnStep;
using TrendHelper = Obrotro.Monitor.Repository.V1.Helpers.TrendHelper;
using DelegatedAdminHelper = Obrotro.Monitor.Repository.V1.Helpers.DelegatedAdminHelper;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// The returned value is whatever TrendHelper.GroupByTimeline produces from the in-memory
        /// list, so the database work is already done when the method returns.
        /// </summary>
        public IQueryable<LogOnDurationTrendItem> GetLogOnDurationDetailsTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, string[] propertiesToLoad)
        {
            // Validation comes before any query is built; the interval-count check also depends on
            // the virtual site context, so the allowed range can differ per site.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // The query window is derived from the interval length, and the summary rows are later
            // filtered on this window as a half-open range, start inclusive and end exclusive.
            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);
            var granularity = TrendHelper.GetGranularity(intervalLength);
            // A value equal to ETrendDetails.AllDay disables the hour filter below; any other
            // value keeps only summaries whose SummaryDate falls in that hour.
            var hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);
            // Used in the in-memory bucketing so interval boundaries are aligned relative to this
            // offset rather than to midnight.
            var intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);

            // Each Where narrows the summaries: date window, matching granularity, hour or
            // all-day, and desktop group membership unless no groups were given.
            var q = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate && sessionSummary.SummaryDate >= queryStartDate)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                .Where(sessionSummary => (desktopGroups.Contains(sessionSummary.DesktopGroup.Id) || desktopGroups.Count == 0));

            // Only three columns are read; ToList moves the rest into memory, where seconds are
            // dropped and each minute is pulled back to its bucket start. 600000000 ticks is one
            // minute, so with intervalLength 15 a row whose shifted time is 7 minutes past a
            // boundary loses 7 minutes. A NaN average becomes null, and other values are truncated
            // toward zero.
            IEnumerable<LogOnDurationTrendItem> aggregatedResults = q.Select(sessionSummary => new
            {
                sessionSummary.SummaryDate,
                sessionSummary.TotalLogOnDuration,
                sessionSummary.TotalLogOnCount
            })
            .ToList()
            .Select(x => new
            {
                Minute = new DateTime(x.SummaryDate.Year, x.SummaryDate.Month, x.SummaryDate.Day, x.SummaryDate.Hour, x.SummaryDate.Minute, 0), x.TotalLogOnDuration, x.TotalLogOnCount
            })
            .GroupBy(
                logonDuration =>
                logonDuration.Minute.AddTicks((logonDuration.Minute.Subtract(intervalOffset).Ticks % (intervalLength * 600000000L)) * -1))
                /* Average logon duration */
            .Select(
                durationGrouping =>
                new
                {
                    Time = durationGrouping.Key,
                    Duration = durationGrouping.Sum(u => u.TotalLogOnDuration) / durationGrouping.Sum(u => u.TotalLogOnCount)
                })
            .Select(r => new LogOnDurationTrendItem { Date = r.Time, Duration = double.IsNaN(Math.Truncate(r.Duration)) ? null : Math.Truncate(r.Duration), Breakdown = new Collection<LogOnStepItem>() });

            // Materialized so the optional breakdown join below can replace it with an enriched
            // list.
            var result = aggregatedResults.ToList();

            // Only first connections with both an establishment date and a logon end date count,
            // and sessions in the Loaded or Unregistered lifecycle state are left out. Buckets are
            // computed in SQL from queryStartDate: with intervalLength 60, a logon ending 3725
            // seconds after the start gives 3725 - 125 = 3600, so the key is start plus one hour.
            // Nullable averages skip null spans and give null when a bucket has none.
            if (propertiesToLoad.Contains("Breakdown"))
            {
                //Get Logon Steps 
                var logonBreakdown = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                .Where(connections => connections.LogOnEndDate < queryEndDate && connections.LogOnEndDate >= queryStartDate)
                .Where(connections => (desktopGroups.Contains(connections.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0))
                .Where(connections => connections.LogOnEndDate.HasValue)
                .Where(connections => connections.EstablishmentDate.HasValue)
                .Where(connections => connections.IsReconnect == false)
                .Where(connections => connections.Session.LifecycleState != (int)SessionLifecycleState.Loaded)
                .Where(connections => connections.Session.LifecycleState != (int)SessionLifecycleState.Unregistered)
                .GroupBy(connections => DbFunctions.AddSeconds(queryStartDate, DbFunctions.DiffSeconds(queryStartDate, connections.LogOnEndDate) - DbFunctions.DiffSeconds(queryStartDate, connections.LogOnEndDate) % (intervalLength * 60)))
                            .Select(detailGrouping => new
                            {
                                detailGrouping.Key,
                                Hdx = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.HdxStartDate, cxn.HdxEndDate)),
                                Gpo = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.GpoStartDate, cxn.GpoEndDate)),
                                Interactive = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.InteractiveStartDate, cxn.InteractiveEndDate)),
                                Authentication = detailGrouping.Average(cxn => cxn.AuthenticationDuration),
                                Brokering = detailGrouping.Average(cxn => cxn.BrokeringDuration),
                                ProfileLoad = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.ProfileLoadStartDate, cxn.ProfileLoadEndDate)),
                                LogonScripts = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.LogOnScriptsStartDate, cxn.LogOnScriptsEndDate)),
                                VmStart = detailGrouping.Average(cxn => (int?)DbFunctions.DiffMilliseconds(cxn.VMStartStartDate, cxn.VMStartEndDate))
                            }).ToList();


                // GroupJoin with DefaultIfEmpty is a left outer join: every trend row is kept, and
                // when no breakdown key equals its Date exactly, every step except the first gets
                // a null duration. Each breakdown key is unique after grouping, so a row yields
                // exactly one item. Every Breakdown holds nine steps in this fixed order.
                result = result.GroupJoin(logonBreakdown, lt => lt.Date, s => s.Key, (lt, sGroup) => new { lt, sGroup })
                         .SelectMany(a => a.sGroup.DefaultIfEmpty(), (a, sg) => new LogOnDurationTrendItem
                         {

                                 Date = a.lt.Date,
                                 Duration = a.lt.Duration,
                                 Breakdown = new Collection<LogOnStepItem> {
                                 new LogOnStepItem
                                 {
                                     // The overall step reuses the summary-based average, not a
                                     // value computed from the connection rows.
                                     LogOnStep = (int)LogonStepType.LogonStep,
                                     Duration = a.lt.Duration
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.BrokeringDuration,
                                     Duration = sg != null ? sg.Brokering : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.VMStartDuration,
                                     Duration = sg != null ? sg.VmStart : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.HDXDuration,
                                     Duration = sg != null ? sg.Hdx : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.AuthenticationDuration,
                                     Duration = sg != null ? sg.Authentication : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.GPO_Duration,
                                     Duration = sg != null ? sg.Gpo : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.LogonScriptDuration,
                                     Duration = sg != null ? sg.LogonScripts : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.ProfileLoadDuration,
                                     Duration = sg != null ? sg.ProfileLoad : null
                                 },
                                 new LogOnStepItem
                                 {
                                     LogOnStep = (int)LogonStepType.InteractiveDuration,
                                     Duration = sg != null ? sg.Interactive : null
                                 }
                             }
                   })
                   .ToList();
            }
            // The original startDate and endDate are passed here, not the widened query bounds,
            // together with the summary-creation task logs.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, result, true, DatabaseContext.TaskLogs, DataManagementTask.SummaryCreation);

        }
    }
}
