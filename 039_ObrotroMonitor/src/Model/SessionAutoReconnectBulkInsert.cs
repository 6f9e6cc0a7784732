using Obrotro.Monitor.Model.Enums;
using System;

namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the property for attributes of a Session Auto-Reconnect
    /// </summary>
    [TableInfo(Name = "SessionAutoReconnect")]
    public class SessionAutoReconnectBulkInsert
    {
        #region Instance Variables

        /// <summary>
        /// Represents the auto reconnection type as enum.
        /// </summary>
        /// <remarks>
        /// This variable is kept private to ensure that no additional values are added, thereby breaking backward
        /// compatibility of reports.
        /// </remarks>
        private SessionAutoReconnectType autoReconnectType;

        #endregion Instance Variables

        #region Instantiation

        /// <summary>
        /// Default constructor of the SessionAutoReconnect class
        /// </summary>
        public SessionAutoReconnectBulkInsert()
        {
            // Default constructor
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Represents the property for Id.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Session Key of the associated session to which the auto reconnections are mapped
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Represents the latest ConnectionId during the time of initiating auto reconnect
        /// </summary>
        public long ConnectionId { get; set; }

        /// <summary>
        /// Represents the current auto reconnection count
        /// </summary>
        public int AutoReconnectCount { get; set; }

        /// <summary>
        /// Represents the auto reconnection type of the instance using an integer value.
        /// </summary>
        public int AutoReconnectType
        {
            // Any int is accepted and kept as is, because the enum cast never checks the value
            // against the named members.
            get
            {
                return (int)this.autoReconnectType;
            }

            set
            {
                // The cast does not validate, so a value with no named member is stored and
                // returned unchanged.
                this.autoReconnectType = (SessionAutoReconnectType)value;
            }
        }

        /// <summary>
        /// Represents the event date (time in UTC) at which the session was auto-reconnected
        /// </summary>
        public DateTime EventTimestamp { get; set; }

        /// <summary>
        /// Represents the date which got inserted in database
        /// This property is required for generating health check logic.
        /// e.g.: Active Sessions with majority of the Auto-ReconnectCount between value 1 to 20
        /// </summary>
        public DateTime CreatedDate { get; set; }

        #endregion Public Properties
    }

    /// <summary>
    /// Adds the Session navigation to the bulk insert shape, so both types map to the same columns.
    /// </summary>
    public class SessionAutoReconnect: SessionAutoReconnectBulkInsert
    {
        /// <summary>
        /// Virtual property Session.
        /// </summary>
        public virtual Session Session { get; set; }
    }
}
