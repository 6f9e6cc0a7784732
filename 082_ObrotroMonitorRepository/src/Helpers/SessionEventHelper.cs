/*
 * Applies broker session events to the session, connection, user, machine and delivery group
 * entities tracked by a DatabaseContext, and forwards some of them as JSON payloads through
 * CasEventSenderHelper. Each Process method takes the context and one payload, finds or creates
 * the records through EventUploadHelper or direct lookups, then updates dates, connection state,
 * lifecycle state, exit codes and user links in place. No method here calls SaveChanges; only
 * ProcessBrokerSessionIdleTime writes to the database itself, through raw SQL. Most handlers
 * return 1 when the event was applied and 0 when it was discarded, while the idle-time handler
 * returns its key count. Failure paths go through CreateConnectionFailureLog, and many dates move
 * only when the event is earlier or later than the stored value, so events arriving out of order
 * still give consistent records.
 */
using System;
using System.Linq;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using System.Data.Entity;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.Model.VShared;
using Obrotro.Fma.Monitor.BrokerCodes;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Globalization;
using System.Text;
using Obrotro.Monitor.InterService;
using Newtonsoft.Json.Linq;

namespace Obrotro.Monitor.Repository.Helpers
{
    public static class SessionEventHelper
    {
        /// <summary>
        /// Anonymous sessions are linked to the one user that matches both this Sid and
        /// AnonUserName. The lookups for this pair never create that user, so when it is absent the
        /// session user ends up null.
        /// </summary>
        public const string AnonSid = "S-1-5-7";
        public const string AnonUserName = "ANONYMOUS LOGON";

        /// <summary>
        /// Table and column names spliced into the SQL text built by ProcessBrokerSessionIdleTime.
        /// The schema name is written inline in that method.
        /// </summary>
        private const string SessionName = "Session";
        private const string SessionKey = "SessionKey";
        private const string SessionIdleTime = "SessionIdleTime";
        private const string EndDate = "EndDate";
        private const string ModifiedDate = "ModifiedDate";

        /// <summary>
        /// Records a session start. It resolves the user, finds or creates the session by key and
        /// machine Sid, marks the session Active and fills a connection from the payload. The
        /// event-hub send runs after all entity updates, inside its own try, so a send failure is
        /// only logged and the method still returns 1.
        /// </summary>
        public static int ProcessSessionStart(DatabaseContext context, BrokerSessionStartPayload payload)
        {
            DateTime eventDate = payload.EventTime;

            Session session = null;

            User user = null;
            if (!payload.IsAnonymous)
            {
                // The true argument and the four untrusted name fields go to FindOrCreateUser,
                // which decides how they merge with an existing user.
                user = EventUploadHelper.FindOrCreateUser(context, payload.UntrustedUserSid, eventDate, true, payload.UntrustedUserName, payload.UntrustedUserFullName, payload.UntrustedUserUpn, payload.UntrustedUserDomainName);
            }
            else
            {
                // Local is checked first so that a user added earlier in the same context, and not
                // yet saved, is found. The database query runs only when Local has no match.
                // Neither step creates the anonymous user.
                user = context.Users.Local.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName) ??
                        context.Users.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName);
            }

            // The session is looked up by payload key and machine Sid. The lines below overwrite
            // its state, start date, user and type, whether the session is new or existing.
            session = EventUploadHelper.FindOrCreateSession(context, payload.SessionKey, payload.MachineSid, eventDate);

            session.ConnectionState = (int)ConnectionState.Active;
            // StartDate is taken from payload.GetMinStartTime() rather than the event time. The
            // same value also seeds LogOnStartDate and BrokeringDate below, so all three agree.
            session.StartDate = payload.GetMinStartTime();

            // The foreign key and the navigation property are both set. When no user was resolved,
            // as when the anonymous user is missing, both are cleared.
            session.UserId = user?.Id;
            session.User = user;

            session.SessionType = payload.IsApp ? (int)SessionType.Application : (int)SessionType.Desktop;
            session.IsAnonymous = payload.IsAnonymous;

            // The predicate over existing connections tests only DisconnectDate.
            // FindOrCreateConnection uses it to decide how the session's existing connections are
            // treated.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, session, eventDate, sd => (sd.DisconnectDate != null));
            connection.ClientName = payload.ClientName;
            connection.ClientAddress = payload.ClientIPAddress;
            connection.ClientVersion = payload.ClientVersion;
            connection.ClientPlatform = payload.ClientPlatform;
            connection.ConnectedViaIPAddress = payload.ConnectedViaIPAddress;
            connection.LaunchedViaIPAddress = payload.LaunchedViaIPAddress;
            // A session start always records a first connection, never a reconnect.
            connection.IsReconnect = false;
            connection.IsSecureIca = payload.IsSecureIca;
            connection.Protocol = payload.Protocol;
            connection.LogOnStartDate = payload.GetMinStartTime();
            connection.LogOnEndDate = eventDate;
            connection.VMStartStartDate = payload.VdaPowerOnTime;
            connection.VMStartEndDate = payload.VdaPoweredOnTime;

            // For non-brokered launches, BrokeringDate and BrokeringDuration keep whatever values
            // the connection already had.
            if (!payload.IsNonBrokered)
            {
                connection.BrokeringDate = payload.GetMinStartTime();
                if (payload.VdaSelectedTime != null)
                {
                    // The duration is the gap in milliseconds from the minimum start time to VDA
                    // selection. For example, a start of 10:00:00.000 and a selection of
                    // 10:00:02.500 give 2500. The cast to long drops fractions of a millisecond.
                    connection.BrokeringDuration = (long)(((DateTime)payload.VdaSelectedTime) - payload.GetMinStartTime()).TotalMilliseconds;
                    // A negative gap, where selection is stamped before the start time, is stored
                    // as null rather than as a negative duration.
                    connection.BrokeringDuration = ((connection.BrokeringDuration >= 0) ? connection.BrokeringDuration : null);
                }
            }
            connection.EstablishmentDate = eventDate;
            connection.ServerSessionValidateDate = payload.ValidateSessionTime;

