/*
 * Builds two read-only logon timing reports from the monitoring database, with every session and
 * connection lookup first narrowed by DelegatedAdminHelper.Filter for _delegatedAdminUser. The
 * interactive breakdown confirms the session is visible, joins its non-reconnect connections to
 * LogOnMetrics on session key, takes one joined row and turns its timestamps into three step
 * durations with DateHelper.findDiffMS. The last-session breakdown picks the newest live session
 * of a user on a standard-role machine, then averages each logon step over that session's
 * non-reconnect connections inside one grouped database query. Both return an in-memory list
 * wrapped as IQueryable holding at most one entry.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Linq;
    using System.Linq.Dynamic.Core;

    using Obrotro.Monitor.Common.Extensions;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Repository.Helpers;

    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using System.Transactions;
    using Obrotro.Fma.Monitor.BrokerCodes;
    using System.Data.Entity.SqlServer;
    using SessionLifecycleState = Obrotro.Monitor.Model.Enums.LifecycleState;
    using DesktopGroupRole = Obrotro.Monitor.Model.Enums.MachineRole;
    using LogOnStepEnum = Obrotro.Monitor.Model.Enums.LogOnStep;
    using InteractiveSessionConstants = Obrotro.Monitor.Model.Enums.InteractiveSessionStep;

    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Returns one InteractiveSessionBreakdown for the session, or an empty sequence when the
        /// session is outside the caller's scope or has no joined metrics.
        /// </summary>
        public IQueryable<InteractiveSessionBreakdown> GetInteractiveSessionBreakdown(Guid sessionKey)
        {
            var interactiveSessions = new List<InteractiveSessionBreakdown>();

            // The visibility check runs before any connection is read, so a key the delegated
            // admin cannot see returns an empty list.
            if (Obrotro.Monitor.Repository.Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Sessions).Where(s => s.SessionKey == sessionKey).FirstOrDefault() != null)
            {
                // Reconnects are dropped so only timings recorded on an initial connection feed
                // the breakdown.
                var connections =
                    Obrotro.Monitor.Repository.Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Connections)
                    .Where(c => c.SessionKey == sessionKey)
                    .Where(c => c.IsReconnect == false);

                // This is an inner join, so a connection with no LogOnMetrics row for its session
                // contributes nothing.
                var connectionsRaw =
                    from c in connections
                    join l in this.DatabaseContext.LogOnMetrics on c.SessionKey equals l.SessionKey
                    select new
                    {
                        // Only the timestamps the three steps need are projected, plus the session
                        // key used for the join.
                        c.GpoStartDate,
                        c.GpoEndDate,
                        c.LogOnScriptsStartDate,
                        c.LogOnScriptsEndDate,
                        c.InteractiveStartDate,
                        c.InteractiveEndDate,
                        c.ProfileLoadEndDate,
                        c.SessionKey,
                        l.UserInitStartDate,
                        l.UserInitEndDate
                    };

                // No ordering is applied, so if several initial connections or metric rows match,
                // the query does not fix which one is used.
                var metric = connectionsRaw.FirstOrDefault();

                // When the session passes the filter but has no first connection or no
                // LogOnMetrics row, metric is null and an empty result is returned.
                if (metric == null)
                {
                    return interactiveSessions.AsQueryable();
                }
                // Step 3 always ends at InteractiveEndDate but starts at the latest earlier phase
                // that was recorded: UserInitEndDate when both user-init dates exist, else
                // LogOnScriptsEndDate, else GpoEndDate, else ProfileLoadEndDate. For example, with
                // no user-init dates, scripts ending at 10:00:02.000 and interactive ending at
                // 10:00:05.500 give 3500 ms.
                var sessionItems = new InteractiveSessionBreakdown()
                {
                    SessionId = sessionKey,
                    Duration = DateHelper.findDiffMS(metric.InteractiveStartDate, metric.InteractiveEndDate),
                    StepItems = new List<InteractiveSesssionItem>()
                    {
                        // 1. Time from Connection to User initialization
                        new InteractiveSesssionItem()
                        {
                            // Step 1 adds the logon-script span to the GPO span, so scripts of
                            // 1200 ms and GPO of 800 ms give 2000 ms.
                            InteractiveSessionStep = (int)InteractiveSessionConstants.Step1,
                            Duration = DateHelper.findDiffMS(metric.LogOnScriptsStartDate, metric.LogOnScriptsEndDate) + DateHelper.findDiffMS(metric.GpoStartDate, metric.GpoEndDate)
                        },
                    
                        // 2. User Initialization
                        new InteractiveSesssionItem()
                        {
                            InteractiveSessionStep = (int)InteractiveSessionConstants.Step2,
                            Duration = DateHelper.findDiffMS(metric.UserInitStartDate, metric.UserInitEndDate)
                        },

                        // 3. From User Initialization to Interactive 
                        new InteractiveSesssionItem()
                        {
                            InteractiveSessionStep = (int)InteractiveSessionConstants.Step3,
                            Duration = 
                                  metric.UserInitEndDate != null && metric.UserInitStartDate !=null ?  DateHelper.findDiffMS(metric.UserInitEndDate, metric.InteractiveEndDate):
                                  metric.LogOnScriptsEndDate != null ?  DateHelper.findDiffMS(metric.LogOnScriptsEndDate, metric.InteractiveEndDate):
                                  metric.GpoEndDate != null ?  DateHelper.findDiffMS(metric.GpoEndDate, metric.InteractiveEndDate):
                                  DateHelper.findDiffMS(metric.ProfileLoadEndDate, metric.InteractiveEndDate)
                        },
                    }
                };

                interactiveSessions.Add(sessionItems);

            }

            // Reached with an empty list when the filtered session lookup found nothing.
            return interactiveSessions.AsQueryable();
        }

        /// <summary>
        /// Finds the user's most recent session and returns its averaged per-step logon durations
        /// tagged as the last-session breakdown type.
        /// </summary>
        public IQueryable<LogOnBreakdown> GetLastSessionLogOnBreakdown(string userSid, Guid desktopGroupUid, string machineSid)
        {
            var logonBreakDownsToReturn = new List<LogOnBreakdown>();
            // Newest start first, so the first match below is the latest session that is neither
            // terminated nor disconnected.
            var sessionOrderByDescending = 
                Obrotro.Monitor.Repository.Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Sessions)
                    .Where(s => s.User.Sid == userSid)
                    .Where(s => s.LifecycleState != (int)SessionLifecycleState.Terminated)
                    .Where(s => s.LifecycleState != (int)SessionLifecycleState.Disconnected)
                    .OrderByDescending(s => s.StartDate); 

            // A non-empty machineSid takes precedence and desktopGroupUid is then ignored; both
            // branches accept only machines with the Standard role.
            var mostRecentSession = !String.IsNullOrEmpty(machineSid)
                ? sessionOrderByDescending.FirstOrDefault(s => s.Machine.Sid == machineSid && s.Machine.MachineRole == (int)DesktopGroupRole.Standard)
                : sessionOrderByDescending.FirstOrDefault(s => s.Machine.DesktopGroup.Id == desktopGroupUid && s.Machine.MachineRole == (int)DesktopGroupRole.Standard);

            // The enum value is stored as a plain int in BreakdownType of the result.
            int lastSession = Convert.ToInt32(LogOnBreakdownType.LastSession, System.Globalization.CultureInfo.InvariantCulture);
          
            // With no qualifying session the returned list stays empty.
            if (mostRecentSession != null)
            {
                // Grouping on the single chosen session key yields at most one group, and every
                // step is an average over that group's initial connections. The nullable casts
                // make Average skip connections whose value is null and return null when all are
                // null; DbFunctions.DiffMilliseconds yields null when either date is null, so a
                // connection missing a step's dates is left out of that step. For example,
                // brokering durations of 300 and 500 ms average to 400 ms.
                var query =
                Obrotro.Monitor.Repository.Helpers.DelegatedAdminHelper.Filter(_delegatedAdminUser, this.DatabaseContext.Connections)
                    .Where(c => c.Session.SessionKey == mostRecentSession.SessionKey)
                    .Where(c => c.IsReconnect == false)
                    .GroupBy(c => c.Session.SessionKey)
                    .Select(g => new LogOnBreakdown
                {
                    BreakdownType = lastSession,
                    LogOnDate = g.Max(x => x.LogOnStartDate), // some connections could have LogOnStartDate booked to NULL
                    LogOnStepItems = new List<LogOnStepItem>()
                    {
                        // 0. Logon workflow time
                        new LogOnStepItem()
                        {
                            // LogOnDuration is read from the session, so every connection in the
                            // group carries the same value and the average equals it.
                            LogOnStep = (int)LogOnStepEnum.LogonWorkflow,
                            Duration = g.Average(conn => conn.Session.LogOnDuration)
                        },
                    
                        // 1. Broker
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.Broker,
                            Duration = g.Average(sd => (long?)sd.BrokeringDuration)
                        },

                        // 2. VM Start
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.VMStart,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.VMStartStartDate, sd.VMStartEndDate))
                        },
                    
                        // 3. HDX
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.HDX,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.HdxStartDate, sd.HdxEndDate))
                        },
                    
                        // 4. VDA.Authentication
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.Authenticaion,
                            Duration = g.Average(sd => (int?)sd.AuthenticationDuration)
                        },
                    
                        // 5. Logon scripts.GPO
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.GPO,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.GpoStartDate, sd.GpoEndDate))
                        },
                    
                        // 6. Logon scripts.Static
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.LogonScript,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.LogOnScriptsStartDate, sd.LogOnScriptsEndDate))
                        },
                    
                        // 7. Profile load
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.ProfileLoad,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.ProfileLoadStartDate, sd.ProfileLoadEndDate))
                        },
                    
                        // 8. Interactive
                        new LogOnStepItem()
                        {
                            LogOnStep = (int)LogOnStepEnum.Interactive,
                            Duration = g.Average(sd => (int?)DbFunctions.DiffMilliseconds(sd.InteractiveStartDate, sd.InteractiveEndDate))
                        }
                    }
                }).ToList();

                // The grouped query holds at most one item; if no connection matched,
                // FirstOrDefault gives null and that null is what gets added.
                logonBreakDownsToReturn.Add(query.FirstOrDefault());
            }

            // Holds either nothing or the single entry added above.
            return logonBreakDownsToReturn.AsQueryable();
        }
    }
}
