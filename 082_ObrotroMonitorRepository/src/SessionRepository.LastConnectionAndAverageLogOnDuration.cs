/*
 * Finds the most recent connection for a desktop group or a machine, and computes an average
 * log-on duration from session activity summaries. Both connection lookups filter sessions through
 * the delegated-admin filter, keep those with a start date whose lifecycle state is neither 2 nor
 * 3, take the newest by start date, then that session's newest connection. The latest-average
 * method builds a time window ending at the last date with auditing log reader data and passes it
 * to the date-range average.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using Obrotro.Monitor.Model;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.VShared;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using System.ServiceModel;

namespace Obrotro.Monitor.Repository
{
    public partial class SessionRepository : BaseRepository
    {
        public ConnectionDetail GetLastDesktopGroupConnection(Guid desktopGroupId)
        {
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions.Include<Session, IList<Connection>>((Session s) => s.Connections))
                .Where<Session>((Session session) => (session.Machine.DesktopGroup.Id == desktopGroupId))
                .Where<Session>((Session session) => (session.StartDate.HasValue))
                .Where<Session>((Session session) => (session.LifecycleState != 2))
                .Where<Session>((Session session) => (session.LifecycleState != 3))
                .OrderByDescending<Session, DateTime>((Session session) => session.StartDate.Value);
            ConnectionDetail connectionDetail = null;
            // The descending start-date order makes this the latest session, or null when nothing
            // matches.
            Session session1 = sessions.FirstOrDefault();
            if (session1 != null)
            {
                // Picks by CreatedDate but reports EstablishmentDate, so the chosen connection is
                // not necessarily the one established last.
                var connection = session1.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();
                if (connection != null)
                {
                    connectionDetail = new ConnectionDetail();
                    connectionDetail.ClientIP = connection.ClientAddress;
                    // Exit codes 0 and 1 both count as success; the raw code is still copied to
                    // ConnectionFailureCode.
                    connectionDetail.Failed = session1.ExitCode > 1;
                    connectionDetail.ConnectionDateTime = connection.EstablishmentDate;
                    connectionDetail.ConnectionFailureCode = session1.ExitCode;
                    connectionDetail.SessionKey = session1.SessionKey;
                }
            }
            // Null when no session matches or when the latest session has no connections; older
            // sessions are not tried.
            return connectionDetail;
        }

        public ConnectionDetail GetLastMachineConnection(string machineSid)
        {
            // Same query as the desktop group lookup, keyed by the machine's Sid instead.
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions.Include<Session, IList<Connection>>((Session s) => s.Connections))
                .Where<Session>((Session session) => (session.Machine.Sid == machineSid))
                .Where<Session>((Session session) => (session.StartDate.HasValue))
                .Where<Session>((Session session) => (session.LifecycleState != 2))
                .Where<Session>((Session session) => (session.LifecycleState != 3))
                .OrderByDescending<Session, DateTime>((Session session) => session.StartDate.Value);
            ConnectionDetail connectionDetail = null;
            Session session1 = sessions.FirstOrDefault();
            if (session1 != null)
            {
                var connection = session1.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();
                if (connection != null)
                {
                    connectionDetail = new ConnectionDetail();
                    connectionDetail.ClientIP = connection.ClientAddress;
                    connectionDetail.Failed = session1.ExitCode > 1;
                    connectionDetail.ConnectionDateTime = connection.EstablishmentDate;
                    connectionDetail.ConnectionFailureCode = session1.ExitCode;
                    connectionDetail.SessionKey = session1.SessionKey;
                }
            }
            return connectionDetail;
        }

        public double GetAverageLogOnDurationLatest(int intervalLength, int numberOfIntervals)
        {
            DateTime latestDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, Model.Enums.DataManagementTask.AuditingLogReader, DatabaseContext.VirtualSiteContext);
            TimeSpan offsetFromLatestDate;
            if (latestDate > DateTime.MinValue)
            {
                // One interval fewer than requested is subtracted, e.g. intervalLength 60 and
                // numberOfIntervals 24 give 60 * 23 = 1380 minutes; zero or negative counts give
                // no offset.
                offsetFromLatestDate = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                offsetFromLatestDate = TimeSpan.FromMinutes(0); //no offset from the latest date
            }
            DateTime startDate = latestDate - offsetFromLatestDate;
            return GetAverageLogOnDuration(startDate, latestDate);
        }

        public double GetAverageLogOnDuration(DateTime startDate, DateTime? endDate)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            DateTime summaryQueryStartDate = TrendHelper.GetQueryStartDate(startDate, GranularityType.Activity);
            DateTime summaryQueryEndDate = TrendHelper.GetQueryEndDate(endDate, GranularityType.Activity);

            // Granularity and the hour to match both come from the start date, not the end date.
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            int hour = TrendHelper.GetHourToQuery(startDate);

            var summaryQuery = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hour || granularity < Granularity.GRANULARITY_DAY)
                .Where(sessionSummary => sessionSummary.SummaryDate >= summaryQueryStartDate && sessionSummary.SummaryDate <= summaryQueryEndDate)
                .GroupBy(sessionSummary => 1) // We use a group by clause to avoid SQL expression tree and query generation issues in EF.
                .Select(g => new
                {
                    TotalLogOnCount = g.Sum(x => x.TotalLogOnCount),
                    TotalLogOnDuration = g.Sum(x => (long)x.TotalLogOnDuration)
                });
            // The grouping yields one row holding the totals, or null when no summary matches.
            var groupResult = summaryQuery.FirstOrDefault();
            double averageLogOnDuration = 0;
            // Checking the total count first avoids dividing by zero; the average then stays 0.
            if (groupResult != null && groupResult.TotalLogOnCount > 0)
            {
                // This runs the query again, and averaging a single group just yields total
                // duration over total count, a per-log-on weighted average: summaries of (2
                // log-ons, 20) and (1 log-on, 40) give 60 / 3 = 20, not 25.
                averageLogOnDuration = summaryQuery.Average(x => (x.TotalLogOnDuration * 1.0 / x.TotalLogOnCount * 1.0));
            }

            return averageLogOnDuration;
        }
    }
}