            try
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending SessionStart opEvent data to CAS ");
                // The outgoing payload is built only when the performance analytics feature check
                // passes for this virtual site.
                if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    Machine machine = session.Machine;
                    // The site id and name come from the virtual site context cast to
                    // IVirtualSiteFeatureCheck, in the same way as in the other senders below.
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    // Connection dates use the round-trip "o" format with invariant culture, and
                    // null dates become empty strings. EventTime alone uses the sortable "s"
                    // format without fractions, and it is taken from the session start date, not
                    // from the event time.
                    SessionStartPayload sessionStartPayload = new SessionStartPayload
                    {
                        SiteId = siteId,
                        SiteName = siteName,
                        SessionType = session.SessionType,
                        SessionKey = session.SessionKey.ToString(),
                        SessionSupport = ((int)machine.DesktopGroup?.SessionSupport),
                        UserId = session.User?.Sid,
                        UserName = session.User?.UserName,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup?.Name,
                        IsReconnect = connection.IsReconnect,
                        ClientName = connection.ClientName,
                        ClientAddress = connection.ClientAddress,
                        ClientVersion = connection.ClientVersion,
                        ClientPlatform = connection.ClientPlatform,
                        ConnectedViaIPAddress = connection.ConnectedViaIPAddress,
                        LaunchedViaIPAddress = connection.LaunchedViaIPAddress,
                        LaunchedViaHostName = connection.LaunchedViaHostName,
                        IsSecureIca = connection.IsSecureIca,
                        Protocol = connection.Protocol,
                        LogOnStartDate = (connection.LogOnStartDate != null) ? ((DateTime)connection.LogOnStartDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        LogOnEndDate = (connection.LogOnEndDate != null) ? ((DateTime)connection.LogOnEndDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        VMStartStartDate = (connection.VMStartStartDate != null) ? ((DateTime)connection.VMStartStartDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        VMStartEndDate = (connection.VMStartEndDate != null) ? ((DateTime)connection.VMStartEndDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        BrokeringDate = (connection.BrokeringDate != null) ? ((DateTime)connection.BrokeringDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        BrokeringDuration = connection.BrokeringDuration,
                        EstablishmentDate = (connection.EstablishmentDate != null) ? ((DateTime)connection.EstablishmentDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        ServerSessionValidateDate = (connection.ServerSessionValidateDate != null) ? ((DateTime)connection.ServerSessionValidateDate).ToString("o", CultureInfo.InvariantCulture) : "",
                        EventTime = ((session.StartDate != null) ? ((DateTime)session.StartDate).ToString("s", CultureInfo.InvariantCulture) : "")
                    };
                    SessionStartPayload action = sessionStartPayload;
                    // The payload is serialized with JObject.FromObject and tagged SessionStart
                    // for the event hub.
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.SessionStart, JObject.FromObject(action));
                }
            }
            catch (Exception ex)
            {
                // Any exception raised while building or sending the payload ends here. It is
                // logged with the session key, and the entity changes above stay in place.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send SessionStart payloads to EventHub for session: {0}. Error Details : {1}.", payload.SessionKey, ex.ToString());
            }

            // The method returns 1 on every path, whether or not the send ran or succeeded.
            return 1;
        }

        /// <summary>
        /// Records a start that failed. It needs a delivery group id, or a machine Sid resolving to
        /// a VDA machine that has a group; otherwise it logs and returns 0. The connection and
        /// session are then found by key against the real machine Sid or a stub Sid built from the
        /// group id. The session is marked Terminated with start and end both at the event time,
        /// and a failure log is written.
        /// </summary>
        public static int ProcessSessionStartFailed(DatabaseContext context, BrokerSessionStartFailedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("ProcessSessionStartFailed: DesktopGroupId: '{0}', SessionKey '{1}'", payload.DesktopGroupId, payload.SessionKey);

            // An empty group id is accepted only when the machine Sid resolves to a VDA machine
            // that already has a delivery group. The stub Sid below is still built from the empty
            // id, but it goes unused because MachineSid is then non-empty.
            if (payload.DesktopGroupId == Guid.Empty)
            {
                Machine machine;
                if (!string.IsNullOrEmpty(payload.MachineSid))
                {
                    // Only machines with the Vda role count. The lookup checks Local before the
                    // database, as the user lookups do.
                    machine = context.Machines.Local.FirstOrDefault(m => m.Sid == payload.MachineSid && m.MachineRole == (int)MachineRole.Vda)
                           ?? context.Machines.FirstOrDefault(m => m.Sid == payload.MachineSid && m.MachineRole == (int)MachineRole.Vda);
                    if (machine == null || machine.DesktopGroup == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(
                            "Process failed for payload BrokerSessionStartFailed: DesktopGroupId is Empty or machine or machine.DestkopGroup is null for SessionKey: '{0}', MachineSid: '{1}', DesktopGroupId: '{2}",
                            payload.SessionKey, payload.MachineSid, payload.DesktopGroupId);
                        // Returning 0 tells the caller the event was discarded without any entity
                        // change.
                        return 0;
                    }
                }
                else
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(
                       "Process failed for payload BrokerSessionStartFailed: machineSid is empty for SessionKey: '{0}'",payload.SessionKey);
                        return 0;
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg(
                        "Process payload BrokerSessionStartFailed: DesktopGroupId: '{0}', MachineSid: '{1}', SessionKey '{2}'",
                        payload.DesktopGroupId, payload.MachineSid, payload.SessionKey);

            DateTime eventDate = payload.EventTime;

            User user = null;
            if (!payload.IsAnonymous)
            {
                // In a non-anonymous payload with an empty BrokeringUserSid, user stays null, and
                // the session user is then set to null below.
                if (!string.IsNullOrEmpty(payload.BrokeringUserSid))
                {
                    // Find the user or create it
                    user = context.Users.Local.FirstOrDefault(u => u.Sid == payload.BrokeringUserSid)
                           ?? context.Users.FirstOrDefault(u => u.Sid == payload.BrokeringUserSid);

                    // Both parts default to empty and stay empty unless the backslash split below
                    // succeeds.
                    string payloadBrkDomain = string.Empty;
                    string payloadBrkUserName = string.Empty;
                    // Expecting user name in format: domain\username
                    int indexOfSlash = payload.BrokeringUserName.IndexOf('\\');
                    if (indexOfSlash != -1)
                    {
                        payloadBrkDomain = payload.BrokeringUserName.Substring(0, indexOfSlash);
                        payloadBrkUserName = payload.BrokeringUserName.Substring(indexOfSlash + 1);
                    }
                    else
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr(
                            "Process payload error for BrokerSessionStartFailed: Unable to parse User and Domain from BrokeringUserName '{0}'",
                            payload.BrokeringUserName);
                    }
                    // A new user takes the parsed parts even when they are empty, and CreatedDate
                    // and ModifiedDate are both set to the event time.
                    if (user == null)
                    {
                        user = context.Users.Create();
                        user.UserName = payloadBrkUserName;
                        user.FullName = payload.BrokeringUserFullName;
                        user.Domain = payloadBrkDomain;
                        user.Sid = payload.BrokeringUserSid;
                        user.Upn = payload.BrokeringUpn;
                        user.CreatedDate = eventDate;
                        user.ModifiedDate = eventDate;
                        // The entity returned by Add is kept as the user linked to the session
                        // below.
                        user = context.Users.Add(user);
                    }
                    else
                    {
                        // For an existing user, each field is replaced only by a non-empty value,
                        // so a failed name parse does not wipe the stored names. ModifiedDate
                        // always moves to the event time.
                        user.UserName = string.IsNullOrEmpty(payloadBrkUserName) ? user.UserName : payloadBrkUserName;
                        user.FullName = string.IsNullOrEmpty(payload.BrokeringUserFullName) ? user.FullName : payload.BrokeringUserFullName;
                        user.Domain = string.IsNullOrEmpty(payloadBrkDomain) ? user.Domain : payloadBrkDomain;
                        user.Upn = string.IsNullOrEmpty(payload.BrokeringUpn) ? user.Upn : payload.BrokeringUpn;
                        user.ModifiedDate = eventDate;
                    }
                }
            }
            else
            {
                user = context.Users.Local.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName) ??
                        context.Users.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName);
            }

            // The stub Sid is the group id text followed by ":Machine", so a group id g gives
            // "g:Machine". It is used whenever the payload has no machine Sid.
            string stubMachineSid = payload.DesktopGroupId.ToString() + ":Machine";
            string machineSid;
            if (string.IsNullOrEmpty(payload.MachineSid))
            {
                machineSid = stubMachineSid;
            }
            else
            {
                machineSid = payload.MachineSid;
            }

            // This overload takes a session key and a machine Sid instead of a session. The lines
            // that follow dereference connection.Session.Machine, so they rely on this call giving
            // back a connection with both set.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, machineSid, eventDate, sd => (sd.DisconnectDate != null));

            // There's no machine record  to go up the hierarchy and find the DesktopGroupId so create the DesktopGroup from the payload
            if (connection.Session.Machine.DesktopGroup == null)
            {
                // The group is found or created from the payload group id, with null as the second
                // argument, and attached to the machine.
                DesktopGroup desktopGroup = EventUploadHelper.FindOrCreateGroup(context, payload.DesktopGroupId, null, eventDate);
                connection.Session.Machine.DesktopGroup = desktopGroup;
            }

            // If there was no MachineSid to start the Session then we have created a record where the Machine Sid is in the form DesktopGroupId:Machine.  We can now assign a lifecycle state "Stub" to it because there was no launch through the broker for this machine
            if (connection.Session.Machine.Sid == stubMachineSid)
            {
                // The stored enum is converted to its integer value with invariant culture, as are
                // the other enum fields in this file.
                connection.Session.Machine.LifecycleState = Convert.ToInt32(LifecycleState.Stub, CultureInfo.InvariantCulture);
            }

            // The session lifecycle is set to Stub even when a real machine Sid was given. Only
            // the machine's Stub marking depends on the stub Sid match above.
            connection.Session.LifecycleState = Convert.ToInt32(LifecycleState.Stub, CultureInfo.InvariantCulture); 

            connection.ClientName = payload.ClientName;
            connection.ClientAddress = payload.ClientIPAddress;
            connection.ConnectedViaIPAddress = payload.ConnectedViaIPAddress;
            connection.LaunchedViaIPAddress = payload.LaunchedViaIPAddress;
            connection.IsReconnect = false;
            connection.IsSecureIca = payload.IsSecureIca;
            connection.Protocol = payload.Protocol;
            connection.LogOnStartDate = payload.GetMinStartTime();
            connection.LogOnEndDate = eventDate;
            // BrokeringDate only moves earlier. It is set when unset or later than this event, and
            // never for a non-brokered launch. For example, a stored 10:05 with an event at 10:02
            // becomes 10:02.
            if (connection.BrokeringDate == null || connection.BrokeringDate > eventDate)
            {
                if (!payload.IsNonBrokered)
                {
                    connection.BrokeringDate = eventDate;
                }
            }

            if (connection.Session == null)
            {
                connection.Session = EventUploadHelper.FindOrCreateSession(context, payload.SessionKey, machineSid, eventDate);
            }

            Session session = connection.Session;

            // A failed start becomes a zero-length, terminated session: StartDate, EndDate and
            // ConnectionStateChangeDate all equal the event time.
            session.ConnectionState = (int)ConnectionState.Terminated;
            session.ConnectionStateChangeDate = eventDate;
            session.StartDate = eventDate;
            session.EndDate = eventDate;
            // The user set here can be null when the anonymous user is missing or the brokering
            // Sid is empty.
            session.User = user;

            session.SessionType = payload.IsApp ? (int)SessionType.Application : (int)SessionType.Desktop;
            session.IsAnonymous = payload.IsAnonymous;

            SessionFailureCode failureReason = payload.FailureReason;
            // NoDesktopAvailable is refined: without a machine Sid it becomes NoMachineAvailable,
            // and with one it becomes MachineNotFunctional. Other reasons pass through unchanged.
            // ProcessBrokerLaunchResourceFailed applies the same mapping.
            if (failureReason == SessionFailureCode.NoDesktopAvailable)
            {
                if (string.IsNullOrEmpty(payload.MachineSid))
                {
                    failureReason = SessionFailureCode.NoMachineAvailable;
                }
                else
                {
                    failureReason = SessionFailureCode.MachineNotFunctional;
                }
            }

            connection.Session.ExitCode = Convert.ToInt32(failureReason, CultureInfo.InvariantCulture);

            // The failure log gets the refined reason, the same value just stored as ExitCode.
            CreateConnectionFailureLog(context, connection, payload.EventTime, failureReason);

            return 1;
        }

