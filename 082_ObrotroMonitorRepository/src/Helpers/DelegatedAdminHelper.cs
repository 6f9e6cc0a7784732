/*
 * Narrows Entity Framework queries over monitoring records to the desktop groups a delegated
 * administrator may see. Each Filter overload handles one entity type. It returns its source
 * untouched when no user is given or the user has full desktop-group access; otherwise it appends
 * a Where clause that keeps rows whose linked desktop group id appears in the user's Items
 * collection. Records reach their group by different routes: their own group reference, their
 * machine's group, their session's machine's group, a probe desktop's group, or any group of their
 * application. The class holds no state, and no overload runs a query: the database is read only
 * when the caller enumerates the returned IQueryable.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.InterService;
using System.Data.Entity;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Delegated admin helper.
    /// </summary>
    public static class DelegatedAdminHelper
    {
        /// <summary>
        /// Filter desktop group.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="desktopGroups">Desktop groups.</param>
        public static IQueryable<DesktopGroup> Filter(IUserObjects delegatedAdminUser, DbSet<DesktopGroup> desktopGroups)
        {
            // Starting from the unfiltered source means the bypass path hands back the set itself,
            // so a call with no user, or with full access, queries every desktop group.
            IQueryable<DesktopGroup> filteredOutput = desktopGroups;
            // The null test must come first because the second operand dereferences the user. A
            // non-null user must also carry a non-null DesktopGroups, or this line throws
            // NullReferenceException.
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Where only builds a deferred query and reads nothing here. Entity Framework
                // turns Contains over an in-memory id collection into a SQL IN list. With Items
                // [3, 7], only groups 3 and 7 come back; with an empty Items, no rows come back at
                // all.
                filteredOutput = desktopGroups.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Id));
            }

            // The return type is IQueryable, so callers can add ordering, paging or projection,
            // and these compose with this filter into one database query.
            return filteredOutput;
        }

        /// <summary>
        /// Filter session.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="sessions">User sessions.</param>
        public static IQueryable<Session> Filter(IUserObjects delegatedAdminUser, IQueryable<Session> sessions)
        {
            // This overload takes IQueryable rather than DbSet, so a session query the caller has
            // already narrowed (for example by time) can be passed in. A DbSet<Session> also binds
            // here through its IQueryable implementation.
            IQueryable<Session> filteredOutput = sessions;
            // FullAccess set to true skips the filter whatever Items contains, so Items is only
            // consulted for restricted users.
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Sessions are matched through their machine's group, so the translated query
                // follows Session to Machine to DesktopGroup. A session on a machine in group 5
                // survives only if 5 is in Items.
                filteredOutput = sessions.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            // When the filter applies, the result wraps the caller's query, so any conditions the
            // caller added earlier are kept alongside the group restriction.
            return filteredOutput;
        }

        /// <summary>
        /// Filter session activity summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="desktopGroupSummaries">Session activity summary.</param>
        public static IQueryable<SessionActivitySummary> Filter(IUserObjects delegatedAdminUser, DbSet<SessionActivitySummary> desktopGroupSummaries)
        {
            IQueryable<SessionActivitySummary> filteredOutput = desktopGroupSummaries;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Each summary row points straight at a group, so one navigation step decides
                // visibility. Duplicate ids in Items change nothing, because Contains only tests
                // membership.
                filteredOutput = desktopGroupSummaries.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter application instance.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="applicationInstances">Application instances.</param>
        public static IQueryable<ApplicationInstance> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationInstance> applicationInstances)
        {
            // Instances carry no group of their own here; visibility is decided through the
            // application they belong to.
            IQueryable<ApplicationInstance> filteredOutput = applicationInstances;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // An application can belong to several groups, and Any keeps the instance when at
                // least one of them is allowed. With Items [2] and application groups [1, 2], the
                // instance stays. An application linked to no groups is dropped for restricted
                // users.
                filteredOutput = applicationInstances.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }
            return filteredOutput;
        }

        /// <summary>
        /// Filter application instance summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="desktopGroupSummaries">Application instances summary.</param>
        public static IQueryable<ApplicationInstanceSummary> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationInstanceSummary> desktopGroupSummaries)
        {
            IQueryable<ApplicationInstanceSummary> filteredOutput = desktopGroupSummaries;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // The same at-least-one-group rule as for instances applies to the per-application
                // summary rows, through the summary's Application navigation.
                filteredOutput = desktopGroupSummaries.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter application.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="applications">Applications.</param>
        public static IQueryable<Application> Filter(IUserObjects delegatedAdminUser, DbSet<Application> applications)
        {
            IQueryable<Application> filteredOutput = applications;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // The application holds the group collection itself, so a single Any suffices. An
                // application shared between an allowed group and a hidden group stays visible.
                filteredOutput = applications.Where(x => x.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter probe desktop.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="desktops">Probe desktops.</param>
        public static IQueryable<ProbeDesktop> Filter(IUserObjects delegatedAdminUser, DbSet<ProbeDesktop> desktops)
        {
            IQueryable<ProbeDesktop> filteredOutput = desktops;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // The condition reads the probe desktop's own DesktopGroupId column rather than a
                // navigation, so no join is needed to decide visibility.
                filteredOutput = desktops.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroupId));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter connection failure log
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="connectionFailureLogs">Connection failure logs.</param>
        public static IQueryable<ConnectionFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<ConnectionFailureLog> connectionFailureLogs)
        {
            IQueryable<ConnectionFailureLog> filteredOutput = connectionFailureLogs;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Failure logs reach their group in three steps: session, then machine, then
                // group. Visibility follows the machine's group link as stored when the query
                // runs.
                filteredOutput = connectionFailureLogs.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter failure log summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="failureLogSummaries">Failure log summaries.</param>
        public static IQueryable<FailureLogSummary> Filter(IUserObjects delegatedAdminUser, DbSet<FailureLogSummary> failureLogSummaries)
        {
            IQueryable<FailureLogSummary> filteredOutput = failureLogSummaries;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Failure summaries reference their group directly, like the session activity and
                // OS summaries, so no machine or session join is involved.
                filteredOutput = failureLogSummaries.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter load index summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="loadIndexSummaries">Load index summaries.</param>
        public static IQueryable<LoadIndexSummary> Filter(IUserObjects delegatedAdminUser, DbSet<LoadIndexSummary> loadIndexSummaries)
        {
            IQueryable<LoadIndexSummary> filteredOutput = loadIndexSummaries;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Load index summaries are scoped by their machine's group, so a summary is
                // visible exactly when its machine's group id is in Items.
                filteredOutput = loadIndexSummaries.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter machine failure log.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="machineFailureLogs">Machine failure logs.</param>
        public static IQueryable<MachineFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<MachineFailureLog> machineFailureLogs)
        {
            IQueryable<MachineFailureLog> filteredOutput = machineFailureLogs;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Machine failure logs follow the machine's DesktopGroup link, so the check is
                // decided by whichever group that machine is linked to at query time.
                filteredOutput = machineFailureLogs.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter connections.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="connections">Connections.</param>
        public static IQueryable<Connection> Filter(IUserObjects delegatedAdminUser , DbSet<Connection> connections)
        {
            IQueryable<Connection> filteredOutput = connections;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Connections are matched through their session's machine, the same path the
                // connection failure log and auto-reconnect overloads use.
                filteredOutput = connections.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter application errors.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="applicationErrors">Application errors.</param>
        public static IQueryable<ApplicationError> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationError> applicationErrors)
        {
            IQueryable<ApplicationError> filteredOutput = applicationErrors;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Application errors are scoped by the machine they were recorded on, not by the
                // application's groups as probe logs are.
                filteredOutput = applicationErrors.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter application faults.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="applicationFaults">Application faults.</param>
        public static IQueryable<ApplicationFault> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationFault> applicationFaults)
        {
            IQueryable<ApplicationFault> filteredOutput = applicationFaults;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Faults use the same machine-based rule as errors, so an error and a fault from
                // the same machine are visible to the same users.
                filteredOutput = applicationFaults.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter load index.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="loadIndexes">Load Indexes.</param>
        public static IQueryable<LoadIndex> Filter(IUserObjects delegatedAdminUser , DbSet<LoadIndex> loadIndexes)
        {
            IQueryable<LoadIndex> filteredOutput = loadIndexes;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Raw load index rows and their summaries share the machine-based rule, so a user
                // who sees a summary also sees the rows from that machine.
                filteredOutput = loadIndexes.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter desktop OS summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="desktopOSummary">Desktop OS summary.</param>
        public static IQueryable<DesktopOSDesktopSummary> Filter(IUserObjects delegatedAdminUser, DbSet<DesktopOSDesktopSummary> desktopOSummary)
        {
            IQueryable<DesktopOSDesktopSummary> filteredOutput = desktopOSummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Desktop OS summaries carry a direct group reference; the translated query
                // compares that group's Id with the IN list built from Items.
                filteredOutput = desktopOSummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter server OS summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="serverOSummary">Server OS summary.</param>
        public static IQueryable<ServerOSDesktopSummary> Filter(IUserObjects delegatedAdminUser, DbSet<ServerOSDesktopSummary> serverOSummary)
        {
            IQueryable<ServerOSDesktopSummary> filteredOutput = serverOSummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Server OS summaries are filtered the same way as desktop OS summaries, through
                // their own DesktopGroup navigation.
                filteredOutput = serverOSummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter machines.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="machines">Machines.</param>
        public static IQueryable<Machine> Filter(IUserObjects delegatedAdminUser , DbSet<Machine> machines)
        {
            IQueryable<Machine> filteredOutput = machines;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // DesktopGroupId is nullable. Inside the translated query, .Value reads the column
                // directly, so a machine with no group yields a null that matches no id and is
                // left out for restricted users.
                filteredOutput = machines.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroupId.Value));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter resource utilization.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="resourceUtlization">Resource utilization.</param>
        public static IQueryable<ResourceUtilization> Filter(IUserObjects delegatedAdminUser , DbSet<ResourceUtilization> resourceUtlization)
        {
            IQueryable<ResourceUtilization> filteredOutput = resourceUtlization;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Resource utilization samples inherit visibility from their machine's group, so
                // one restriction covers every sample recorded on that machine.
                filteredOutput = resourceUtlization.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter resource utilization summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="resourceUtilizationSummary">Resource utilization summary.</param>
        public static IQueryable<ResourceUtilizationSummary> Filter(IUserObjects delegatedAdminUser , DbSet<ResourceUtilizationSummary> resourceUtilizationSummary)
        {
            IQueryable<ResourceUtilizationSummary> filteredOutput = resourceUtilizationSummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // The summary overload uses the same Machine to DesktopGroup path as the raw
                // utilization rows, keeping both views consistent for a given user.
                filteredOutput = resourceUtilizationSummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter process info.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="processInfo">Process info.</param>
        public static IQueryable<ProcessInfo> Filter(IUserObjects delegatedAdminUser, DbSet<ProcessInfo> processInfo)
        {
            IQueryable<ProcessInfo> filteredOutput = processInfo;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Process info rows are scoped by the machine they were gathered on. Without this
                // clause a restricted user would see processes on machines in groups outside
                // Items.
                filteredOutput = processInfo.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter process utilization.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="processUtlization">Process utilization.</param>
        public static IQueryable<ProcessUtilization> Filter(IUserObjects delegatedAdminUser , DbSet<ProcessUtilization> processUtlization)
        {
            IQueryable<ProcessUtilization> filteredOutput = processUtlization;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Process utilization follows the machine-based rule; the Items collection is read
                // through the captured user when the query is translated, not when this line runs.
                filteredOutput = processUtlization.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter process utilization minute summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="processUtilizationMinuteSummary">Process utilization minute summary</param>
        public static IQueryable<ProcessUtilizationMinuteSummary> Filter(IUserObjects delegatedAdminUser , DbSet<ProcessUtilizationMinuteSummary> processUtilizationMinuteSummary)
        {
            IQueryable<ProcessUtilizationMinuteSummary> filteredOutput = processUtilizationMinuteSummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Minute, hour and day process summaries each apply the identical machine-based
                // predicate, so a user sees the same set of machines at every granularity.
                filteredOutput = processUtilizationMinuteSummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter process utilization hour summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="processUtilizationHourSummary">Process utilization hour summary.</param>
        public static IQueryable<ProcessUtilizationHourSummary> Filter(IUserObjects delegatedAdminUser , DbSet<ProcessUtilizationHourSummary> processUtilizationHourSummary)
        {
            IQueryable<ProcessUtilizationHourSummary> filteredOutput = processUtilizationHourSummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Hour summaries repeat the minute-summary rule; if the rule changes, all three
                // granularities need the same change.
                filteredOutput = processUtilizationHourSummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter process utilization day summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="processUtilizationDaySummary">Process utilization day summary.</param>
        public static IQueryable<ProcessUtilizationDaySummary> Filter(IUserObjects delegatedAdminUser , DbSet<ProcessUtilizationDaySummary> processUtilizationDaySummary)
        {
            IQueryable<ProcessUtilizationDaySummary> filteredOutput = processUtilizationDaySummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Day summaries use the same Machine to DesktopGroup path; an empty Items list
                // leaves no day rows for a restricted user.
                filteredOutput = processUtilizationDaySummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter machine metric
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="machineMetric">Machine metric.</param>
        public static IQueryable<MachineMetric> Filter(IUserObjects delegatedAdminUser, DbSet<MachineMetric> machineMetric)
        {
            IQueryable<MachineMetric> filteredOutput = machineMetric;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Machine metrics are scoped by the machine they describe, through its
                // DesktopGroup navigation.
                filteredOutput = machineMetric.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter machine metric day summary
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="machineMetricDaySummary">Machine metric day summary.</param>
        public static IQueryable<MachineMetricDaySummary> Filter(IUserObjects delegatedAdminUser , DbSet<MachineMetricDaySummary> machineMetricDaySummary)
        {
            IQueryable<MachineMetricDaySummary> filteredOutput = machineMetricDaySummary;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Daily metric summaries follow the same machine-based rule as the raw metric
                // rows.
                filteredOutput = machineMetricDaySummary.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter probe logs
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="probeLogs">Probe logs.</param>
        public static IQueryable<ProbeLog> Filter(IUserObjects delegatedAdminUser, IQueryable<ProbeLog> probeLogs)
        {
            IQueryable<ProbeLog> filteredOutput = probeLogs;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // This IQueryable overload accepts an already composed probe log query. The rule
                // matches the application-based one: a log stays if its application belongs to at
                // least one allowed group.
                filteredOutput = probeLogs.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter probe logs desktop
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="probeLogsDesktop">Probe logs for desktop.</param>
        public static IQueryable<ProbeLogDesktop> Filter(IUserObjects delegatedAdminUser, IQueryable<ProbeLogDesktop> probeLogsDesktop)
        {
            IQueryable<ProbeLogDesktop> filteredOutput = probeLogsDesktop;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Desktop probe logs are matched through the probed desktop's DesktopGroupId, not
                // through an application, unlike the plain probe log overloads.
                filteredOutput = probeLogsDesktop.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Desktop.DesktopGroupId));
            }

            return filteredOutput;
        }


        /// <summary>
        /// Filter probe logs
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="probeLogs">Probe logs.</param>
        public static IQueryable<ProbeLog> Filter(IUserObjects delegatedAdminUser , DbSet<ProbeLog> probeLogs)
        {
            IQueryable<ProbeLog> filteredOutput = probeLogs;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // When the argument's static type is DbSet<ProbeLog>, C# picks this overload over
                // the IQueryable one because its parameter type is more specific. Both build the
                // same predicate, so a change to one must be copied to the other.
                filteredOutput = probeLogs.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter probe rule application.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="probeRuleApplications">Probe rule applications.</param>
        public static IQueryable<ProbeRuleApplication> Filter(IUserObjects delegatedAdminUser, DbSet<ProbeRuleApplication> probeRuleApplications)
        {
            IQueryable<ProbeRuleApplication> filteredOutput = probeRuleApplications;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Probe rules are visible when their application sits in any allowed group. With
                // Items [4] and application groups [1, 9], the rule is hidden.
                filteredOutput = probeRuleApplications.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter machine summary.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="machineSummaries">Machine summaries.</param>
        public static IQueryable<MachineSummary> Filter(IUserObjects delegatedAdminUser , DbSet<MachineSummary> machineSummaries)
        {
            IQueryable<MachineSummary> filteredOutput = machineSummaries;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Machine summaries use their own DesktopGroup reference rather than going through
                // the Machine entity, so no machine join is needed here.
                filteredOutput = machineSummaries.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return filteredOutput;
        }

        /// <summary>
        /// Filter session auto reconnect.
        /// </summary>
        /// <param name="delegatedAdminUser">Delegated admin user.</param>
        /// <param name="sessionAutoReconnects">Session auto reconnects.</param>
        public static IQueryable<SessionAutoReconnect> Filter(IUserObjects delegatedAdminUser , DbSet<SessionAutoReconnect> sessionAutoReconnects)
        {
            IQueryable<SessionAutoReconnect> filteredOutput = sessionAutoReconnects;
            if (delegatedAdminUser != null && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Auto-reconnect records take the session, machine and group path, so a reconnect
                // is visible exactly when its session would be visible through the Session
                // overload.
                filteredOutput = sessionAutoReconnects.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
            }

            // The user is never changed and no query runs here; the composed query reaches the
            // database only when the caller enumerates it.
            return filteredOutput;
        }
    }
}
