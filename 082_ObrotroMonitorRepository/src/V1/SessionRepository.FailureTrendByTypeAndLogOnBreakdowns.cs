/*
 * Builds log-on and connection-failure figures for the session repository from Entity Framework
 * queries. A private helper puts pre-fetched failure summaries into fixed-length time buckets,
 * sums the failure counts in each bucket and hands the points to TrendHelper.GroupByTimeline. Two
 * public methods turn non-reconnect connections into LogOnBreakdown records, each holding nine
 * per-step average durations. The first covers the newest live session of a user; the second
 * covers a user's and a desktop group's connections within a date range. Every Sessions and
 * Connections query is first narrowed by DelegatedAdminHelper.Filter for the current delegated
 * admin, and each public method returns its list through AsQueryable.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Data.Entity;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.V1
{
    using Obrotro.Monitor.Model.V1;
    using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
    using LogOnBreakdownStep = Obrotro.Monitor.Model.Enums.LogOnStep;
    public partial class SessionRepository : BaseRepository
    {

        /// <summary>
        /// Turns in-memory pairs of a failure summary and its failure code into trend points for
        /// one failure type, or for all types when failureCode casts to -1. Each pair's Value is
        /// compared with the code, while its Key supplies the date to bucket and the count to sum.
        /// </summary>
        private IQueryable<TrendItem> GetConnectionFailureTrendByType(
            IList<KeyValuePair<FailureLogSummary, int>> rawData,
            DateTime startDate,
            DateTime? endDate,
            int intervalLength,
            ConnectionFailureType failureCode)
        {
            // The offset from TrendHelper is subtracted before the modulo below, so bucket
            // boundaries fall at that offset past each whole interval instead of at whole
            // multiples of the interval.
            TimeSpan intervalOffset = TrendHelper.GetIntervalOffset(startDate, intervalLength);
            // A failureCode of -1 turns the filter off, so every pair passes; any other code keeps
            // only the pairs whose Value equals it.
            var trends =
                rawData.Where(fCount => fCount.Value == (int)failureCode || (int)failureCode == -1)
                    .GroupBy(fCount =>
                    {
                        var date = fCount.Key.SummaryDate;
                        DateTime jumps = (fCount.Key.SummaryDate.Subtract(intervalOffset));
                        // Moves the date back to the start of its bucket by subtracting the
                        // remainder of (date minus offset) divided by the interval length in
                        // ticks. Take a 60-minute interval and a 15-minute offset: a summary at
                        // 10:50 gives 10:35, the remainder is 35 minutes, and the summary lands in
                        // the 10:15 bucket. A summary at exactly 10:15 has a remainder of zero and
                        // keeps its own time. The product is computed as a long because
                        // TicksPerMinute is a long.
                        return date.AddTicks(jumps.Ticks % (intervalLength * TimeSpan.TicksPerMinute) * -1);
                    })
                    .Select(failureCountGroup => new TrendItem
                    {
                        Date = failureCountGroup.Key,
                        Value = failureCountGroup.Sum(x => x.Key.FailureCount)
                    });

            // The bucketed points are materialized and passed, together with the task log set and
            // the FailureLogSummary task kind, to GroupByTimeline, whose queryable is returned
            // unchanged. What the false flag and the task logs do is decided there.
            return TrendHelper.GroupByTimeline(
                startDate,
                endDate,
                intervalLength,
                trends.ToList(),
                false,
                DatabaseContext.TaskLogs,
                DataManagementTask.FailureLogSummary);
        }
        /// <summary>
        /// Returns at most one breakdown, for the newest session of the user that is neither
        /// disconnected nor terminated. That session is matched by machine when machineSid is given
        /// and by desktop group otherwise.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetLastSessionLogOnBreakdown(string userSid, Guid desktopGroupUid, string machineSid)
        {
            var result = new List<LogOnBreakdown>();

            // Newest start date comes first, so the FirstOrDefault below picks the most recent
            // session; the query does not run until then.
            var candidateSessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions)
                                                        .Where(s => s.User.Sid == userSid)
                                                        .Where(s => s.LifecycleState != (int) SessionLifecycleState.Disconnected)
                                                        .Where(s => s.LifecycleState != (int) SessionLifecycleState.Terminated)
                                                        .OrderByDescending(s => s.StartDate);

            // A non-empty machineSid takes precedence, and desktopGroupUid is then ignored. A null
            // or empty machineSid makes the desktop group the match instead.
            var mostRecentSession = (!string.IsNullOrEmpty(machineSid))
                ? candidateSessions.FirstOrDefault(s => s.Machine.Sid == machineSid)
                : candidateSessions.FirstOrDefault(s => s.Machine.DesktopGroup.Id == desktopGroupUid);

            // The enum is converted to its int value before the query, so the projection captures
            // only a plain int constant.
            var lastSession = Convert.ToInt32(LogOnBreakdownType.LastSessionAverage, CultureInfo.InvariantCulture);
            // With no matching session nothing is added, and the caller gets an empty result.
            if (mostRecentSession != null)
            {
                // Reconnects are dropped, so only the session's initial connections count.
                // Grouping by the one session key yields at most one group, so the averages are
                // taken over that session's non-reconnect connections, and LogOnDate is the latest
                // of their log-on starts.
                var mostRecentSessionConnections =
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                        .Where(c => c.Session.SessionKey == mostRecentSession.SessionKey)
                                        .Where(c => c.IsReconnect == false)
                                        .GroupBy(c => c.Session.SessionKey)
                                        .Select(g => new LogOnBreakdown
                                        {
                                            BreakdownType = lastSession,
                                            LogOnDate = g.Max(x => x.LogOnStartDate),
                                            LogOnStepItems = new List<LogOnStepItem>
                                            {
                                                new LogOnStepItem
                                                {
                                                    // Session.LogOnDuration is the same for every
                                                    // connection in the group, so its average is simply
                                                    // the session's value. The DiffMilliseconds steps
                                                    // are computed by the database. A missing start or
                                                    // end date gives a null difference, and SQL AVG
                                                    // leaves nulls out of the average.
                                                    LogOnStep = (int) LogOnBreakdownStep.LogOnDuration,
                                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.BrokeringDuration,
                                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.VMStartDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.HdxConnectionDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.AuthenticationDuration,
                                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.GpoApplicationDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.LogonScriptsDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.ProfileLoadDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.InteractiveDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                                }
                                            }
                                        })
                                        .ToList();
                // If the session has no non-reconnect connections, the grouped query is empty and
                // FirstOrDefault adds a null entry, so the list holds one null instead of being
                // empty.
                result.Add(mostRecentSessionConnections.FirstOrDefault());
            }
            // AsQueryable only wraps the list that was already built, so no further database work
            // happens on the returned value.
            return result.AsQueryable();
        }

        /// <summary>
        /// Returns up to two breakdowns: a user average first when userSid is non-empty, then a
        /// desktop group average in every case. Both average the nine log-on steps over
        /// non-reconnect connections of sessions that are not disconnected or terminated and whose
        /// log-on period overlaps the date range.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetAverageLogOnBreakdown(
          DateTime startDate, DateTime? endDate, string userSid, Guid desktopGroupUid)
        {
            // Dates are checked before any query is built, and ValidationHelper decides how a bad
            // range is reported.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            // TrendHelper resolves the upper bound at day granularity, and it also decides what a
            // null endDate stands for.
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, GranularityType.Day);
            var result = new List<LogOnBreakdown>();

            // A null or empty userSid skips the user average, so the result then holds only the
            // group entry.
            if (!string.IsNullOrEmpty(userSid))
            {
                var userAverage = Convert.ToInt32(LogOnBreakdownType.UserAverage, CultureInfo.InvariantCulture);
                // Both log-on dates must be present. The range test keeps any connection whose
                // log-on period overlaps the window. A log-on that began before startDate but
                // ended after it still counts, and so does one that began before queryEndDate and
                // ended later. Grouping by the user's Sid yields at most one group.
                var userAverages =
                    DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                        .Where(c => c.LogOnStartDate.HasValue && c.LogOnEndDate.HasValue)
                                        .Where(c => c.Session.User.Sid == userSid
                                        && c.LogOnEndDate >= startDate && c.LogOnStartDate <= queryEndDate)
                                        .Where(c => c.Session.LifecycleState != (int)SessionLifecycleState.Disconnected)
                                        .Where(c => c.Session.LifecycleState != (int)SessionLifecycleState.Terminated)
                                        .Where(c => c.IsReconnect == false)
                                        .GroupBy(c => c.Session.User.Sid)
                                        .Select(g => new LogOnBreakdown
                                        {
                                            BreakdownType = userAverage,
                                            LogOnDate = null,
                                            LogOnStepItems = new List<LogOnStepItem>
                                            {
                                                new LogOnStepItem
                                                {
                                                    // These are the same nine steps as in the
                                                    // last-session breakdown, but averaged over every
                                                    // matching connection. LogOnDuration is taken once
                                                    // per connection, so a session with several
                                                    // non-reconnect connections carries more weight than
                                                    // a session with one.
                                                    LogOnStep = (int) LogOnBreakdownStep.LogOnDuration,
                                                    Duration = g.Average(conn => conn.Session.LogOnDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.BrokeringDuration,
                                                    Duration = g.Average(sd => sd.BrokeringDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.VMStartDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.HdxConnectionDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.AuthenticationDuration,
                                                    Duration = g.Average(sd => sd.AuthenticationDuration)
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.GpoApplicationDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.LogonScriptsDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.ProfileLoadDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                                },
                                                new LogOnStepItem
                                                {
                                                    LogOnStep = (int) LogOnBreakdownStep.InteractiveDuration,
                                                    Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                                }
                                            }
                                        });
                // There is no ToList here because FirstOrDefault runs the query itself. A user
                // with no matching connections adds a null entry.
                result.Add(userAverages.FirstOrDefault());
            }

            // The group average is computed whether or not a user was given, so it is always the
            // last entry in the result.
            var groupAverage = Convert.ToInt32(LogOnBreakdownType.GroupAverage, CultureInfo.InvariantCulture);
            // Same filters as the user query, except that connections are matched and grouped by
            // the desktop group id of the session's machine rather than by user.
            var groupAverages =
                DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Connections)
                                    .Where(c => c.Session.Machine.DesktopGroup.Id == desktopGroupUid)
                                    .Where(c => c.LogOnStartDate.HasValue && c.LogOnEndDate.HasValue)
                                    .Where(c => c.LogOnEndDate >= startDate && c.LogOnStartDate <= queryEndDate)
                                    .Where(c => c.Session.LifecycleState != (int)SessionLifecycleState.Disconnected)
                                    .Where(c => c.Session.LifecycleState != (int)SessionLifecycleState.Terminated)
                                    .Where(c => c.IsReconnect == false)
                                    .GroupBy(c => c.Session.Machine.DesktopGroup.Id)
                                    .Select(g => new LogOnBreakdown
                                    {
                                        BreakdownType = groupAverage,
                                        LogOnDate = null,
                                        LogOnStepItems = new List<LogOnStepItem>
                                        {
                                            new LogOnStepItem
                                            {
                                                // The step numbers and formulas match the two
                                                // projections above, so a change to the step set has
                                                // to be made in all three places to keep the
                                                // breakdowns comparable.
                                                LogOnStep = (int) LogOnBreakdownStep.LogOnDuration,
                                                Duration = g.Average(conn => conn.Session.LogOnDuration)
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.BrokeringDuration,
                                                Duration = g.Average(sd => sd.BrokeringDuration)
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.VMStartDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.HdxConnectionDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.AuthenticationDuration,
                                                Duration = g.Average(sd => sd.AuthenticationDuration)
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.GpoApplicationDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.LogonScriptsDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.ProfileLoadDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                                            },
                                            new LogOnStepItem
                                            {
                                                LogOnStep = (int) LogOnBreakdownStep.InteractiveDuration,
                                                Duration = g.Average(sd => DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                                            }
                                        }
                                    })
                                    .ToList();
            // An empty group adds a null entry, so callers can find a null in either position of
            // the returned list.
            result.Add(groupAverages.FirstOrDefault());
            return result.AsQueryable();
        }
    }
}
