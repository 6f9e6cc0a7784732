#region
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// V2 connection row. Its fields match the V1 connection, with nullable timestamps for stages
    /// that may not be reported.
    /// </summary>
    public class Connection : EntityBase
    {
        public Connection()
        {
            // Every new connection starts as not a reconnect.
            IsReconnect = false;
        }

        /// <summary>
        /// Identity key, 0 until the row is saved.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Window client name provided by the user. This is an external input.
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        ///     Client address provided by the client. 
        /// </summary>
        public string ClientAddress { get; set; }

        /// <summary>
        ///     Client version reported by the client. 
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        ///     Machine name where the machine connects.
        /// </summary>
        public string ConnectedViaHostName { get; set; }

        /// <summary>
        ///     Machine IP Address where the client connects.
        /// </summary>
        public string ConnectedViaIPAddress { get; set; }

        /// <summary>
        ///     Machine name from which the client launches.
        /// </summary>
        public string LaunchedViaHostName { get; set; }

        /// <summary>
        ///     Machine IP address from which the client launches. 
        /// </summary>
        public string LaunchedViaIPAddress { get; set; }

        /// <summary>
        ///     Indicates whether the connection exists in broker cache (in the case of session re-launching, the connection itself does not exist in broker cache but corresponding session still exists).  DB enforced constraint <F_STATIC_TRUE>
        /// </summary>
        public bool IsReconnect { get; set; }

        /// <summary>
        /// Null means the security mode was not reported.
        /// </summary>
        public bool? IsSecureIca { get; set; }

        /// <summary>
        /// Protocol name as reported, unconstrained here.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        ///     The time that logon starts, this is the time that the FMA knows that a logon is being attempted in other words the communication with the MachineAgent has began.
        /// </summary>
        public DateTime? LogOnStartDate { get; set; }

        /// <summary>
        ///     The date and time that logon ends, in other words the user mode code for the communication with the MachineAgent
        ///     has ended.
        /// </summary>
        public DateTime? LogOnEndDate { get; set; }

        /// <summary>
        ///     A special reserved field provide by DAB
        /// </summary>
        public Int64? BrokeringDuration { get; set; }

        /// <summary>
        ///        BrokeringStart is computed as NOW() + BrokeringDuration on the DAB.  That is, by doing this calculation locally, and sending us the current computed time, we can indirectly get the start of the brokering without being adversly affected
        ///        by different clock times.  BrokeringEnd, in turn is LogOnStart - giving us an overall Broker Duration.  This same technique is applied to DAG start time.  DAB currently has an absolute time value for DAG start in future 
        ///        thoughout
        /// </summary>
        public DateTime? BrokeringDate { get; set; }

        /// <summary>
        ///     DisconnectCode reason from the client when the connection is disconnected.
        /// </summary>
        public Int64? DisconnectCode { get; set; }

        /// <summary>
        ///     Date and time that the client is disconnected.
        /// </summary>
        public DateTime? DisconnectDate { get; set; }

        /// <summary>
        ///     The date and time that the VM start associated with this connection began.  This would be different than session.VMStartStartTime in the case of a reconnect (where we retried the same machine from earlier)
        /// </summary>
        public DateTime? VMStartStartDate { get; set; }

        /// <summary>
        ///     The date and time that the VM start associated with this connection ended.
        /// </summary>
        public DateTime? VMStartEndDate { get; set; }

        /// <summary>
        ///     Date and time that Desktop Team Client connector begins to perform the Desktop Connection to set up the session connection.
        /// </summary>
        public DateTime? ClientSessionValidateDate { get; set; }

        /// <summary>
        ///     Date and time that Desktop Team Server connector begins to perform the Desktop Connection to set up the session connection.
        /// </summary>
        public DateTime? ServerSessionValidateDate { get; set; }

        /// <summary>
        ///     This is the time that the client connector has completed the session connection set up.
        /// </summary>
        public DateTime? EstablishmentDate { get; set; }

        /// <summary>
        ///     The date and time that HDX actually starts.  We don't typically know about this, but in the case where a retry had to
        ///     occur (which masks the true start of the HDX connection) we have captured it and included it here.
        /// </summary>
        public DateTime? HdxStartDate { get; set; }

        /// <summary>
        ///     The date and time that HDX is finished.  While we don't typically know about the start of HDX, we typically know abouth the
        ///     end of it, which happens to coincide with the start of the ProxyAuth, or in other games, with the ponential end of the Logon.
        ///     The duration from HDXEndTime to LogOnEndTime (through this calculation) is the PA time, or the time that from pressing the login button until
        ///     the time that the PA receives the hello.  Because this is driven by the Application Timeout (e.g. a configurable value) this number
        ///     is often the first to increase when something goes wrong.
        /// </summary>
        public DateTime? HdxEndDate { get; set; }

        /// <summary>
        ///     The time duration between LogOnStartDate and HdxEndDate.
        /// </summary>
        public Int32? AuthenticationDuration { get; set; }

        /// <summary>
        ///     The date and time that the GPO processing starts.  This is computed from a duration that we receive in AMA.  This time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public DateTime? GpoStartDate { get; set; }

        /// <summary>
        ///     The date and time that the GPO processing ends.
        /// </summary>
        public DateTime? GpoEndDate { get; set; }

        /// <summary>
        ///     The date and time that the Logon scripts processing starts.  We only receive the duration in AMA and compute this time.  This
        ///     time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public DateTime? LogOnScriptsStartDate { get; set; }

        /// <summary>
        ///     The date and time that the Logon scripts processing ends.
        /// </summary>
        public DateTime? LogOnScriptsEndDate { get; set; }

        /// <summary>
        ///     The date and time that the profile loading starts.  We only receive the duration in AMA and compute this time.  This
        ///     time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public DateTime? ProfileLoadStartDate { get; set; }

        /// <summary>
        ///     The date and time that the profile loading ends.
        /// </summary>
        public DateTime? ProfileLoadEndDate { get; set; }

        /// <summary>
        ///     The date and time that the user gets the response to the logon credential on the logon screen.
        /// </summary>
        public DateTime? InteractiveStartDate { get; set; }

        /// <summary>
        ///     The date and time that the logon processes finish.
        /// </summary>
        public DateTime? InteractiveEndDate { get; set; }

        /// <summary>
        ///     The guid used by UDF to mark the unique session.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        ///     Session - Foreign key The session that this connection belongs to. Tables ''Session'' through ''SessionID''
        /// </summary>
        public virtual Session Session { get; set; }

    

        // Read by the later read side (V2 session repository); not mapped, as no schema of the tree holds them.
        [NotMapped]
        public DateTime? StartDate { get; set; }

        [NotMapped]
        public string ConnectionTypeName { get; set; }

        [NotMapped]
        public RemoteHostingMachine RemoteHostingMachine { get; set; }

        [NotMapped]
        public DesktopGroup DesktopGroup { get; set; }

        [NotMapped]
        public long? UserId { get; set; }

        [NotMapped]
        public DateTime? ReconnectionDate { get; set; }

        [NotMapped]
        public int? ReconnectionCount { get; set; }

        [NotMapped]
        public string RemoteUserName { get; set; }

        [NotMapped]
        public IList<ConnectionFailureLog> Failures { get; set; }
    }
}
