using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Entity.V1;

namespace Obrotro.Monitor.Repository.V1
{
    /// <summary>
    /// The summary rows that the trend queries of this repository read: the rows of the period
    /// (an open end leaves that side unbounded) and, when given, of one desktop group.
    /// </summary>
    public partial class SessionRepository
    {
        private IQueryable<DesktopGroupConnection> BuildDesktopGroupedConnectionQuery(DateTime? dateParamStartTime, DateTime? dateParamEndTime, Guid? desktopGroupUid)
        {
            return DatabaseContext.DesktopGroupConnections
                .Where(c => (dateParamStartTime == null || c.Month >= dateParamStartTime) && (dateParamEndTime == null || c.Month <= dateParamEndTime))
                .Where(c => desktopGroupUid == null || c.DesktopGroup.Id == desktopGroupUid);
        }

        private IQueryable<DesktopGroupConcurrentSession> BuildDesktopGroupedConcurrentSessionQuery(DateTime? dateParamStartTime, DateTime? dateParamEndTime, Guid? desktopGroupUid)
        {
            return DatabaseContext.DesktopGroupConcurrentSessions
                .Where(c => (dateParamStartTime == null || c.Time >= dateParamStartTime) && (dateParamEndTime == null || c.Time <= dateParamEndTime))
                .Where(c => desktopGroupUid == null || c.DesktopGroup.Id == desktopGroupUid);
        }

        private IQueryable<DesktopGroupSession> BuildDesktopGroupedSessionQuery(DateTime? dateParamStartTime, DateTime? dateParamEndTime, Guid? desktopGroupUid)
        {
            return DatabaseContext.DesktopGroupSessions
                .Where(s => (dateParamStartTime == null || s.Month >= dateParamStartTime) && (dateParamEndTime == null || s.Month <= dateParamEndTime))
                .Where(s => desktopGroupUid == null || s.DesktopGroup.Id == desktopGroupUid);
        }

        /// <summary>
        /// The logons of the desktop groups (all when none is given) whose connection is in one of the states (all
        /// when none is given). The last argument is not read: every caller passes false.
        /// </summary>
        private IQueryable<LogonDurationItem> BuildLogonDurationItemQuery(IEnumerable<Guid> desktopGroupIds, IEnumerable<ConnectionState> statusIds, DateTime? dateParamStartTime, DateTime? dateParamEndTime, bool unused)
        {
            var groups = desktopGroupIds.ToList();
            var states = statusIds.Select(s => (int)s).ToList();
            return DatabaseContext.LogonDurationItems
                .Where(l => (dateParamStartTime == null || l.StartDate >= dateParamStartTime) && (dateParamEndTime == null || l.StartDate <= dateParamEndTime))
                .Where(l => groups.Count == 0 || groups.Contains(l.DesktopGroup.Id))
                .Where(l => states.Count == 0 || states.Contains(l.ConnectionState));
        }

        private IQueryable<ConnectionFailureSummary> BuildConnectionFailureSummaryQuery(DateTime? dateParamStartTime, DateTime? dateParamEndTime)
        {
            return DatabaseContext.ConnectionFailureSummaries
                .Where(f => (dateParamStartTime == null || (f.StartDate ?? f.CreatedDate) >= dateParamStartTime) && (dateParamEndTime == null || (f.StartDate ?? f.CreatedDate) <= dateParamEndTime));
        }
    }
}
