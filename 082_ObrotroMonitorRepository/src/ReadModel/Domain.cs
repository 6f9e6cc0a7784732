/*
 * Maps read-model rows to the result objects that SessionRepository hands back, copying fields one
 * to one with no computation. ToSessionInfo keeps five connected-session fields, and
 * ToLogOnDurationDetailsBreakdown copies the time and eight step durations of a sessions-breakdown
 * row.
 */
using Obrotro.Monitor.Repository.DataModel;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Converts the read model's rows into the objects that the session queries return.
    /// </summary>
    public static class Domain
    {
        /// <summary>
        /// session must not be null, because reading its members would throw a
        /// NullReferenceException.
        /// </summary>
        public static SessionInformation ToSessionInfo(ConnectedSession session)
        {
            return new SessionInformation
            {
                SessionKey = session.SessionKey,
                StartDate = session.StartDate,
                CurrentState = session.CurrentState,
                ClientIpAddress = session.ClientIpAddress,
                ConnectionType = session.ConnectionType
            };
        }

        /// <summary>
        /// The step values are copied unchanged, so whatever the row holds, null included, passes
        /// into the breakdown.
        /// </summary>
        public static SessionRepository.LogOnDurationDetailsBreakdown ToLogOnDurationDetailsBreakdown(SpGetSessionsBreakdown row)
        {
            return new SessionRepository.LogOnDurationDetailsBreakdown
            {
                Time = row.Time,
                Brokering = row.Brokering,
                VmStart = row.VmStart,
                Hdx = row.Hdx,
                Authentication = row.Authentication,
                Gpo = row.Gpo,
                LogonScripts = row.LogonScripts,
                ProfileLoad = row.ProfileLoad,
                Interactive = row.Interactive
            };
        }
    }
}
