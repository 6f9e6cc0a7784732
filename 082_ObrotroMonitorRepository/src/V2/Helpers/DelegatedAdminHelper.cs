/*
 * Restricts Entity Framework queries over monitoring data to the desktop groups a delegated
 * administrator may see. Every overload follows one pattern. It starts from the set as a
 * queryable. Only when a user object is given and its desktop-group access is not full does it add
 * a Where clause, which keeps rows whose related desktop group id appears in the user's Items. The
 * result is still an unexecuted query, so callers can add more clauses before it runs against the
 * database.
 */
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model.V2;
using System;
using System.Data.Entity;
using System.Linq;

namespace Obrotro.Monitor.Repository.V2.Helpers
{
    public static class DelegatedAdminHelper
    {
        /// <summary>
        /// A null user, or one with FullAccess, gets the whole set back unchanged. Otherwise a
        /// desktop group survives only if its own Id is listed: Items {2, 5} keeps groups 2 and 5
        /// and drops group 9.
        /// </summary>
        public static IQueryable<DesktopGroup> Filter(IUserObjects delegatedAdminUser, DbSet<DesktopGroup> desktopGroups)
        {
            var result = desktopGroups.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // The lambda captures the user object itself, so its Items are read when the query
                // is translated and run, not when Filter returns.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Id));
            }

            return result;
        }

        /// <summary>
        /// Unlike the other overloads this one accepts any IQueryable, so it can be chained after
        /// earlier Where clauses on sessions.
        /// </summary>
        public static IQueryable<Session> Filter(IUserObjects delegatedAdminUser, IQueryable<Session> sessions)
        {
            var result = sessions;

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // A session is matched through its machine's desktop group, two navigation steps
                // away.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<SessionActivitySummary> Filter(IUserObjects delegatedAdminUser, DbSet<SessionActivitySummary> desktopGroupSummaries)
        {
            var result = desktopGroupSummaries.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return result;
        }

        /// <summary>
        /// Application instances are matched through their application, which may belong to several
        /// desktop groups.
        /// </summary>
        public static IQueryable<ApplicationInstance> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationInstance> applicationInstances)
        {
            var result = applicationInstances.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Any keeps an instance when at least one of its application's groups is listed:
                // an application in groups 3 and 7 stays visible to a user whose Items hold only
                // 7.
                result = result.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return result;
        }

        public static IQueryable<ApplicationInstanceSummary> Filter(IUserObjects delegatedAdminUser, DbSet<ApplicationInstanceSummary> desktopGroupSummaries)
        {
            var result = desktopGroupSummaries.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                result = result.Where(x => x.Application.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return result;
        }

        public static IQueryable<Application> Filter(IUserObjects delegatedAdminUser, DbSet<Application> applications)
        {
            var result = applications.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // This is the same many-to-many test as for application instances, applied to the
                // application's own groups.
                result = result.Where(x => x.DesktopGroups.Any(y => delegatedAdminUser.DesktopGroups.Items.Contains(y.Id)));
            }

            return result;
        }

        public static IQueryable<ConnectionFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<ConnectionFailureLog> connectionFailureLogs)
        {
            var result = connectionFailureLogs.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Connection failure logs reach the desktop group via their session, then its
                // machine; connections further down use the same path.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<FailureLogSummary> Filter(IUserObjects delegatedAdminUser, DbSet<FailureLogSummary> failureLogSummaries)
        {
            var result = failureLogSummaries.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // These summaries carry their desktop group directly, so no machine step is
                // involved.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<LoadIndexSummary> Filter(IUserObjects delegatedAdminUser, DbSet<LoadIndexSummary> loadIndexSummaries)
        {
            var result = loadIndexSummaries.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Load index summaries and raw load indexes are tied to a machine, so they are
                // filtered by that machine's desktop group.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<MachineFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<MachineFailureLog> machineFailureLogs)
        {
            var result = machineFailureLogs.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<Connection> Filter(IUserObjects delegatedAdminUser, DbSet<Connection> connections)
        {
            var result = connections.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<LoadIndex> Filter(IUserObjects delegatedAdminUser, DbSet<LoadIndex> loadIndexes)
        {
            var result = loadIndexes.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
            }

            return result;
        }

        public static IQueryable<Machine> Filter(IUserObjects delegatedAdminUser, DbSet<Machine> machines)
        {
            var result = machines.AsQueryable();

            if ((delegatedAdminUser != null) && !delegatedAdminUser.DesktopGroups.FullAccess)
            {
                // Machines are compared on their DesktopGroupId column instead of navigating to
                // the desktop group entity.
                result = result.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroupId.Value));
            }

            return result;
        }
    }
}
