/*
 * Builds a logon-duration trend over a time range, with one average overall logon time per
 * interval taken from session activity summaries. When the caller asks for "Breakdown", per-step
 * averages are also computed from individual connection records. That breakdown query runs on a
 * background task with its own database context while the summary query runs on the calling
 * thread. The task writes its result into the shared local steps, which is read only after
 * stepsTask.Wait(). The two bucket lists are left-joined on bucket time and handed to
 * TrendHelper.GroupByTimeline for the final result.
 */
#region Header
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.SqlServer;

using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.Properties;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.DataModel;
using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
using DesktopRole = Obrotro.Monitor.Model.Enums.MachineRole;
#endregion

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository: BaseRepository
    {
        /// <summary>
        /// propertiesToLoad must not be null because Contains is called on it. An empty
        /// desktopGroups collection disables the desktop group filter in both queries.
        /// </summary>
        public IQueryable<LogOnDurationTrendItem> GetLogOnDurationDetailsTrend(DateTime startDate, DateTime? endDate, int intervalLength, Collection<Guid> desktopGroups, string[] propertiesToLoad)
        {
            // All three validations run before any bounds are derived or any query is built.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            ValidationHelper.ValidateIntervalLength(intervalLength);
            ValidationHelper.ValidateNumberOfIntervals(startDate, endDate, intervalLength, DatabaseContext.VirtualSiteContext);

            // queryStartDate and queryEndDate form a half-open range [start, end) in both queries.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, intervalLength);

            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, intervalLength);

            // Only summary rows whose Granularity equals this value are read.
            int granularity = TrendHelper.GetGranularity(intervalLength);

            // Summary rows must fall in this hour unless the value equals ETrendDetails.AllDay,
            // which accepts every hour.
            int hourToQuery = TrendHelper.GetHourToQuery(startDate, intervalLength);

            // The offset shifts the in-memory bucket boundaries in the summary grouping below.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // steps is assigned inside the task and stays null when no breakdown is requested.
            IList<LogOnDurationDetailsBreakdown> steps = null;
            Task stepsTask = null;

            // Enumerable.Contains does an exact, case-sensitive match against the requested
            // property names.
            if (propertiesToLoad.Contains("Breakdown"))
            {
                // The current OperationContext is passed as task state so the worker thread can
                // restore it.
                stepsTask = Task.Factory.StartNew(state =>
                {
                    // The task opens its own context instead of sharing DatabaseContext, which the
                    // calling thread keeps using for the summary query.
                    using (var context = DatabaseContext.DatabaseContextCreator(DatabaseContext.VirtualSiteContext))
                    {
                        // OperationContext.Current is bound to the thread, so it is set here for
                        // code running on the worker thread.
                        OperationContext.Current = (OperationContext)state;
                        // The repository gets the same delegated admin user, so the connection
                        // filter matches the outer query's filter.
                        var repo = new SessionRepository(context, _delegatedAdminUser);
                        // Each connection is bucketed by its seconds since queryStartDate, rounded
                        // down to a multiple of intervalLength*60. For example, with
                        // intervalLength 60 and 5400 s elapsed, 5400 - 5400 % 3600 = 3600, so the
                        // key is queryStartDate + 1 h. An interactive span of more than one day
                        // contributes 0 to its average rather than being excluded.
                        steps = DelegatedAdminHelper.Filter(repo._delegatedAdminUser, repo.DatabaseContext.Connections)
                            .Where(connections =>
                                connections.InteractiveEndDate < queryEndDate
                                && connections.InteractiveEndDate >= queryStartDate
                                && (desktopGroups.Contains(connections.Session.Machine.DesktopGroup.Id) || desktopGroups.Count == 0)
                                && connections.InteractiveEndDate.HasValue
                                && connections.EstablishmentDate.HasValue
                                && !connections.IsReconnect
                                && connections.Session.LifecycleState != (int)SessionLifecycleState.Loaded
                                && connections.Session.LifecycleState != (int)SessionLifecycleState.Unloaded
                                && connections.Session.Machine.MachineRole == (int)DesktopRole.Sbc)
                            .GroupBy(connections => DbFunctions.AddSeconds(queryStartDate, DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate)
                                                                                            - DbFunctions.DiffSeconds(queryStartDate, connections.InteractiveEndDate) % (intervalLength * 60))
                            ).Select(detailGrouping => new LogOnDurationDetailsBreakdown
                            {
                                Time = detailGrouping.Key,
                                Hdx = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.HdxStartDate, cxn.HdxEndDate)),
                                Gpo = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.GpoStartDate, cxn.GpoEndDate)),
                                Interactive = detailGrouping.Average(cxn => DbFunctions.DiffDays(cxn.InteractiveStartDate, cxn.InteractiveEndDate) > 1 ? 0 : DbFunctions.DiffMilliseconds(cxn.InteractiveStartDate, cxn.InteractiveEndDate)),
                                Authentication = detailGrouping.Average(cxn => cxn.AuthenticationDuration),
                                Brokering = detailGrouping.Average(cxn => cxn.BrokeringDuration),
                                ProfileLoad = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.ProfileLoadStartDate, cxn.ProfileLoadEndDate)),
                                LogonScripts = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.LogOnScriptsStartDate, cxn.LogOnScriptsEndDate)),
                                VmStart = detailGrouping.Average(cxn => DbFunctions.DiffMilliseconds(cxn.VMStartStartDate, cxn.VMStartEndDate))
                            }).ToList();
                    }
                }, OperationContext.Current);
            }

            // This query is only composed here and runs when the projection below calls ToList.
            var sessionSummaries = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.SummaryDate < queryEndDate
                    && sessionSummary.SummaryDate >= queryStartDate
                    && sessionSummary.Granularity == granularity
                    && (sessionSummary.SummaryDate.Hour == hourToQuery || hourToQuery == (int)ETrendDetails.AllDay)
                    && (desktopGroups.Contains((Guid)sessionSummary.DesktopGroup.Id) || desktopGroups.Count == 0));

            // The first ToList fetches just three columns, and seconds are then dropped from each
            // SummaryDate. Each minute is moved back by (minute - offset) ticks modulo the
            // interval. For example, with a 15-minute interval and zero offset, 10:37 gives 37 %
            // 15 = 7 minutes and lands in the 10:30 bucket. The bucket average is total duration
            // divided by total count. When both totals are 0, the double division gives NaN, which
            // becomes a null Duration. Otherwise the average is truncated toward zero.
            var logonDurationTrend = sessionSummaries.Select(sessionSummary => new
            {
                sessionSummary.SummaryDate,
                sessionSummary.TotalLogOnDuration,
                sessionSummary.TotalLogOnCount
            })
                                                .ToList()
                                                .Select(sessionSummary => new
                                                {
                                                    Minute = new DateTime(
                                                        sessionSummary.SummaryDate.Year, sessionSummary.SummaryDate.Month,
                                                        sessionSummary.SummaryDate.Day, sessionSummary.SummaryDate.Hour,
                                                        sessionSummary.SummaryDate.Minute, 0),
                                                    sessionSummary.TotalLogOnDuration,
                                                    sessionSummary.TotalLogOnCount
                                                })
                                                .ToList()
                                                .GroupBy(logonDuration => logonDuration.Minute.AddTicks((logonDuration.Minute.Subtract(intervalOffset)).Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1))
                                                .Select(durationGrouping => new
                                                {
                                                    Time = durationGrouping.Key,
                                                    AvgLogonTime = (double)durationGrouping.Sum(u => u.TotalLogOnDuration) / durationGrouping.Sum(u => u.TotalLogOnCount)
                                                })
                                                .Select(r => new LogOnDurationTrendItem { Date = r.Time, Duration = double.IsNaN(Math.Truncate(r.AvgLogonTime)) ? null : Math.Truncate(r.AvgLogonTime), Breakdown = new Collection<LogOnStepItem>() });

            // Enumerating here runs the whole chain, including the client-side grouping.
            var logonDurationList = logonDurationTrend.ToList();

            if (propertiesToLoad.Contains("Breakdown"))
            {
                // Wait blocks until steps has been assigned. An exception thrown inside the task
                // surfaces here wrapped in an AggregateException.
                stepsTask.Wait();
                // This is a left outer join on bucket time: a summary bucket pairs with step data
                // only where both DateTime keys are exactly equal. Buckets without a match keep
                // the overall duration, and every other step gets a null duration. Step buckets
                // with no summary bucket are dropped.
                logonDurationList = logonDurationList.GroupJoin(steps, lt => (DateTime?)lt.Date, s => s.Time, (lt, sGroup) => new { lt, sGroup })
                                                                    .SelectMany(a => a.sGroup.DefaultIfEmpty(), (a, sg) => new LogOnDurationTrendItem
                                                                    {
                                                                        Date = a.lt.Date,
                                                                        Duration = a.lt.Duration,
                                                                        Breakdown = new Collection<LogOnStepItem>()
                                                                            {
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Overall, Duration = a.lt.Duration },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Brokering, Duration = sg == null ? null : sg.Brokering },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.VmStart, Duration = sg == null ? null : sg.VmStart },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Hdx, Duration = sg == null ? null : sg.Hdx },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Authentication, Duration = sg == null ? null : sg.Authentication },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Gpo, Duration = sg == null ? null : sg.Gpo },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.LogonScripts, Duration = sg == null ? null : sg.LogonScripts },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.ProfileLoad, Duration = sg == null ? null : sg.ProfileLoad },
                                                                                new LogOnStepItem {LogOnStep = (int)Obrotro.Monitor.Model.Enums.LogOnStep.Interactive, Duration = sg == null ? null : sg.Interactive },
                                                                            },
                                                                    }).ToList();
            }

            // The merged bucket list is passed with the original startDate and endDate rather than
            // the derived query bounds.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, logonDurationList, true, DatabaseContext.TaskLogs, DataManagementTask.SummaryCreation, DatabaseContext.VirtualSiteContext);
        }
    }
}
