/*
 * Finds the most recent connection for a desktop group or for a machine, and computes an average
 * logon duration over a time window from session summary rows. Both lookups scope sessions through
 * DelegatedAdminHelper, drop sessions with no start date or in the ShutDown or Finished state, and
 * take the newest session by start date. They then take that session's newest connection by
 * created date and map it to a ConnectionDetail. GetAverageLogOnDurationLatest builds a window
 * that ends at the latest Collate task date and passes it to GetAverageLogOnDuration, which sums
 * logon counts and durations and divides one by the other.
 */
using System;
using System.Data.Entity;
using System.Linq;

using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V1;
using Obrotro.Monitor.Repository.V1.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Linq.Expressions;
using LifecycleStates = Obrotro.Monitor.Model.Enums.LifecycleState;
using Session = Obrotro.Monitor.Model.V1.Session;
using Connection = Obrotro.Monitor.Model.V1.Connection;

namespace Obrotro.Monitor.Repository.V1
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Retrieves the Last Desktop group connection
        /// </summary>
        /// <param name="desktopGroupId">Desktop group id</param>
        /// <returns>ConnectionDetail</returns>
        public ConnectionDetail GetLastDesktopGroupConnection(Guid desktopGroupId)
        {
            // The delegated-admin filter wraps the base set before any other condition, so only
            // sessions visible to _delegatedAdminUser are considered. Include eagerly loads
            // Connections with each session, so the ordering of connections below runs on the
            // loaded collection.
            var sessionEntity = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions
                .Include(s => s.Connections))
                .Where(session => session.Machine.DesktopGroup.Id == desktopGroupId)
                .Where(session => session.StartDate.HasValue)
                .Where(session => session.LifecycleState != (int)LifecycleStates.ShutDown)
                .Where(session => session.LifecycleState != (int)LifecycleStates.Finished)
                .OrderByDescending(session => session.StartDate.Value);

            ConnectionDetail connectionDetail = null;
            // FirstOrDefault runs the query and returns null when no session qualifies.
            Session session = sessionEntity.FirstOrDefault();
            if (session != null)
            {
                Connection connection = session.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();

                if (connection != null)
                {
                    connectionDetail = new ConnectionDetail();
                    connectionDetail.ClientIP = connection.ClientAddress;
                    // Only exit codes above 1 count as failed, so codes 0 and 1 are not failures.
                    // The raw code is still passed on as ConnectionFailureCode.
                    connectionDetail.Failed = session.ExitCode > 1;
                    connectionDetail.ConnectionDateTime = connection.EstablishmentDate;
                    connectionDetail.ConnectionFailureCode = session.ExitCode;
                    connectionDetail.SessionKey = session.SessionKey;
                }
            }

            // The result stays null when no session matches or when the newest session has no
            // connections.
            return connectionDetail;
        }

        /// <summary>
        /// Retrieves the Last machine connection
        /// </summary>
        /// <param name="machineSid">Machine identifier</param>
        /// <returns>ConnectionDetail</returns>
        public ConnectionDetail GetLastMachineConnection(string machineSid)
        {
            // This is the same lookup as the desktop group version, keyed by the machine's Sid
            // instead of its desktop group id.
            var sessionEntity = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions
                .Include(s => s.Connections))
                .Where(session => session.Machine.Sid == machineSid)
                .Where(session => session.StartDate.HasValue)
                .Where(session => session.LifecycleState != (int)LifecycleStates.ShutDown)
                .Where(session => session.LifecycleState != (int)LifecycleStates.Finished)
                .OrderByDescending(session => session.StartDate.Value);

            ConnectionDetail connectionDetail = null;
            Session session = sessionEntity.FirstOrDefault();
            if (session != null)
            {
                Connection connection = session.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();

                if (connection != null)
                {
                    connectionDetail = new ConnectionDetail();
                    connectionDetail.ClientIP = connection.ClientAddress;
                    connectionDetail.Failed = session.ExitCode > 1;
                    connectionDetail.ConnectionDateTime = connection.EstablishmentDate;
                    connectionDetail.ConnectionFailureCode = session.ExitCode;
                    connectionDetail.SessionKey = session.SessionKey;
                }
            }

            return connectionDetail;
        }

        /// <summary>
        /// Gets the average logon duration
        /// </summary>
        /// <param name="intervalLength">Interval length in minutes</param>
        /// <param name="numberOfIntervals">Number of Intervals</param>
        /// <returns>Returns average latest logon duration</returns>        
        public double GetAverageLogOnDurationLatest(int intervalLength, int numberOfIntervals)
        {
            var lastCollationDate = TrendHelper.GetLatestDateWithData(DatabaseContext.TaskLogs, DataManagementTask.Collate);
            TimeSpan intervalOffset;

            // A date no later than DateTime.MinValue means no collation data was found. The offset
            // then stays zero, because subtracting a positive TimeSpan from MinValue would throw.
            if (lastCollationDate > DateTime.MinValue)
            {
                // The window covers numberOfIntervals intervals, counting the one that ends at the
                // last collation. For example, intervalLength 5 and numberOfIntervals 12 give a
                // 55-minute offset. Zero or negative interval counts give no offset.
                intervalOffset = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                intervalOffset = TimeSpan.FromMinutes(0);
            }

            return GetAverageLogOnDuration((lastCollationDate - intervalOffset), lastCollationDate);
        }

        /// <summary>
        /// Gets the average logon duration
        /// </summary>
        /// <param name="startDate">Start Date</param>
        /// <param name="endDate">End Date</param>
        /// <returns>Returns average logon duration</returns>
        public double GetAverageLogOnDuration(DateTime startDate, DateTime? endDate)
        {
            ValidationHelper.ValidateStartEndDates(startDate, endDate);
            // The query bounds are adjusted with the 5-minute granularity, while the granularity
            // of the rows read is chosen separately from startDate.
            DateTime queryStartDate = TrendHelper.GetQueryStartDate(startDate, (int)ChartsGranularity.Granularity5Min);
            DateTime queryEndDate = TrendHelper.GetQueryEndDate(endDate, (int)ChartsGranularity.Granularity5Min);
            int granularity = TrendHelper.GetGranularity(startDate, DatabaseContext.VirtualSiteContext);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            var query = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                .Where(sessionSummary => sessionSummary.Granularity == granularity)
                .Where(sessionSummary => sessionSummary.TotalLogOnCount > 0)
                .Where(sessionSummary => sessionSummary.SummaryDate.Hour == hourToQuery || granularity < Granularity.GRANULARITY_DAY)
                .Where(sessionSummary => (sessionSummary.SummaryDate >= queryStartDate) && (sessionSummary.SummaryDate <= queryEndDate))
                .GroupBy(sessionSummary => 1)
                .Select(g => new
                {
                    TotalLogOnCount = g.Sum(x => x.TotalLogOnCount),
                    TotalLogOnDuration = g.Sum(y => (long)y.TotalLogOnDuration)
                });
                        
            // This runs the query. It returns null when no summary row matched.
            var sums = query.FirstOrDefault();

            // The method returns 0 when there are no rows or no logons.
            var avgLogonDuration = 0.00;
            if ((sums != null) && (sums.TotalLogOnCount > 0))
            {
                // This executes the query a second time. With a single group, the average is just
                // the total duration divided by the total count. For example, 90 over 3 logons
                // gives 30. Multiplying by 1.0 forces floating-point division.
                avgLogonDuration = query.Average(e => (e.TotalLogOnDuration * 1.0 / e.TotalLogOnCount) * 1.0);
            }
            return avgLogonDuration;
        }
    }
}
