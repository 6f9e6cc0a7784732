/*
 * Reads session data, always through DelegatedAdminHelper.Filter for the current delegated admin
 * user, to report the newest connection for a desktop group or a machine and an average logon
 * duration. Both last-connection methods build the same query: keep sessions with a start date
 * that are in neither terminated lifecycle state, take the one with the latest start, then take
 * its connection with the latest creation date. GetAverageLogOnDurationLatest finds the latest
 * date with summary data, builds a window ending there and passes it to GetAverageLogOnDuration,
 * which sums logon counts and durations from summary rows and divides.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.V2;
using Obrotro.Monitor.Repository.V2.Helpers;
using Obrotro.Monitor.Repository.VShared;
using System.Data.Entity;

namespace Obrotro.Monitor.Repository.V2
{
    public partial class SessionRepository : BaseRepository
    {
        /// <summary>
        /// Get the last desktop group connection.
        /// </summary>
        /// <param name="desktopGroupId">desktop group id</param>
        public ConnectionDetail GetLastDesktopGroupConnection(Guid desktopGroupId)
        {
            // Connections are included eagerly so the chosen session's connections are already
            // loaded when they are sorted below.
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions.Include(s => s.Connections)).Where(session => session.Machine.DesktopGroup.Id == desktopGroupId).Where(session => session.StartDate.HasValue).Where(session => session.LifecycleState != (int)LifecycleState.Terminated).Where(session => session.LifecycleState != (int)LifecycleState.TerminatedLogicaljob).OrderByDescending(session => session.StartDate.Value);

            ConnectionDetail lastConnectionDetail = null;
            // Running the query here returns only the session with the latest start date, or null
            // when none matches.
            var lastDesktopGroupSession = sessions.FirstOrDefault();

            if (lastDesktopGroupSession != null)
            {
                // The connection is picked by CreatedDate, while the time reported comes from its
                // EstablishmentDate.
                var lastConnection = lastDesktopGroupSession.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();

                if (lastConnection != null)
                {
                    lastConnectionDetail = new ConnectionDetail();
                    lastConnectionDetail.ClientIP = lastConnection.ClientAddress;
                    // Only exit codes above 1 count as failed, so 0 and 1 both report a successful
                    // connection.
                    lastConnectionDetail.Failed = (lastDesktopGroupSession.ExitCode > 1);
                    lastConnectionDetail.ConnectionDateTime = lastConnection.EstablishmentDate;
                    lastConnectionDetail.ConnectionFailureCode = lastDesktopGroupSession.ExitCode;
                    lastConnectionDetail.SessionKey = lastDesktopGroupSession.SessionKey;
                }
            }          
            // Null when no qualifying session exists or when that session has no connections.
            return lastConnectionDetail;
        }

        /// <summary>
        /// Get the last machine connection.
        /// </summary>
        /// <param name="machineSid">machine SID</param>
        public ConnectionDetail GetLastMachineConnection(string machineSid)
        {
            // Same query as the desktop group lookup, but matched on the machine Sid.
            var sessions = DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.Sessions.Include(s=>s.Connections)).Where(session => session.Machine.Sid == machineSid).Where(session => session.StartDate.HasValue).Where(session => session.LifecycleState != (int)LifecycleState.Terminated).Where(session => session.LifecycleState != (int)LifecycleState.TerminatedLogicaljob).OrderByDescending(session => session.StartDate.Value);

            ConnectionDetail lastConnectionDetail = null;
            var lastMachineSession = sessions.FirstOrDefault();

            if (lastMachineSession != null)
            {
                var lastConnection = lastMachineSession.Connections.OrderByDescending(x => x.CreatedDate).FirstOrDefault();

                if (lastConnection != null)
                {
                    lastConnectionDetail = new ConnectionDetail();
                    lastConnectionDetail.ClientIP = lastConnection.ClientAddress;
                    lastConnectionDetail.Failed = (lastMachineSession.ExitCode > 1);
                    lastConnectionDetail.ConnectionDateTime = lastConnection.EstablishmentDate;
                    lastConnectionDetail.ConnectionFailureCode = lastMachineSession.ExitCode;
                    lastConnectionDetail.SessionKey = lastMachineSession.SessionKey;
                }
            }                                        
            // Null under the same two conditions as the desktop group lookup.
            return lastConnectionDetail;
        }

        /// <summary>
        /// Get the Average Logon Duration over the latest intervals.
        /// </summary>
        /// <param name="intervalLength">interval length in minutes</param>
        /// <param name="numberOfIntervals">number of intervals</param>
        public double GetAverageLogOnDurationLatest(int intervalLength, int numberOfIntervals)
        {
            var latestDateTime = TrendHelper.GetLatestDateWithData(this.DatabaseContext.TaskLogs, DataManagementTask.SummaryDataManagement, this.DatabaseContext.VirtualSiteContext);

            TimeSpan intervalOffset;

            // DateTime.MinValue means no data was found, so the offset stays zero and the window
            // shrinks to a single point.
            if (latestDateTime > DateTime.MinValue)
            {
                // The window spans every interval but the one ending at the latest date; for
                // example, 60-minute intervals with 3 intervals give a 120-minute offset. A count
                // of zero or less gives no offset.
                intervalOffset = TimeSpan.FromMinutes(numberOfIntervals > 0 ? intervalLength * (numberOfIntervals - 1) : 0);
            }
            else
            {
                intervalOffset = TimeSpan.FromMinutes(0);
            }

            return GetAverageLogOnDuration(latestDateTime - intervalOffset, latestDateTime); 

        }

        /// <summary>
        /// Get the Average Logon Duration over a period.
        /// </summary>
        /// <param name="startDate">time period start date</param>
        /// <param name="endDate">time period end date</param>
        public double GetAverageLogOnDuration(DateTime startDate, DateTime? endDate)
        {
            // Validation runs before the dates are turned into query bounds and a granularity.
            ValidationHelper.ValidateStartEndDates(startDate, endDate);

            var queryStartDate = TrendHelper.GetQueryStartDate(startDate, 1);
            var queryEndDate = TrendHelper.GetQueryEndDate(endDate, 1);
            var granularity = TrendHelper.GetGranularity(startDate, this.DatabaseContext.VirtualSiteContext);
            int hourToQuery = TrendHelper.GetHourToQuery(startDate);

            var query = (from sessionSummary in DelegatedAdminHelper.Filter(_delegatedAdminUser, DatabaseContext.SessionActivitySummaries)
                         where sessionSummary.Granularity == granularity
                         where sessionSummary.TotalLogOnCount > 0
                         where (sessionSummary.SummaryDate.Hour == hourToQuery || granularity < (int)ActivitySummaryGranularity.Day)
                         where (sessionSummary.SummaryDate >= queryStartDate && sessionSummary.SummaryDate <= queryEndDate)
                         group sessionSummary by 1 into g
                         select new
                         {
                             TotalLogOnCount = g.Sum(x => x.TotalLogOnCount),
                             TotalLogOnDuration = g.Sum(y => (long)y.TotalLogOnDuration)
                         });

            // Null when no summary rows match.
            var groupValue = query.FirstOrDefault();
            var averageLogonDuration = 0d;
            if (groupValue != null && groupValue.TotalLogOnCount > 0)
            {
                // The query holds at most one group, so Average returns that group's ratio; 250
                // total duration over 10 logons gives 25. Multiplying by 1d keeps the division
                // from truncating.
                averageLogonDuration = (from @group in query
                                        select @group.TotalLogOnDuration * 1d / @group.TotalLogOnCount * 1d).Average();
            }

            // Returns 0 when no rows match or their logon count sums to zero.
            return averageLogonDuration;          
        }
    }
}
