using System.Linq;
using System.Data.Entity;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.InterService;

namespace Obrotro.Monitor.Repository.V1.Helpers
{
    /// <summary>
    /// Each overload narrows one kind of monitoring record to the desktop groups a delegated admin
    /// may see, by following its navigation path up to a desktop group Id.
    /// </summary>
    public static class DelegatedAdminHelper
    {
        /// <summary>
        /// Filter the desktop groups based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="desktopGroups"></param>
        /// <returns></returns>
        public static IQueryable<DesktopGroup> Filter(IUserObjects delegatedAdminUser, DbSet<DesktopGroup> desktopGroups)
        {
            // Filtering only adds a Where clause, so the query stays deferred and is translated to
            // SQL when enumerated.
            IQueryable<DesktopGroup> filteredQuery = desktopGroups;
            // A null user returns every row unfiltered.
            if (delegatedAdminUser != null)
            {
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Items is used inside the expression, so the Id list is turned into a SQL IN
                    // list; an empty list matches no rows.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Id));
                }
            }
           
            return filteredQuery;
        }

        /// <summary>
        /// Filters the sessions based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="sessions"></param>
        /// <returns></returns>
        public static IQueryable<Session> Filter(IUserObjects delegatedAdminUser, IQueryable<Session> sessions)
        {
            IQueryable<Session> filteredQuery = sessions;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Sessions whose machine has no desktop group compare a null Id and so never
                    // match; only full access shows them.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filters the desktop group summaries based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="desktopGroupSummaries"></param>
        /// <returns></returns>
        public static IQueryable<SessionActivitySummary> Filter(IUserObjects delegatedAdminUser, DbSet<SessionActivitySummary> desktopGroupSummaries)
        {
            IQueryable<SessionActivitySummary> filteredQuery = desktopGroupSummaries;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Summaries always have a desktop group because the mapping makes that link
                    // required.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filters the connection failure logs based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="connectionFailureLogs"></param>
        /// <returns></returns>
        public static IQueryable<ConnectionFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<ConnectionFailureLog> connectionFailureLogs)
        {
            IQueryable<ConnectionFailureLog> filteredQuery = connectionFailureLogs;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // The path goes through session and machine; a log missing either link has no
                    // desktop group Id and is left out.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }
     
        /// <summary>
        /// Filters the failure log summaries based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="failureLogSummaries"></param>
        /// <returns></returns>
        public static IQueryable<FailureLogSummary> Filter(IUserObjects delegatedAdminUser, DbSet<FailureLogSummary> failureLogSummaries)
        {
            IQueryable<FailureLogSummary> filteredQuery = failureLogSummaries;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Only summaries whose desktop group Id is in Items stay in the result.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filters the load index summaries based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="loadIndexSummaries"></param>
        /// <returns></returns>
        public static IQueryable<LoadIndexSummary> Filter(IUserObjects delegatedAdminUser, DbSet<LoadIndexSummary> loadIndexSummaries)
        {
            IQueryable<LoadIndexSummary> filteredQuery = loadIndexSummaries;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Summaries reach their desktop group through their machine, so one with no
                    // machine or an unassigned machine is left out.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filters the machine failure logs based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="machineFailureLogs"></param>
        /// <returns></returns>
        public static IQueryable<MachineFailureLog> Filter(IUserObjects delegatedAdminUser, DbSet<MachineFailureLog> machineFailureLogs)
        {
            IQueryable<MachineFailureLog> filteredQuery = machineFailureLogs;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // A failure log is kept only when its machine belongs to a desktop group in
                    // Items.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filter the Connection based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">User</param>
        /// <param name="connections">all connections</param>
        /// <returns></returns>
        public static IQueryable<Connection> Filter(IUserObjects delegatedAdminUser, DbSet<Connection> connections)
        {
            // Unlike the other overloads, the summary here does not say that a null user skips
            // filtering, but the code behaves the same way.
            IQueryable<Connection> filteredQuery = connections;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Connections are scoped through their session's machine; a connection with no
                    // session or machine drops out.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Session.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }

        /// <summary>
        /// Filters the load indexes based on the scope of the delegated admin's account
        /// </summary>
        /// <param name="delegatedAdminUser">null to bypass filtering</param>
        /// <param name="loadIndexes"></param>
        /// <returns></returns>
        public static IQueryable<LoadIndex> Filter(IUserObjects delegatedAdminUser, DbSet<LoadIndex> loadIndexes)
        {
            IQueryable<LoadIndex> filteredQuery = loadIndexes;
            if (delegatedAdminUser != null)
            {
                //No need to filter if the user has full access for the DesktopGroup
                if (!delegatedAdminUser.DesktopGroups.FullAccess)
                {
                    // Load indexes are scoped through their machine's desktop group, as with load
                    // index summaries.
                    filteredQuery = filteredQuery.Where(x => delegatedAdminUser.DesktopGroups.Items.Contains(x.Machine.DesktopGroup.Id));
                }
            }

            return filteredQuery;
        }
    }
}
