/*
 * Maps one broker Session record, keyed by its SessionKey, onto a Session model. The marked
 * properties are the broker columns. ConvertPollToModel splits that flat record into the session
 * itself, a stub Machine linked by DesktopSID, an optional User and exactly one Connection holding
 * client and brokering details.
 */
using System;
using System.Collections.Generic;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class SessionPoll : PollableType
    {
        public override Type ModelType
        {
            get
            {
                return typeof (Session);
            }
        }

        public override string BrokerObjectType
        {
            get
            {
                return "Session";
            }
        }

        public override string BrokerKeyName
        {
            get
            {
                // Each record is identified by the session's own Guid, unlike SessionAuditPoll,
                // which keys on DesktopSID.
                return "SessionKey";
            }
        }

        [BrokerPoll]
        public Guid SessionKey { get; set; }

        [BrokerPoll]
        public DateTime? StartTime { get; set; }

        [BrokerPoll]
        public string SessionState { get; set; }

        [BrokerPoll]
        public DateTime SessionStateChangeTime { get; set; }

        [BrokerPoll]
        public string ClientName { get; set; }

        [BrokerPoll]
        public string ClientAddress { get; set; }

        [BrokerPoll]
        public string ClientVersion { get; set; }

        [BrokerPoll]
        public string ConnectedViaHostName { get; set; }

        [BrokerPoll]
        public string ConnectedViaIP { get; set; }

        [BrokerPoll]
        public string LaunchedViaHostName { get; set; }

        [BrokerPoll]
        public string LaunchedViaIP { get; set; }

        [BrokerPoll]
        public bool? SecureIcaActive { get; set; }

        [BrokerPoll]
        public string Protocol { get; set; }

        /// <summary>
        /// Arrives as int? and is widened to long? during conversion.
        /// </summary>
        [BrokerPoll]
        public int? BrokeringDuration { get; set; }

        [BrokerPoll]
        public DateTime? BrokeringTime { get; set; }

        [BrokerPoll]
        public DateTime? EstablishmentTime { get; set; }

        [BrokerPoll]
        public string UserSID { get; set; }

        [BrokerPoll]
        public string UserName { get; set; }

        [BrokerPoll]
        public string UserUPN { get; set; }

        [BrokerPoll]
        public string UserFullName { get; set; }

        [BrokerPoll]
        public string DesktopSID { get; set; }

        [BrokerPoll]
        public string MachineName { get; set; }

        /// <summary>
        /// IsAnonymous is set independently of whether a User is created.
        /// </summary>
        [BrokerPoll]
        public bool IsAnonymousUser { get; set; }

        [BrokerPoll]
        public string SessionType { get; set; }

        [BrokerPoll]
        public DateTime? IdleSince { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            // ConnectionStateChangeDate comes from a non-nullable DateTime, while StartDate stays
            // nullable. SessionState is converted with ConnectionState.Unknown as the default
            // argument.
            var session = new Session
            {
                SessionKey = SessionKey,
                StartDate = StartTime,
                ConnectionState = SessionState.ConvertEnum(ConnectionState.Unknown),
                ConnectionStateChangeDate = SessionStateChangeTime,
            };
           

            // The stub Machine holds just Sid, Name and the Vda role stored as an int.
            session.Machine = new Machine { Sid = DesktopSID, Name = MachineName, MachineRole = (int)MachineRole.Vda};
            session.User = CreateUserFromPoll();
            session.IsAnonymous = IsAnonymousUser;
            // Qualified with Model.Enums because the string property SessionType shadows the enum
            // name inside this class.
            session.SessionType = SessionType.ConvertEnum(Model.Enums.SessionType.None);
            session.SessionIdleTime = IdleSince;

            // Null stays null; otherwise the value is copied, so 2500 becomes 2500 as a long.
            long? tmp = null;
            if (BrokeringDuration != null)
                tmp = BrokeringDuration.Value;
            
            var connection = new Connection
            {
                ClientName = ClientName,
                ClientAddress = ClientAddress,
                ClientVersion = ClientVersion,
                ConnectedViaHostName = ConnectedViaHostName,
                ConnectedViaIPAddress = ConnectedViaIP,
                LaunchedViaHostName = LaunchedViaHostName,
                LaunchedViaIPAddress = LaunchedViaIP,
                IsSecureIca = SecureIcaActive,
                Protocol = Protocol,
                BrokeringDate = BrokeringTime,
                BrokeringDuration = tmp, 
                EstablishmentDate = EstablishmentTime,
            };
            
            // A new single-item list, so a session from this poll never has zero or several
            // connections.
            session.Connections = new List<Connection>() { connection };
            return session;
        }
        /// <summary>
        /// A user exists only when both the SID and the name came back. UPN and full name fall back
        /// to empty strings, not null.
        /// </summary>
        private User CreateUserFromPoll()
        {
            if (UserSID == null || UserName == null)
            {
                return null;
            }

            return new User { Sid = UserSID, UserName = UserName, Upn = UserUPN ?? string.Empty, FullName = UserFullName ?? string.Empty};
        }
    }
}