        /// <summary>
        /// Records a broker launch. When the connection found has started logon before this event
        /// but is neither validated nor disconnected, the launch counts as part of that attempt: an
        /// ended session is reopened and the method returns 0. Otherwise it clears any earlier
        /// failure, resets the exit code, stamps brokering data and start date, and sets the user.
        /// </summary>
        public static int ProcessBrokerLaunchResource(DatabaseContext context, BrokerLaunchResourcePayload payload)
        {
            DateTime eventTime = payload.EventTime;

            // The predicate selects connections with no disconnect code and no validation, or
            // validated connections created after this event. FindOrCreateConnection decides with
            // it which connection the launch belongs to.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, payload.MachineSid, eventTime, (sd)=>(sd.DisconnectCode == null && sd.ServerSessionValidateDate == null)||(sd.ServerSessionValidateDate !=null && eventTime < sd.CreatedDate));
            // All four conditions must hold: not validated, not disconnected, and logon already
            // started before this event. A null LogOnStartDate fails the test, so the full launch
            // update runs.
            if (connection.ServerSessionValidateDate == null && connection.DisconnectDate == null && connection.LogOnStartDate != null && connection.LogOnStartDate < payload.EventTime)
            {
                if (connection.Session.EndDate != null)
                {
                    connection.Session.EndDate = null;
                    // A reconnect keeps the session's connection state; only a fresh launch marks
                    // it Pending with the event time.
                    if (!payload.IsReconnect)
                    {
                        connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Pending, CultureInfo.InvariantCulture);
                        connection.Session.ConnectionStateChangeDate = eventTime;
                    }
                }
                // Returns 0 even when EndDate was just cleared, so the caller is told nothing was
                // applied although the session may have changed.
                return 0;
            }
            if (connection.Session.FailureDate != null)
            {
                // previous failure was cleared out; load value for reference relationship to avoid exception
                connection.Session.FailureDate = null;
                // An entity in Added state has no stored row to load from, so only sessions that
                // already exist load the Failure reference before it is cleared.
                if (context.Entry(connection.Session).State != EntityState.Added)
                {
                    context.Entry(connection.Session).Reference(s => s.Failure).Load();
                }
                connection.Session.Failure = null;
            }
            // The exit code is reset to None, because a new launch replaces any earlier failed
            // outcome.
            connection.Session.ExitCode = Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture);
            // StartDate only moves earlier or fills a null. For example, a stored 10:05 with a
            // launch at 10:02 becomes 10:02, while a stored 10:01 stays.
            if ((connection.Session.StartDate != null && connection.Session.StartDate > eventTime) || connection.Session.StartDate == null)
            {
                connection.Session.StartDate = eventTime;
            }

            // LogOnStartDate is overwritten without a comparison, so the latest launch handled
            // defines the logon start.
            connection.LogOnStartDate = eventTime;

            connection.IsReconnect = payload.IsReconnect;
            // Empty payload addresses keep the stored values instead of blanking them.
            connection.ClientAddress = string.IsNullOrEmpty(payload.ClientIPAddress) ? connection.ClientAddress : payload.ClientIPAddress;
            connection.LaunchedViaIPAddress = string.IsNullOrEmpty(payload.LaunchedViaIPAddress) ? connection.LaunchedViaIPAddress : payload.LaunchedViaIPAddress;
            // The brokering duration comes straight from the payload, unlike ProcessSessionStart,
            // which derives it from two timestamps.
            connection.BrokeringDuration = payload.BrokeringTime;
            connection.BrokeringDate = eventTime;
            connection.Session.SessionType = payload.IsApp ? (int)SessionType.Application : (int)SessionType.Desktop;

            // The change date only moves forward. A null stored date makes the lifted comparison
            // false, so it stays null.
            if(connection.Session.ConnectionStateChangeDate < eventTime)
            {
                connection.Session.ConnectionStateChangeDate = eventTime;
            }
            connection.Session.IsAnonymous = payload.IsAnonymous;
            if (!payload.IsAnonymous)
            {
                // FindOrCreateUser gets false here, where ProcessSessionStart passes true, along
                // with the brokering name fields. How the flag is used is decided there.
                User user = EventUploadHelper.FindOrCreateUser(context, payload.BrokeringUserSid, payload.EventTime, false, payload.BrokeringUserName, payload.BrokeringUserFullName, payload.BrokeringUpn, payload.BrokeringDomainName);
                connection.Session.User = user;
            }
            else
            {
                // The anonymous user is looked up and never created, so the session user can
                // become null.
                User anonUser = context.Users.Local.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName) ??
                                context.Users.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName);
                connection.Session.User = anonUser;
            }

            return 1;
        }

        /// <summary>
        /// Records a failed launch. Events with no failure code or no group id are ignored. The
        /// connection is found or created against the payload machine Sid or the group's stub Sid,
        /// using a generated session key when none is supplied. The session is closed as Terminated
        /// at the event time, given a refined exit code, and logged as a failure.
        /// </summary>
        public static int ProcessBrokerLaunchResourceFailed(DatabaseContext context, BrokerLaunchResourceFailedPayload payload)
        {
            // Either a None failure code or an empty group id makes the payload unusable, and it
            // is discarded with 0.
            if (payload.FailureReason == SessionFailureCode.None || payload.DesktopGroupId == Guid.Empty) //ignore invalid payloads.
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("SessionFailureCode and/or DesktopGroup Id missing from BrokerLaunchResourceFailed event for Machine: '{0}' and DesktopGroup: '{1}'.", payload.MachineSid, payload.DesktopGroupId);
                return 0;
            }
            DateTime eventTime = payload.EventTime;

            // The Session Start Failed event does not include the Session Key because there is no session
            // We want to retroactively  create a session record through the Machine back to the DG.  To do this we take the DG ID and append
            // ":Machine" and set this as the Machine Sid.  Not a random value just in case a Launch event comes in late! 
            string stubMachineSid = payload.DesktopGroupId.ToString() + ":Machine";
            string machineSid = stubMachineSid;

            if (!string.IsNullOrEmpty(payload.MachineSid))
            {
                machineSid = payload.MachineSid;
            }
            // Without a session key a fresh Guid is generated, so each such failure gets its own
            // session. That session is then marked Stub rather than Active below.
            Guid sessionKey = payload.SessionKey == Guid.Empty ? Guid.NewGuid() : payload.SessionKey;
            // The predicate matches connections whose session changed state after this event, or
            // before it while the connection is neither validated nor disconnected. A null change
            // date fails both comparisons.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, sessionKey, machineSid, eventTime, sd => sd.Session.ConnectionStateChangeDate > eventTime ||(sd.Session.ConnectionStateChangeDate < eventTime && sd.ServerSessionValidateDate == null && sd.DisconnectDate == null));

            connection.ClientAddress = string.IsNullOrEmpty(payload.ClientIPAddress) ? connection.ClientAddress : payload.ClientIPAddress;
            connection.LaunchedViaIPAddress = string.IsNullOrEmpty(payload.LaunchedViaIPAddress) ? connection.LaunchedViaIPAddress : payload.LaunchedViaIPAddress;
            connection.LogOnStartDate = eventTime;
            connection.BrokeringDuration = payload.BrokeringTime;
            connection.BrokeringDate = eventTime;

            // make sure load does not cause exception
            if (context.Entry(connection).State != EntityState.Added)
            {
                context.Entry(connection).Reference(c => c.Session).Load();
            }

            // There's no machine record yet so we need to go up the hierarchy and make sure we attach the right Desktop Group ID to the nested structure. 
            if (connection.Session.Machine != null)
            {
                if (connection.Session.Machine.DesktopGroup == null)
                {
                    DesktopGroup desktopGroup = EventUploadHelper.FindOrCreateGroup(context, payload.DesktopGroupId, null, eventTime);
                    connection.Session.Machine.DesktopGroup = desktopGroup;
                }
                // If there was no MachineSid to start the Session then we have created a record where the Machine Sid is in the form DesktopGroupId:Machine.  We can now assign a lifecycle state "Stub" to it because there was no launch through the broker for this machine
                if (connection.Session.Machine.Sid == stubMachineSid)
                {
                    connection.Session.Machine.LifecycleState = Convert.ToInt32(LifecycleState.Stub, CultureInfo.InvariantCulture);
                }
                
            }

            // StartDate moves earlier or fills a null. When it is null, the first comparison is
            // false and the null test sets it.
            if (connection.Session.StartDate > eventTime || connection.Session.StartDate == null)
            {
                connection.Session.StartDate = eventTime;
            }
            connection.Session.EndDate = eventTime;
            connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Terminated, CultureInfo.InvariantCulture);
            connection.Session.ConnectionStateChangeDate = eventTime;
            // A generated key (payload key empty) gives a Stub session; a real key keeps the
            // session Active in lifecycle terms, even though its connection state is Terminated.
            connection.Session.LifecycleState = payload.SessionKey == Guid.Empty ? Convert.ToInt32(LifecycleState.Stub, CultureInfo.InvariantCulture) : Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture); 

            // The session type is forced to Application, whatever the launched resource was.
            connection.Session.SessionType =  (int)SessionType.Application;

            if (!payload.IsAnonymous)
            {
                // A named user is found or created with the brokering fields and replaces any user
                // the session had.
                User user = EventUploadHelper.FindOrCreateUser(context, payload.BrokeringUserSid, payload.EventTime, true, payload.BrokeringUserName, payload.BrokeringUserFullName, payload.BrokeringUpn, payload.BrokeringDomainName);
                connection.Session.User = user;
            }
            else
            {
                // IsAnonymous is written only in this branch, so a named failure leaves the stored
                // flag as it was.
                connection.Session.IsAnonymous = payload.IsAnonymous;
                // An anonymous failure keeps an existing session user and only looks up the
                // anonymous user when none is set.
                if (connection.Session.User == null)
                {
                    User anonUser = context.Users.Local.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName) ??
                                    context.Users.FirstOrDefault(u => u.Sid == AnonSid && u.UserName == AnonUserName);
                    connection.Session.User = anonUser;
                }
            }

            SessionFailureCode failureReason = payload.FailureReason;
            if (failureReason == SessionFailureCode.NoDesktopAvailable)
            {
                if (String.IsNullOrEmpty(payload.MachineSid))
                {
                    failureReason = SessionFailureCode.NoMachineAvailable;
                }
                else
                {
                    failureReason = SessionFailureCode.MachineNotFunctional;
                }
            }
            // The refined reason is stored as ExitCode and passed to the failure log.
            connection.Session.ExitCode = Convert.ToInt32(failureReason, CultureInfo.InvariantCulture);
            CreateConnectionFailureLog(context, connection, payload.EventTime, failureReason);

            return 1;
        }

        /// <summary>
        /// Applies the server-side validation result. On success it fills missing logon and
        /// brokering dates, stamps the validation date, reopens the session and clears any earlier
        /// failure. On failure it closes the session as Terminated with the payload reason and
        /// writes a failure log. It always returns 1.
        /// </summary>
        public static int ProcessBrokerSessionValidated(DatabaseContext context, BrokerSessionValidatedPayload payload)
        {
            DateTime eventTime = payload.EventTime;

            // This uses the same connection predicate as ProcessBrokerLaunchResourceFailed: a
            // state change after the event, or an earlier change on a connection that is neither
            // validated nor disconnected.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, payload.MachineSid, payload.EventTime, sd => sd.Session.ConnectionStateChangeDate > eventTime ||(sd.Session.ConnectionStateChangeDate < eventTime && sd.ServerSessionValidateDate == null && sd.DisconnectDate == null));

            if (connection.Session.StartDate > eventTime || connection.Session.StartDate == null)
            {
                connection.Session.StartDate = eventTime;
            }

            if (payload.FailureReason == SessionFailureCode.None)
            {
                // LogOnStartDate is filled only when missing, so an earlier launch time is kept.
                if (connection.LogOnStartDate == null)
                {
                    connection.LogOnStartDate = eventTime;
                }
                // BrokeringDate only moves earlier, and never for a non-brokered session.
                if (connection.BrokeringDate == null || connection.BrokeringDate > eventTime)
                {
                    if (!payload.IsNonBrokered)
                    {
                        connection.BrokeringDate = eventTime;
                    }
                }
                // ServerSessionValidateDate marks the connection as validated. The predicates in
                // ProcessBrokerLaunchResource and ProcessBrokerLaunchResourceFailed test this
                // field.
                connection.ServerSessionValidateDate = eventTime;
                // Reconnect connections leave the session state alone;
                // ProcessBrokerSessionReconnect sets Active for them.
                if (!connection.IsReconnect)
                {
                    connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Connected, CultureInfo.InvariantCulture);
                    connection.Session.ConnectionStateChangeDate = eventTime;
                }
                connection.ModifiedDate = eventTime;

                // A successful validation reopens the session even if an earlier event had ended
                // it.
                connection.Session.EndDate = null;
                if (connection.Session.FailureDate != null)
                {
                    // previous failure was cleared out; load value for reference relationship to 
                    // avoid exception
                    connection.Session.FailureDate = null;
                    if (context.Entry(connection.Session).State != EntityState.Added)
                    {
                        context.Entry(connection.Session).Reference(s => s.Failure).Load();
                    }
                    connection.Session.Failure = null;
                }
                connection.Session.ExitCode = Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture);
                connection.Session.ModifiedDate = eventTime;
            }
            else
            {
                // The failure branch stores the raw payload reason, without the NoDesktopAvailable
                // refinement used by the launch and start failure handlers.
                connection.Session.ExitCode = Convert.ToInt32(payload.FailureReason, CultureInfo.InvariantCulture);
                connection.Session.EndDate = payload.EventTime;
                connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Terminated, CultureInfo.InvariantCulture);
                connection.Session.ConnectionStateChangeDate = eventTime;
                connection.Session.ModifiedDate = eventTime;
                CreateConnectionFailureLog(context, connection, eventTime, payload.FailureReason);
            }

            return 1;
        }

        /// <summary>
        /// Records a logon on the session host. It fills missing start and logon dates, reopens a
        /// session that ended before this logon, copies non-empty client details and marks logon
        /// completion when flagged. It resolves a user when the session has none, or replaces an
        /// anonymous placeholder. The session is moved to Active only when this event is newer than
        /// its last state change.
        /// </summary>
        public static int ProcessBrokerSessionLogOn(DatabaseContext context, BrokerSessionLogOnPayload payload)
        {
            DateTime eventTime = payload.EventTime;

            // Unlike the validation predicate, this one does not test ServerSessionValidateDate,
            // so a validated connection can still match.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, payload.MachineSid, payload.EventTime, sd => sd.Session.ConnectionStateChangeDate > eventTime || (sd.Session.ConnectionStateChangeDate < eventTime && sd.DisconnectDate == null));

            if (connection.Session.StartDate == null)
            {
                connection.Session.StartDate =  eventTime;
            }
            if (connection.LogOnStartDate == null)
            {
                connection.LogOnStartDate = eventTime;
            }
            // An end date before this logon means the session was closed too early. For example,
            // EndDate 10:00 with a logon at 10:03 reopens it with exit code None, while an end at
            // or after the logon is kept.
            if (connection.Session.EndDate != null && connection.Session.EndDate < eventTime)
            {
                connection.Session.EndDate = null;
                connection.Session.ExitCode = Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture);
            }

            // Each client string is overwritten only by a non-empty value. IsSecureIca is copied
            // as is.
            connection.ClientAddress = string.IsNullOrEmpty(payload.ClientIPAddress) ? connection.ClientAddress : payload.ClientIPAddress;
            connection.ClientName = string.IsNullOrEmpty(payload.ClientName) ? connection.ClientName : payload.ClientName;
            connection.ClientVersion = string.IsNullOrEmpty(payload.ClientVersion) ? connection.ClientVersion : payload.ClientVersion;
            connection.ConnectedViaIPAddress = string.IsNullOrEmpty(payload.ConnectedViaIPAddress) ? connection.ConnectedViaIPAddress : payload.ConnectedViaIPAddress;
            connection.IsSecureIca = payload.IsSecureIca;
            connection.Protocol = string.IsNullOrEmpty(payload.Protocol) ? connection.Protocol : payload.Protocol;
            connection.ModifiedDate = eventTime;

            // Logon completion stamps both LogOnEndDate and EstablishmentDate with the event time.
            if (payload.IsLogOnComplete)
            {
                connection.LogOnEndDate = eventTime;
                connection.EstablishmentDate = eventTime;
            }

            // A user is resolved when the session has none, or when an anonymous session now
            // receives a user name that can replace the placeholder.
            if (connection.Session.User == null || (connection.Session.IsAnonymous && !String.IsNullOrEmpty(payload.UntrustedUserName)))
            {
                User user = null;
                if (!connection.Session.IsAnonymous)
                {
                    // A named session resolves its user by Sid through FindOrCreateUser, with the
                    // untrusted fields and false.
                    user = EventUploadHelper.FindOrCreateUser(context, payload.UntrustedUserSid, payload.EventTime, false, payload.UntrustedUserName, payload.UntrustedUserFullName, payload.UntrustedUpn, payload.UntrustedDomainName);
                }
                else
                {
                    // The payload for an anonymous session contains SID:null so we need to do a couple more lookups on the name and domain rather than the Sid
                    user = context.Users.Local.FirstOrDefault(u => u.UserName == payload.UntrustedUserName && u.Domain == payload.UntrustedDomainName)
                           ?? context.Users.FirstOrDefault(u => u.UserName == payload.UntrustedUserName && u.Domain == payload.UntrustedDomainName);
                    if (user == null)
                    {
                        user = context.Users.Create();
                        // A new user inherits the current session user's Sid when there is one,
                        // else AnonSid. Replacing the anonymous placeholder therefore carries its
                        // Sid over.
                        user.Sid = connection.Session.User?.Sid ?? AnonSid;
                        user.UserName = payload.UntrustedUserName;
                        user.FullName = payload.UntrustedUserFullName;
                        user.Upn = payload.UntrustedUpn;
                        user.Domain = payload.UntrustedDomainName;
                        user = context.Users.Add(user);
                    }
                    else
                    {
                        // Full name and UPN are filled only when the stored value is empty; a
                        // stored value is never overwritten.
                        if (!string.IsNullOrEmpty(payload.UntrustedUserFullName) &&
                            string.IsNullOrEmpty(user.FullName))
                        {
                            user.FullName = payload.UntrustedUserFullName;
                        }
                        if (!string.IsNullOrEmpty(payload.UntrustedUpn) &&
                            string.IsNullOrEmpty(user.Upn))
                        {
                            user.Upn = payload.UntrustedUpn;
                        }
                        // context.Entry reports Modified only when the tracker sees a changed
                        // value, so a user left untouched by the fills above keeps its
                        // ModifiedDate.
                        if (context.Entry(user).State == EntityState.Modified)
                        {
                            user.ModifiedDate = payload.EventTime;
                        }
                    }
                }
                connection.Session.User = user;
            }

            // State and change date move together, and only forward. A null stored change date
            // makes the comparison false, so nothing changes.
            if (connection.Session.ConnectionStateChangeDate < eventTime)
            {
                connection.Session.ConnectionStateChangeDate = eventTime;
                connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Active, CultureInfo.InvariantCulture);
            }
            connection.Session.ModifiedDate = eventTime;

            return 1;
        }

        /// <summary>
        /// Attaches the trusted user to a session found or created by key, with a null machine Sid.
        /// A session with no StartDate is treated as new: it is marked RequiresResolution, started
        /// at the event time and given a placeholder connection. The trusted user then replaces any
        /// user the session had, and the method always returns 1.
        /// </summary>
        public static int ProcessBrokerLogOnTrustedUser(DatabaseContext context, BrokerSessionLogOnTrustedUserPayload payload)
        {
            // Find a session matching the key from the log on payload or create one
            Session connection = EventUploadHelper.FindOrCreateSession(context, payload.SessionKey, null, payload.EventTime);

            // A null StartDate is the sign that no earlier event has started this session.
            if (connection.StartDate == null)
            {
                connection.LifecycleState = Convert.ToInt32(LifecycleState.RequiresResolution, CultureInfo.InvariantCulture);
                connection.StartDate = payload.EventTime;

                // No connection record was found and we've just created a session record so add a dummy connection to join into
                Connection connectionRecord = context.Connections.Create();
                connectionRecord.Session = connection;
                connectionRecord.CreatedDate = payload.EventTime;
                connectionRecord.ModifiedDate = payload.EventTime;
                connectionRecord.IsReconnect = false;

                // And associate it with the session object
                connectionRecord = context.Connections.Add(connectionRecord);
                // The session's Connections collection is set to a new list holding just the
                // placeholder.
                connection.Connections = new List<Connection>();
                connection.Connections.Add(connectionRecord);
            }

            // Trusted fields are passed with true, and the result is assigned without checking
            // what user the session had.
            User user = EventUploadHelper.FindOrCreateUser(context, payload.TrustedUserSid, payload.EventTime, true, payload.TrustedUserName, payload.TrustedUserFullName, payload.TrustedUpn, payload.TrustedDomainName);

            connection.User = user;
            connection.ModifiedDate = payload.EventTime;
            return 1;
        }

        /// <summary>
        /// Records that logon finished. It finds or creates the connection by key alone, marks a
        /// new session RequiresResolution, stamps logon end and establishment, moves the session to
        /// Active, and reopens a session whose end predates this event. It always returns 1.
        /// </summary>
        public static int ProcessBrokerLogOnComplete(DatabaseContext context, BrokerSessionLogOnCompletePayload payload)
        {
            DateTime eventTime = payload.EventTime;

            // The predicate matches connections whose session changed state after this event, or
            // before it while logon has not ended and no disconnect is recorded.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, null, eventTime, sd => sd.Session.ConnectionStateChangeDate > eventTime || (sd.Session.ConnectionStateChangeDate < eventTime && sd.LogOnEndDate == null && sd.DisconnectDate == null));

            if (connection.Session.StartDate == null)
            {
                connection.Session.LifecycleState = Convert.ToInt32(LifecycleState.RequiresResolution, CultureInfo.InvariantCulture);
                connection.Session.StartDate = payload.EventTime;
            }

            // These updates are unconditional, unlike ProcessBrokerSessionLogOn, which changes
            // state only when its event is newer.
            connection.LogOnEndDate = eventTime;
            connection.EstablishmentDate = eventTime;
            connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Active, CultureInfo.InvariantCulture);
            connection.Session.ConnectionStateChangeDate = eventTime;
            connection.ModifiedDate = eventTime;
            connection.Session.ModifiedDate = eventTime;

            // An end date earlier than this event is cleared along with the exit code, as in
            // ProcessBrokerSessionLogOn.
            if (connection.Session.EndDate != null && connection.Session.EndDate < eventTime)
            {
                connection.Session.EndDate = null;
                connection.Session.ExitCode = Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture);
            }
            return 1;
        }

        /// <summary>
        /// Records a successful reconnect. It finds or creates a pending reconnect connection,
        /// overwrites its client details, stamps establishment and logon times, moves the session
        /// to Active and clears any earlier failure. It then may send a SessionReconnect payload,
        /// and any exception from building or sending it is logged. It always returns 1.
        /// </summary>
        public static int ProcessBrokerSessionReconnect(DatabaseContext context, BrokerSessionReconnectPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Processing SessionReconnect event for session {0}", payload.SessionKey);
            DateTime eventTime = payload.EventTime;

            // The predicate matches reconnect connections that are neither established nor
            // disconnected and whose session last changed state before this event.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, payload.SessionKey, null, payload.EventTime, sd => sd.IsReconnect && sd.EstablishmentDate == null && sd.DisconnectDate == null &&
            eventTime > sd.Session.ConnectionStateChangeDate);
            // Client fields are overwritten even with empty payload values; only Protocol keeps
            // its stored value when the payload's is empty.
            connection.ClientName = payload.ClientName;
            connection.ClientAddress = payload.ClientIPAddress;
            connection.ClientVersion = payload.ClientVersion;
            connection.ClientPlatform = payload.ClientPlatform;
            connection.ConnectedViaIPAddress = payload.ConnectedViaIPAddress;
            connection.LaunchedViaIPAddress = payload.LaunchedViaIPAddress;
            connection.IsReconnect = true;
            connection.IsSecureIca = payload.IsSecureIca;
            connection.Protocol = string.IsNullOrEmpty(payload.Protocol) ? connection.Protocol : payload.Protocol;
            connection.EstablishmentDate = eventTime;
            connection.ModifiedDate = eventTime;
            connection.Protocol = string.IsNullOrEmpty(payload.Protocol) ? connection.Protocol : payload.Protocol;

            // LogOnStartDate is filled from GetMinStartTime only when missing, while LogOnEndDate
            // below is always set to the event time.
            if (connection.LogOnStartDate == null)
            {
                connection.LogOnStartDate = payload.GetMinStartTime();
            }

            connection.LogOnEndDate = payload.EventTime;
            connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Active, CultureInfo.InvariantCulture);
            connection.Session.ConnectionStateChangeDate = eventTime;
            connection.Session.ModifiedDate = eventTime;
            // As in the other handlers, the Failure reference is loaded for sessions that already
            // exist before it is set to null.
            if (connection.Session.FailureDate != null)
            {
                // lost and hoping to reconnect.
                connection.Session.FailureDate = null;
                if (context.Entry(connection.Session).State != EntityState.Added)
                {
                    context.Entry(connection.Session).Reference(s => s.Failure).Load();
                }
                connection.Session.Failure = null;
            }

            try
            {
                Machine machine = connection.Session.Machine;
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending SessionReconnect opEvent data to CAS ");
                // This send is gated by OpDataIngestionFeatureCheck, whereas the start payload
                // uses PerformanceAnalyticsFeatureCheck.
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    // The SessionStartPayload type is reused with the SessionReconnect tag. Null
                    // dates become null here rather than empty strings, and EventTime is the event
                    // time rather than the session start.
                    SessionStartPayload sessionStartPayload = new SessionStartPayload
                    {
                        SiteId = siteId,
                        SiteName = siteName,
                        SessionKey = connection.Session.SessionKey.ToString(),
                        UserId = connection.Session.User.Sid,
                        UserName = connection.Session.User.UserName,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup.Name,
                        SessionSupport = machine.DesktopGroup.SessionSupport,
                        IsReconnect = connection.IsReconnect,
                        ClientName = connection.ClientName,
                        ClientAddress = connection.ClientAddress,
                        ClientVersion = connection.ClientVersion,
                        ClientPlatform = connection.ClientPlatform,
                        ConnectedViaIPAddress = connection.ConnectedViaIPAddress,
                        LaunchedViaHostName = connection.LaunchedViaHostName,
                        IsSecureIca = connection.IsSecureIca,
                        Protocol = connection.Protocol,
                        LogOnStartDate = (connection.LogOnStartDate != null) ? ((DateTime)connection.LogOnStartDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        LogOnEndDate = (connection.LogOnEndDate != null) ? ((DateTime)connection.LogOnEndDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        VMStartStartDate = (connection.VMStartStartDate != null) ? ((DateTime)connection.VMStartStartDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        VMStartEndDate = (connection.VMStartEndDate != null) ? ((DateTime)connection.VMStartEndDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        BrokeringDate = (connection.BrokeringDate != null) ? ((DateTime)connection.BrokeringDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        BrokeringDuration = connection.BrokeringDuration,
                        EstablishmentDate = (connection.EstablishmentDate != null) ? ((DateTime)connection.EstablishmentDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        ServerSessionValidateDate = (connection.ServerSessionValidateDate != null) ? ((DateTime)connection.ServerSessionValidateDate).ToString("o", CultureInfo.InvariantCulture) : null,
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture)
                    };
                    SessionStartPayload action = sessionStartPayload;
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.SessionReconnect, JObject.FromObject(action));
                }
            }
            catch (Exception ex)
            {
                // Any exception in the block is logged with the session key, and the entity
                // changes stay in place.
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send SessionReconnect payloads to EventHub for session: {0}. Error Details : {1}.", payload.SessionKey, ex.ToString());
            }

            return 1;
        }

        /// <summary>
        /// Records a failed reconnect for an existing session. Events without a failure code, or
        /// whose session key is unknown, are discarded with 0; this handler never creates a
        /// session. The connection is recorded as already disconnected with code Unknown, the
        /// session becomes Disconnected, and a failure log is written.
        /// </summary>
        public static int ProcessBrokerSessionReconnectFailed(DatabaseContext context, BrokerSessionReconnectFailedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("BrokerSessionReconnectFailed event for session {0} reason {1}.", payload.SessionKey, payload.FailureReason);
            DateTime eventTime = payload.EventTime;

            if (payload.FailureReason == SessionFailureCode.None) //ignore invalid payloads.
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("BrokerSessionReconnectFailed event had no failure code.  SessionKey: {0}, discarding event.", payload.SessionKey);
                return 0;
            }

            // DbSet.Find checks tracked entities before querying, so a session added earlier in
            // the same context is found.
            Session session = context.Sessions.Find(payload.SessionKey);
            if (session == null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("No session record found for BrokerSessionReconnectFailed event for session key {0}, discarding event.", payload.SessionKey);
                return 0;
            }

            // The predicate returns false for every connection, so no existing connection
            // satisfies it. What FindOrCreateConnection then returns is decided there.
            Connection connection = EventUploadHelper.FindOrCreateConnection(context, session, eventTime, conn => false);

            connection.IsSecureIca = payload.IsSecureIca;
            connection.LaunchedViaIPAddress = payload.LaunchedViaIPAddress;
            connection.Protocol = payload.Protocol;
            connection.ClientAddress = payload.ClientIPAddress;
            connection.ClientName = payload.ClientName;
            connection.IsReconnect = true;
            // The attempt is stored as immediately disconnected: the disconnect code is Unknown
            // and the disconnect date is the event time.
            connection.DisconnectCode = Convert.ToInt64(SessionDisconnectCode.Unknown, CultureInfo.InvariantCulture);
            connection.DisconnectDate = eventTime;
            connection.ModifiedDate = eventTime;
            connection.LogOnStartDate = payload.GetMinStartTime();
            connection.LogOnEndDate = eventTime;
            // A failed reconnect leaves the session Disconnected, not Terminated, so it can still
            // be reconnected later.
            connection.Session.ConnectionState = Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture);
            connection.Session.ConnectionStateChangeDate = eventTime;
            connection.Session.ModifiedDate = eventTime;

            // The raw payload reason is logged, without the NoDesktopAvailable refinement.
            CreateConnectionFailureLog(context, connection, eventTime, payload.FailureReason);

            return 1;
        }

        /// <summary>
        /// Records a disconnect. It may first send a SessionDisconnect payload, logging any
        /// exception from building or sending it. Then it closes one of the session's two newest
        /// connections and moves the session to Disconnected when this event is newer. It returns 0
        /// when the session or its connections are missing.
        /// </summary>
        public static int ProcessBrokerSessionDisconnected(DatabaseContext context, BrokerSessionDisconnectedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Session Disconnected Payload recieved for Session {0}, disconnected due to {1}", payload.SessionKey, payload.DisconnectReason);
            Guid sessionKey = payload.SessionKey;
            Session session = context.Sessions.Find(sessionKey);

            try
            {
                Machine machine = session.Machine;
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerSessionDisconnected opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                    string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);
                    SessionDisconnectPayload sessionDisconnectPayload = new SessionDisconnectPayload
                    {
                        DeliveryGroupId = machine.DesktopGroupId.ToString(),
                        DeliveryGroupName = machine.DesktopGroup.Name,
                        SessionSupport = machine.DesktopGroup.SessionSupport,
                        MachineId = machine.Id.ToString(),
                        MachineName = machine.Name,
                        UserId = session.User.Sid,
                        UserName = session.User.UserName,
                        DomainName = session.User.Domain,
                        SessionKey = payload.SessionKey.ToString(),
                        DisconnectReason = (int)payload.DisconnectReason,
                        EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                        SiteId = siteId,
                        SiteName = siteName
                    };
                    SessionDisconnectPayload action = sessionDisconnectPayload;
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.SessionDisconnect, JObject.FromObject(action));
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerSessionDisconnected payload to EventHub for session: {0}. Error Details : {1}.", payload.SessionKey, ex.ToString());
            }

            DateTime disconnectTime = payload.EventTime;

            if (session != null)
            {
                // The two newest connections by CreatedDate are reversed so that index 0 is the
                // older one. For example, connections created at 09:00, 09:30 and 10:00 give
                // [09:30, 10:00].
                var connections = context.Connections.Where(c => c.Session.SessionKey == sessionKey).OrderByDescending(c => c.CreatedDate).Take(2).ToList();
                connections.Reverse();

                if (connections.Count == 0)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("No session record found for BrokerSessionDisconnect event for session key {0}, discarding event.", payload.SessionKey);
                    return 0;
                }

                // With two connections, an older one still open is closed first, and the session
                // state is left alone because a newer connection exists. Otherwise the newest
                // connection takes the disconnect.
                if (connections.Count == 2)
                {
                    if (connections[0].DisconnectDate == null)
                    {
                        connections[0].DisconnectCode = Convert.ToInt64(payload.DisconnectReason, CultureInfo.InvariantCulture);
                        connections[0].DisconnectDate = disconnectTime;
                    }
                    else
                    {
                        connections[1].DisconnectCode = Convert.ToInt64(payload.DisconnectReason, CultureInfo.InvariantCulture);
                        connections[1].DisconnectDate = disconnectTime;
                        // Session state moves to Disconnected only when this event is newer than
                        // the last state change; a null change date leaves it unchanged.
                        if (session.ConnectionStateChangeDate < disconnectTime)
                        {
                            session.ConnectionState = Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture);
                            session.ConnectionStateChangeDate = disconnectTime;
                            session.ModifiedDate = disconnectTime;
                        }
                    }
                }
                else
                {
                    // A single connection always takes the disconnect code and date, whatever they
                    // were before.
                    connections[0].DisconnectCode = Convert.ToInt64(payload.DisconnectReason, CultureInfo.InvariantCulture);
                    connections[0].DisconnectDate = disconnectTime;
                    if (session.ConnectionStateChangeDate < disconnectTime)
                    {
                        session.ConnectionState = Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture);
                        session.ConnectionStateChangeDate = disconnectTime;
                        session.ModifiedDate = disconnectTime;
                    }
                }
                return 1;
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("No session record found for BrokerSessionDisconnect event for session key {0}, discarding event.", payload.SessionKey);
            return 0;
        }

        /// <summary>
        /// Ends a session. The first terminate on a session with exit code None stores the payload
        /// reason, logs a failure when that reason is not None, and sets the end dates. A session
        /// that already carries a failure keeps its code and dates. Either way the state becomes
        /// Terminated, open application instances are closed, and a SessionEnd event may be sent.
        /// It returns 0 when no session has the key.
        /// </summary>
        public static int ProcessBrokerSessionTerminated(DatabaseContext context, BrokerSessionTerminatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Processing Session terminate for session key {0}, failure reason {1}", payload.SessionKey, payload.FailureReason);
            Guid sessionKey = payload.SessionKey;

            Session session = context.Sessions.Find(sessionKey);

            if (session != null)
            {
                // Only a session still at exit code None takes the payload reason and end dates,
                // so a recorded failure and its end time are not replaced by a later terminate.
                if (session.ExitCode == Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture))
                {
                    session.ExitCode = Convert.ToInt32(payload.FailureReason, CultureInfo.InvariantCulture);
                    if (payload.FailureReason != SessionFailureCode.None)
                        CreateConnectionFailureLog(context, session.CurrentConnection, payload.EventTime, payload.FailureReason);
                    session.EndDate = payload.EventTime;
                    session.ConnectionStateChangeDate = payload.EventTime;
                    session.ModifiedDate = payload.EventTime;
                }
                session.ConnectionState = Convert.ToInt32(ConnectionState.Terminated, CultureInfo.InvariantCulture);
                // For application sessions, every instance with this session key and no EndDate is
                // closed at the event time.
                if (session.SessionType == (int)SessionType.Application)
                {
                    // The query is deferred and runs during enumeration. The loaded instances are
                    // tracked, so the date updates are kept in the context.
                    var appInstances = context.ApplicationInstances.Where(ai => ai.SessionKey == session.SessionKey && ai.EndDate == null);
                    foreach (var appInstance in appInstances)
                    {
                        appInstance.EndDate = payload.EventTime;
                        appInstance.ModifiedDate = payload.EventTime;
                    }
                }
                if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    // The session entity itself is passed, not a built JObject as in the other
                    // senders.
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.SessionEnd, session);
                }
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Terminated session for session key {0}", payload.SessionKey);
                return 1;
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("No session record found for BrokerSessionTerminate event for session key {0}, discarding event.", payload.SessionKey);
            return 0;
        }

        /// <summary>
        /// Handles a session audit. Only an audit reporting that no sessions are present does
        /// anything: it terminates the machine's sessions through ImplicitEventHelper and returns
        /// 1. Any other audit returns 0.
        /// </summary>
        public static int ProcessBrokerSessionAudit(DbContext context, BrokerSessionAuditPayload payload)
        {
            if (payload.NoSessionsPresent)
            {
                ImplicitEventHelper.ProcessSessionTerminateBySid(context, payload.MachineSid, payload.EventTime);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Updates SessionIdleTime for many sessions in one SQL UPDATE built from a JSON map of
        /// session key to idle time. Bad or empty JSON returns 0. The statement sets each key's
        /// idle time (or NULL) and ModifiedDate through CASE expressions and touches only rows with
        /// no EndDate. It returns the number of keys, not the number of rows changed.
        /// </summary>
        public static int ProcessBrokerSessionIdleTime(DbContext context, BrokerSessionIdleTimePayload payload)
        {
            Dictionary<string, DateTime?> dictSessionIdleTime;
            try
            {
                // JavaScriptSerializer maps the JSON to session key strings with nullable dates,
                // and any parse error is logged and returns 0.
                dictSessionIdleTime = new JavaScriptSerializer().Deserialize<Dictionary<string, DateTime?>>(payload.IdleTimeInJson);
            }
            catch (Exception ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Session idle time json failed to deserialize.  Exception: {0}", ex);
                return 0;
            }

            if (dictSessionIdleTime == null || dictSessionIdleTime.Count == 0)
            {
                return 0;
            }

            // EF6 ExecuteSqlCommand names plain values @p0, @p1 and so on by position, so each
            // name built from parameters.Count before Add matches its value.
            List<object> parameters = new List<object>();
            Dictionary<string, string> keyParameterNames = new Dictionary<string, string>();
            foreach (var key in dictSessionIdleTime.Keys)
            {
                keyParameterNames[key] = "@p" + parameters.Count.ToString(CultureInfo.InvariantCulture);
                // Square brackets are stripped from the value, so a key "[k1]" is sent as "k1".
                // The name map stays keyed by the original key.
                parameters.Add(key.Replace("[", "").Replace("]", ""));
            }

            StringBuilder query = new StringBuilder();
            query.AppendFormat(CultureInfo.InvariantCulture, "Update {0}.{1} ", "MonitorData", SessionName);
            
            // Each key gets a WHEN clause. A date is written as a quoted UTC literal in the form
            // yyyy-MM-ddTHH:mm:ss, where the T is copied as is, and a null becomes
            // CONVERT(datetime,NULL).
            query.AppendFormat(CultureInfo.InvariantCulture, "Set {0} = Case ", SessionIdleTime);
            foreach (var sessionIdleTime in dictSessionIdleTime)
            {
                if (sessionIdleTime.Value.HasValue)
                {
                    query.AppendFormat(CultureInfo.InvariantCulture, "When {0} = {1} Then '{2}' ", SessionKey, keyParameterNames[sessionIdleTime.Key], sessionIdleTime.Value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                }
                else
                {
                    query.AppendFormat(CultureInfo.InvariantCulture, "When {0} = {1} Then CONVERT(datetime,NULL) ", SessionKey, keyParameterNames[sessionIdleTime.Key]);
                }
            }
            query.AppendFormat(CultureInfo.InvariantCulture, "End, ");

            // ModifiedDate gets the payload event time for every key, formatted as it stands
            // without conversion to UTC.
            query.AppendFormat(CultureInfo.InvariantCulture, "{0} = Case ", ModifiedDate);
            foreach (var sessionIdleTime in dictSessionIdleTime)
            {
                query.AppendFormat(CultureInfo.InvariantCulture, "When {0} = {1} Then '{2}' ", SessionKey, keyParameterNames[sessionIdleTime.Key], payload.EventTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            }
            query.AppendFormat(CultureInfo.InvariantCulture, "End ");

            // The IN list gets its own parameters. With keys A and B, the CASE clauses use @p0 and
            // @p1, the IN list uses @p2 and @p3, and the values array is [A, B, A, B].
            List<string> keyListParameterNames = new List<string>();
            foreach (var key in dictSessionIdleTime.Keys)
            {
                keyListParameterNames.Add("@p" + parameters.Count.ToString(CultureInfo.InvariantCulture));
                parameters.Add(key.Replace("[", "").Replace("]", ""));
            }

            // Only sessions with a NULL EndDate are updated, so ended sessions keep their idle
            // time. A key with no matching row simply updates nothing.
            query.AppendFormat(CultureInfo.InvariantCulture, "Where {0} in ({1}) and {2} is NULL", SessionKey, string.Join(",", keyListParameterNames), EndDate);

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("ProcessBrokerSessionIdleTime query :{0}", query);

            // The SQL runs directly against the database, outside the context's change tracking.
            context.Database.ExecuteSqlCommand(query.ToString(), parameters.ToArray());

            return dictSessionIdleTime.Count;
        }

        public static void ParseBrokeringUserName(string brokeringUserName, out string payloadBrkUserName, out string payloadBrkDomain)
        {
            payloadBrkDomain = string.Empty;
            payloadBrkUserName = string.Empty;
            int indexOfSlash = brokeringUserName.IndexOf('\\');
            int indexOfAt = brokeringUserName.IndexOf('@');
            if (indexOfSlash != -1)
            {
                // [DOMAIN\username]
                payloadBrkDomain = brokeringUserName.Substring(0, indexOfSlash);
                payloadBrkUserName = brokeringUserName.Substring(indexOfSlash + 1);
            }
            else if (indexOfAt != -1)
            {
                // [username@DOMAIN]
                payloadBrkUserName = brokeringUserName.Substring(0, indexOfAt);
                payloadBrkDomain = brokeringUserName.Substring(indexOfAt + 1);
            }
            else
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("ProcessSessionStart: Unable to parse User and Domain from BrokeringUserName '{0}'", brokeringUserName);
            }
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Parsed BrokeringUserName: {0} for UserName: {1} and Domain: {2}", brokeringUserName, payloadBrkUserName, payloadBrkDomain);
        }

        /// <summary>
        /// Keeps the text before the first @, so "Full Name@DOM1" gives "Full Name". A name without
        /// @ is returned whole, and every call logs the result.
        /// </summary>
        public static void ParseBrokeringUserFullName(string brokeringUserFullName, out string payloadBrkUserFullName)
        {
            payloadBrkUserFullName = string.Empty;
            int indexOfAt = brokeringUserFullName.IndexOf('@');
            if (indexOfAt != -1)
            {
                // [fullname@DOMAIN]
                payloadBrkUserFullName = brokeringUserFullName.Substring(0, indexOfAt);
            }
            else
            {
                payloadBrkUserFullName = brokeringUserFullName;
            }
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Parsed BrokerUserFullName: {0} for UserFullName: {1}", brokeringUserFullName, payloadBrkUserFullName);
        }

        /// <summary>
        /// Adds a connection failure log row for the connection's session and links the session to
        /// the failure category matching the reason, stamping FailureDate. When the performance
        /// analytics feature is on, it also sends a ConnectionFailure payload. The log's
        /// CreatedDate and FailureDate are the event time, while ModifiedDate is the current UTC
        /// clock.
        /// </summary>
        private static void CreateConnectionFailureLog(DatabaseContext context, Connection connection, DateTime creationDate,
            SessionFailureCode failureReason)
        {
            int enumValue = Convert.ToInt32(failureReason,CultureInfo.InvariantCulture);

            var currentSession = connection.Session;

            var connFailureLog = context.ConnectionFailureLogs.Create();

            connFailureLog.FailureDate = creationDate;
            connFailureLog.CreatedDate = creationDate;
            connFailureLog.ConnectionFailureEnumValue = enumValue;
            connFailureLog.ModifiedDate = DateTime.UtcNow;
            connFailureLog.Session = currentSession;

            // FirstOrDefault gives null when no category has this enum value. The session's
            // Failure is then cleared, and the payload falls back to the Unknown category.
            var failureCategory = context.ConnectionFailureCategories.Where(cf => cf.ConnectionFailureEnumValue == enumValue).FirstOrDefault();
            currentSession.Failure = failureCategory;
            currentSession.FailureDate = creationDate;

            context.ConnectionFailureLogs.Add(connFailureLog);

            // The payload's EventTime is the session start in "s" format, not the failure time,
            // and null dates become empty strings.
            if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                var machine = currentSession.Machine;
                string siteId = FeatureCheck.GetSiteId(context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                string siteName = FeatureCheck.GetSiteName(context.VirtualSiteContext as IVirtualSiteFeatureCheck);

                var sessionFailedPayload = new SessionFailedPayload()
                {
                    SiteId = siteId,
                    SiteName = siteName,
                    SessionKey = currentSession.SessionKey.ToString(),
                    UserId = currentSession.User?.Sid,
                    UserName = currentSession.User?.UserName,
                    MachineId = machine.Id.ToString(),
                    MachineName = machine.Name,
                    DeliveryGroupId = machine.DesktopGroupId.ToString(),
                    DeliveryGroupName = machine.DesktopGroup?.Name,
                    ClientName = connection.ClientName,
                    ClientAddress = connection.ClientAddress,
                    LaunchedViaIPAddress = connection.LaunchedViaIPAddress,
                    LaunchedViaHostName = connection.LaunchedViaHostName,
                    Protocol = connection.Protocol,
                    FailureCategory = currentSession.Failure?.Category ?? (int)FailureCategory.Unknown,
                    FailureCode = connFailureLog.ConnectionFailureEnumValue,
                    LogOnStartDate = (connection.LogOnStartDate != null) ? ((DateTime)connection.LogOnStartDate).ToString("o", CultureInfo.InvariantCulture) : "",
                    LogOnEndDate = (connection.LogOnEndDate != null) ? ((DateTime)connection.LogOnEndDate).ToString("o", CultureInfo.InvariantCulture) : "",
                    EventTime = ((currentSession.StartDate != null) ? ((DateTime)currentSession.StartDate).ToString("s", CultureInfo.InvariantCulture) : "")
                };

                // The failure payload is serialized with JObject.FromObject and tagged
                // ConnectionFailure.
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.ConnectionFailure, JObject.FromObject(sessionFailedPayload));
            }
        }
    }
}
