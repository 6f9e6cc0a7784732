#region
using System;
#endregion

namespace Obrotro.Monitor.Model.V1
{
    /// <summary>
    /// Connection row for a session. Every timestamp is nullable because each stage is reported on
    /// its own and may never arrive for a failed or partial connection.
    /// </summary>
    public class Connection : EntityBase
    {
        public Connection()
        {
            // Starts every new connection as not a reconnect. Callers set true only when the
            // broker no longer holds the connection but still holds its session.
            IsReconnect = false;
        }

        /// <summary>
        /// Identity key. It stays 0 until the persistence layer assigns it.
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
        ///     Indicates whether the connection exists in broker cache (in the case of session re-launching, the connection itself
        ///     does not exist in broker cache but corresponding session still exists).  DB enforced constraint <F_STATIC_TRUE>
        /// </summary>
        public bool IsReconnect { get; set; }

        /// <summary>
        /// Null means the security mode was not reported. This is distinct from false.
        /// </summary>
        public Nullable<bool> IsSecureIca { get; set; }

        /// <summary>
        /// Free-form protocol name as reported. Nothing here limits its values.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        ///     The time that logon starts, this is the time that the FMA knows that a logon is being attempted in other words the
        ///     communication with the MachineAgent has began.
        /// </summary>
        public Nullable<DateTime> LogOnStartDate { get; set; }

        /// <summary>
        ///     The date and time that logon ends, in other words the user mode code for the communication with the MachineAgent
        ///     has ended.
        /// </summary>
        public Nullable<DateTime> LogOnEndDate { get; set; }

        /// <summary>
        ///     A special reserved field provide by DAB
        /// </summary>
        public Nullable<long> BrokeringDuration { get; set; }

        /// <summary>
        ///     BrokeringStart is computed as NOW() + BrokeringDuration on the DAB.  That is, by doing this calculation locally, and
        ///     sending us the current computed time, we can indirectly get the start of the brokering without being adversly
        ///     affected
        ///     by different clock times.  BrokeringEnd, in turn is LogOnStart - giving us an overall Broker Duration.  This same
        ///     technique is applied to DAG start time.  DAB currently has an absolute time value for DAG start in future
        ///     thoughout
        /// </summary>
        public Nullable<DateTime> BrokeringDate { get; set; }

        /// <summary>
        ///     DisconnectCode reason from the client when the connection is disconnected.
        /// </summary>
        public Nullable<long> DisconnectCode { get; set; }

        /// <summary>
        ///     Date and time that the client is disconnected.
        /// </summary>
        public Nullable<DateTime> DisconnectDate { get; set; }

        /// <summary>
        ///     The date and time that the VM start associated with this connection began.  This would be different than
        ///     session.VMStartStartTime in the case of a reconnect (where we retried the same machine from earlier)
        /// </summary>
        public Nullable<DateTime> VMStartStartDate { get; set; }

        /// <summary>
        ///     The date and time that the VM start associated with this connection ended.
        /// </summary>
        public Nullable<DateTime> VMStartEndDate { get; set; }

        /// <summary>
        ///     Date and time that Desktop Team Client connector begins to perform the Desktop Connection to set up the session connection.
        /// </summary>
        public Nullable<DateTime> ClientSessionValidateDate { get; set; }

        /// <summary>
        ///     Date and time that Desktop Team Server connector begins to perform the Desktop Connection to set up the session connection.
        /// </summary>
        public Nullable<DateTime> ServerSessionValidateDate { get; set; }

        /// <summary>
        ///     This is the time that the client connector has completed the session connection set up.
        /// </summary>
        public Nullable<DateTime> EstablishmentDate { get; set; }

        /// <summary>
        ///     The date and time that HDX actually starts.  We don't typically know about this, but in the case where a retry had
        ///     to
        ///     occur (which masks the true start of the HDX connection) we have captured it and included it here.
        /// </summary>
        public Nullable<DateTime> HdxStartDate { get; set; }

        /// <summary>
        ///     The date and time that HDX is finished.  While we don't typically know about the start of HDX, we typically know
        ///     abouth the
        ///     end of it, which happens to coincide with the start of the ProxyAuth, or in other games, with the ponential end of
        ///     the Logon.
        ///     The duration from HDXEndTime to LogOnEndTime (through this calculation) is the PA time, or the time that from
        ///     pressing the login button until
        ///     the time that the PA receives the hello.  Because this is driven by the Application Timeout (e.g. a configurable
        ///     value) this number
        ///     is often the first to increase when something goes wrong.
        /// </summary>
        public Nullable<DateTime> HdxEndDate { get; set; }

        /// <summary>
        ///     The time duration between LogOnStartDate and HdxEndDate.
        /// </summary>
        public Nullable<Int32> AuthenticationDuration { get; set; }

        /// <summary>
        ///     The date and time that the GPO processing starts.  This is computed from a duration that we receive in AMA.  This
        ///     time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public Nullable<DateTime> GpoStartDate { get; set; }

        /// <summary>
        ///     The date and time that the GPO processing ends.
        /// </summary>
        public Nullable<DateTime> GpoEndDate { get; set; }

        /// <summary>
        ///     The date and time that the Logon scripts processing starts.  We only receive the duration in AMA and compute this
        ///     time.  This
        ///     time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public Nullable<DateTime> LogOnScriptsStartDate { get; set; }

        /// <summary>
        ///     The date and time that the Logon scripts processing ends.
        /// </summary>
        public Nullable<DateTime> LogOnScriptsEndDate { get; set; }

        /// <summary>
        ///     The date and time that the profile loading starts.  We only receive the duration in AMA and compute this time.
        ///     This
        ///     time does not include the time to start the VM and run userinit.exe.
        /// </summary>
        public Nullable<DateTime> ProfileLoadStartDate { get; set; }

        /// <summary>
        ///     The date and time that the profile loading ends.
        /// </summary>
        public Nullable<DateTime> ProfileLoadEndDate { get; set; }

        /// <summary>
        ///     The date and time that the user gets the response to the logon credential on the logon screen.
        /// </summary>
        public Nullable<DateTime> InteractiveStartDate { get; set; }

        /// <summary>
        ///     The date and time that the logon processes finish.
        /// </summary>
        public Nullable<DateTime> InteractiveEndDate { get; set; }

        /// <summary>
        ///     The guid used by UDF to mark the unique session.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        ///     Session - Foreign key The session that this connection belongs to. Tables ''Session'' through ''SessionID''
        /// </summary>
        public virtual Session Session { get; set; }
    }
}
