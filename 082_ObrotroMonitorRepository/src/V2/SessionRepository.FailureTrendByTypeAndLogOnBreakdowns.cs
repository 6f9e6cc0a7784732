/*
 * Builds reporting data from the monitoring database: a connection-failure trend grouped into
 * fixed-minute buckets, and logon-duration breakdowns split into logon steps. Each breakdown query
 * first passes the entity set through DelegatedAdminHelper.Filter with _delegatedAdminUser. It
 * then keeps only non-reconnect connections, groups them and averages every step's duration in one
 * projection that uses DbFunctions, so it runs as a database query rather than in memory. The
 * session variants average the connections of one chosen session, while the average variant
 * averages connections inside a date window for a user and for a desktop group. Results come back
 * as IQueryable wrappers over in-memory lists.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;

namespace Obrotro.Monitor.Repository.V2
{
    using Obrotro.Monitor.Model.V2;
    using MachineRoles = Obrotro.Monitor.Model.Enums.MachineRole;
    using SessionState = Obrotro.Monitor.Common.SessionState;
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Filters the pre-counted failure summaries to one failure type, sums their FailureCount
        /// into interval buckets and hands the buckets to the shared timeline helper. Each pair's
        /// Key is the summary row and its Value is the failure type code compared with failureCode.
        /// intervalLength is in minutes and must not be zero, because it is the divisor of the
        /// modulo in the GroupBy key and a zero divisor throws DivideByZeroException there.
        /// </summary>
        private IQueryable<TrendItem> GetConnectionFailureTrendByType(IList<KeyValuePair<FailureLogSummary, int>> rawData,
                                                                      DateTime startDate, DateTime? endDate,
                                                                      int intervalLength, ConnectionFailureType failureCode)
        {
            // The offset from TrendHelper shifts every bucket boundary so that buckets line up
            // with it rather than with whole multiples of intervalLength since DateTime.MinValue.
            TimeSpan interval = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            IEnumerable<TrendItem> data = rawData
                                        .Where((fCount) =>
                                               {
                                                   // A failureCode whose integer value is -1 turns the
                                                   // filter off, so every failure type counts toward
                                                   // the trend.
                                                   return fCount.Value == (int)failureCode ||
                                                          (int)failureCode == -1;
                                               })
                                        .GroupBy(fCount => fCount.Key.SummaryDate.AddTicks(((fCount.Key.SummaryDate - interval).Ticks % (intervalLength * TimeSpan.TicksPerMinute)) * -1))
                                        .Select(failureCountGroup => new TrendItem {Date = failureCountGroup.Key, Value = failureCountGroup.Sum(x=>x.Key.FailureCount)});

            // ToList materialises the bucketed sums once before they go to GroupByTimeline,
            // together with the task log set and the FailureLogSummaryTask marker that the helper
            // receives alongside the range and interval.
            return TrendHelper.GroupByTimeline(startDate, endDate, intervalLength, data.ToList(),
                                               false, DatabaseContext.TaskLogs, DataManagementTask.FailureLogSummaryTask, DatabaseContext.VirtualSiteContext);
        }

        /// <summary>
        /// Returns the step-by-step logon durations for one session, averaged over that session's
        /// non-reconnect connections. The result is empty when no session with this key is visible
        /// to the delegated admin. Otherwise it holds exactly one element, and that element is null
        /// if the session has no non-reconnect connections.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetSessionLogOnBreakdown(Guid sessionKey)
        {
            List<LogOnBreakdown> result = new List<LogOnBreakdown>();
            // The session row is used only to check that the key exists and passes the
            // delegated-admin filter. The connection query below matches on sessionKey again and
            // reads nothing else from this object.
            Session session = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions).Where(s => s.SessionKey == sessionKey).FirstOrDefault();
            // Converts the LastSession enum member to the int stored in BreakdownType before the
            // query is built, so the projection only captures a plain integer.
            int lastSession = Convert.ToInt32(LogOnBreakdownType.LastSession, CultureInfo.InvariantCulture);

            if (session != null)
            {
                // Grouping by SessionKey collapses all first-time connections of the session into
                // a single group. LogOnDate is the latest LogOnStartDate in that group. Total
                // averages the session's own LogOnDuration, which is the same for every row, so it
                // equals that value. The other steps average per-connection values. For example,
                // two connections with BrokeringDuration 200 and 400 give 300. DiffMilliseconds
                // yields null when either date is null, and such rows drop out of the average. The
                // same nine-step projection is repeated in all four breakdown queries in this
                // file, so a new step must be added to each copy.
                List<LogOnBreakdown> logOnDetails = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections).Where(c => c.Session.SessionKey == sessionKey && c.IsReconnect == false).GroupBy(c => c.Session.SessionKey).Select(g =>
                        new LogOnBreakdown
                        {
                            BreakdownType = lastSession,
                            LogOnDate = g.Max(x => x.LogOnStartDate),
                            LogOnStepItems = new List<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                    // Each item pairs a LogOnStep code, cast to int, with the
                                    // average duration for that step.
                                    LogOnStep = (int)LogOnStep.Total,
                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Brokering,
                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.VMStart,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Hdx,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Authentication,
                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Gpos,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.LogOnScripts,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.ProfileLoad,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Interactive,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                }
                            }
                        }).ToList();

                // FirstOrDefault on an empty list adds a null element, so callers can get a
                // one-element result whose only entry is null.
                result.Add(logOnDetails.FirstOrDefault());
            }

            // AsQueryable wraps the in-memory list, so any further operators a caller applies run
            // in memory and not against the database.
            return result.AsQueryable();
        }


        /// <summary>
        /// Finds the user's most recent session that is neither Listening nor Terminated and runs
        /// on a machine in the Session role. It then returns that session's breakdown in the same
        /// shape as GetSessionLogOnBreakdown. A non-empty machineSid selects the machine. Otherwise
        /// desktopGroupUid selects the desktop group, and the unused argument is ignored.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetLastSessionLogOnBreakdown(string userSid, Guid desktopGroupUid, string machineSid)
        {
            List<LogOnBreakdown> result = new List<LogOnBreakdown>();

            // Only the query is built here. The descending StartDate order makes the
            // FirstOrDefault below pick the newest matching session.
            var mostRecentSessionQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                .Where(s => s.User.Sid == userSid)
                .Where(s => s.LifecycleState != (int) SessionState.Listening)
                .Where(s => s.LifecycleState != (int)SessionState.Terminated)
                .OrderByDescending(s => s.StartDate);

            // An empty or null machineSid falls through to the desktop-group branch. For example,
            // machineSid "" with a group id matches the newest session on any Session-role machine
            // of that group.
            Session mostRecentSession = !string.IsNullOrEmpty(machineSid) ?
                            mostRecentSessionQuery.FirstOrDefault(s => s.Machine.Sid == machineSid && s.Machine.MachineRole == (int)MachineRoles.Session) :
                            mostRecentSessionQuery.FirstOrDefault(s => s.Machine.DesktopGroup.Id == desktopGroupUid && s.Machine.MachineRole == (int)MachineRoles.Session);

            int lastSession = Convert.ToInt32(LogOnBreakdownType.LastSession, CultureInfo.InvariantCulture);

            // No matching session leaves the result empty rather than holding a null element.
            if (mostRecentSession != null)
            {
                // The chosen session's SessionKey is captured into the connection query, so this
                // query has the same single-group outcome as in GetSessionLogOnBreakdown.
                List<LogOnBreakdown> logOnDetails = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections).Where(c => c.Session.SessionKey == mostRecentSession.SessionKey && c.IsReconnect == false).GroupBy(c => c.Session.SessionKey).Select(g =>
                        new LogOnBreakdown
                        {
                            BreakdownType = lastSession,
                            LogOnDate = g.Max(x => x.LogOnStartDate),
                            LogOnStepItems = new List<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Total,
                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Brokering,
                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.VMStart,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Hdx,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Authentication,
                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Gpos,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.LogOnScripts,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.ProfileLoad,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Interactive,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                }
                            }
                        }).ToList();
                // A session without non-reconnect connections still produces one null element
                // here.
                result.Add(logOnDetails.FirstOrDefault());
            }

            return result.AsQueryable();
        }

        /// <summary>
        /// Returns averaged logon step durations over a date window. A user-average row comes first
        /// when userSid is given, followed by a desktop-group average row that is always added. The
        /// result therefore has two elements with a userSid and one without, and either element can
        /// be null when no connections match.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetAverageLogOnBreakdown(DateTime startDate, DateTime? endDate, string userSid, Guid desktopGroupUid)
        {
            // Checks the start and end dates before either is used to build a query.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // The adjusted end from TrendHelper, not endDate itself, is the upper bound of the
            // overlap test below, which also covers a null endDate.
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, 1);
            List<LogOnBreakdown> result = new List<LogOnBreakdown>();

            if (!string.IsNullOrEmpty(userSid)) // user average query
            {
                int userAverage = Convert.ToInt32(LogOnBreakdownType.UserAverage, CultureInfo.InvariantCulture);
                // A connection counts only when it has both logon dates and its logon period
                // overlaps the window, meaning it ends at or after startDate and starts at or
                // before queryEndDate. For example, with startDate at 09:00, a logon from 08:59 to
                // 09:01 is included. The Sid filter leaves at most one group when grouping by Sid.
                // This query stays an IQueryable and is executed only by FirstOrDefault below.
                IQueryable<LogOnBreakdown> LogOnUserDetails = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                                            .Where(c => c.LogOnStartDate.HasValue && c.LogOnEndDate.HasValue)
                                                            .Where(c => (c.Session.User.Sid == userSid) && (c.LogOnEndDate >= startDate) && (c.LogOnStartDate <= queryEndDate))
                                                            .Where(c => c.Session.LifecycleState != (int)SessionState.Listening)
                                                            .Where(c => c.Session.LifecycleState != (int)SessionState.Terminated)
                                                            .Where(c => c.Session.Machine.MachineRole == (int)MachineRoles.Session)
                                                            .Where(c => c.IsReconnect == false)
                                                            .GroupBy(c => c.Session.User.Sid).Select(g =>
                        new LogOnBreakdown
                        {
                            BreakdownType = userAverage,
                            LogOnDate = null, // average over the whole period, so no single logon date
                            LogOnStepItems = new List<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Total,
                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Brokering,
                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.VMStart,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Hdx,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Authentication,
                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Gpos,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.LogOnScripts,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.ProfileLoad,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Interactive,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                }
                            }
                        });
                // FirstOrDefault runs the user query, and it adds null when the user has no
                // qualifying connections in the window.
                result.Add(LogOnUserDetails.FirstOrDefault());
            }

            // Converted to an int up front, as with the other breakdown types, so the projection
            // captures a constant.
            int groupAverage = Convert.ToInt32(LogOnBreakdownType.GroupAverage, CultureInfo.InvariantCulture);
            // There is no user condition here, so this averages the connections of every user
            // whose sessions ran on Session-role machines of the desktop group. It uses the same
            // lifecycle, reconnect and date-overlap rules as the user query. Filtering on one
            // group id leaves at most one group.
            List<LogOnBreakdown> LogOnGroupDetails = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                                            .Where(c => c.Session.Machine.DesktopGroup.Id == desktopGroupUid)
                                                            .Where(c => c.LogOnStartDate.HasValue && c.LogOnEndDate.HasValue)
                                                            .Where(c => (c.LogOnEndDate >= startDate) && (c.LogOnStartDate <= queryEndDate))
                                                            .Where(c => c.Session.LifecycleState != (int)SessionState.Listening)
                                                            .Where(c => c.Session.LifecycleState != (int)SessionState.Terminated)
                                                            .Where(c => c.Session.Machine.MachineRole == (int)MachineRoles.Session)
                                                            .Where(c => c.IsReconnect == false)
                                                            .GroupBy(c => c.Session.Machine.DesktopGroup.Id).Select(g =>
                        new LogOnBreakdown
                        {
                            BreakdownType = groupAverage,
                            LogOnDate = null, // average over the whole period, so no single logon date
                            LogOnStepItems = new List<LogOnStepItem>
                            {
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Total,
                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Brokering,
                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.VMStart,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Hdx,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Authentication,
                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Gpos,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.LogOnScripts,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.ProfileLoad,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                },
                                new LogOnStepItem
                                {
                                    LogOnStep = (int)LogOnStep.Interactive,
                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                }
                            }
                        }).ToList();
            // The group row is appended after any user row, so a caller that reads by position
            // sees the user average first when userSid was supplied.
            result.Add(LogOnGroupDetails.FirstOrDefault());
            return result.AsQueryable();
        }
    }
}
