namespace Obrotro.Monitor.Model
{
    using System;

    /// <summary>
    /// An instance of this class holds the details of a user connection.
    /// </summary>
    public class Connection : EntityBase
    {
        /// <summary>
        /// Each connection belongs to one session through SessionKey; a session can hold many
        /// connections.
        /// </summary>
        public Connection()
        {
            // A new connection counts as a first connect until it is marked as a reconnect.
            this.IsReconnect = false;
        }

        /// <summary>
        /// Gets or sets the id of the instance.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the client name.
        /// </summary>
        public string ClientName { get; set; }

        /// <summary>
        /// Gets or sets the client IP address.
        /// </summary>
        public string ClientAddress { get; set; }

        /// <summary>
        /// Gets or sets the client version number.
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// Gets or sets the client platform details.
        /// </summary>
        public string ClientPlatform { get; set; }

        /// <summary>
        /// Gets or sets the FQDN of the machine that the end user first connected to e.g.Delivery Controller IIS or the Access Gateway DNS Name
        /// </summary>
        public string ConnectedViaHostName { get; set; }

        /// <summary>
        /// Gets or sets the IP address of the entity that the end user first connected to e.g.DDC IIS or Access Gateway external IP address.
        /// </summary>
        public string ConnectedViaIPAddress { get; set; }

        /// <summary>
        /// Gets or sets FQDN of the Delivery Controller that the end user's Obrotro Receiver is using to launch the session.
        /// </summary>
        public string LaunchedViaHostName { get; set; }

        /// <summary>
        /// Gets or sets IP Address of the Delivery Controller that the end user's Receiver is using to launch the session.
        /// </summary>
        public string LaunchedViaIPAddress { get; set; }

        /// <summary>
        /// Gets or sets a flag that indicates if this connection is a reconnect.
        /// </summary>
        public bool IsReconnect { get; set; }

        /// <summary>
        /// Gets or sets IsSecureIca
        /// </summary>
        public bool? IsSecureIca { get; set; }

        /// <summary>
        /// Gets or sets the connection protocol and port used for the connection.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Stage of connection - LogOn
        /// </summary>
        public DateTime? LogOnStartDate { get; set; }

        /// <summary>
        /// Gets or sets the LogOn end date.
        /// </summary>
        public DateTime? LogOnEndDate { get; set; }

        /// <summary>
        /// Gets or sets the brokering duration.
        /// </summary>
        public Int64? BrokeringDuration { get; set; }

        /// <summary>
        /// Gets or sets the brokering date.
        /// </summary>
        public DateTime? BrokeringDate { get; set; }

        /// <summary>
        /// Gets or sets the disconnect code.
        /// </summary>
        public Int64? DisconnectCode { get; set; }

        /// <summary>
        /// Gets or sets the disconnect date.
        /// </summary>
        public DateTime? DisconnectDate { get; set; }

        /// <summary>
        /// Gets or sets VM start start date.
        /// </summary>
        public DateTime? VMStartStartDate { get; set; }

        /// <summary>
        /// Gets or sets VM start end date.
        /// </summary>
        public DateTime? VMStartEndDate { get; set; }

        /// <summary>
        /// Gets or sets ClientSessionValidateDate
        /// </summary>
        public DateTime? ClientSessionValidateDate { get; set; }

        /// <summary>
        /// Gets or sets ServerSessionValidateDate
        /// </summary>
        public DateTime? ServerSessionValidateDate { get; set; }

        /// <summary>
        /// Gets or sets EstablishmentDate
        /// </summary>
        public DateTime? EstablishmentDate { get; set; }

        /// <summary>
        /// Gets or sets HdxStartDate
        /// </summary>
        public DateTime? HdxStartDate { get; set; }

        /// <summary>
        /// Gets or sets HdxEndDate
        /// </summary>
        public DateTime? HdxEndDate { get; set; }

        /// <summary>
        /// Gets or sets AuthenticationDuration
        /// </summary>
        public Int32? AuthenticationDuration { get; set; }

        /// <summary>
        /// Gets or sets GpoStartDate
        /// </summary>
        public DateTime? GpoStartDate { get; set; }

        /// <summary>
        /// Gets or sets GpoEndDate
        /// </summary>
        public DateTime? GpoEndDate { get; set; }

        /// <summary>
        /// Gets or sets LogOnScriptsStartDate
        /// </summary>
        public DateTime? LogOnScriptsStartDate { get; set; }

        /// <summary>
        /// Gets or sets LogOnScriptsEndDate
        /// </summary>
        public DateTime? LogOnScriptsEndDate { get; set; }

        /// <summary>
        /// Gets or sets ProfileLoadStartDate
        /// </summary>
        public DateTime? ProfileLoadStartDate { get; set; }

        /// <summary>
        /// Gets or sets ProfileLoadEndDate
        /// </summary>
        public DateTime? ProfileLoadEndDate { get; set; }

        /// <summary>
        /// Gets or sets InteractiveStartDate
        /// </summary>
        public DateTime? InteractiveStartDate { get; set; }

        /// <summary>
        /// Gets or sets InteractiveEndDate
        /// </summary>
        public DateTime? InteractiveEndDate { get; set; }

        /// <summary>
        /// Gets or sets the Session Key field of the associated Session object.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Gets or sets the Session object which is associated with the Connection object.
        /// </summary>
        public virtual Session Session { get; set; }
    }
}
