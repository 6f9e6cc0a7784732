/*
 * Models one user session as an entity whose enum-valued states are exposed as int properties.
 * Each public int casts to and from a private enum-typed property, so the stored number and the
 * enum always agree. A new session starts in the Pending connection state (9), the Active
 * lifecycle state (0) and with the None failure exit code. Nullable keys link the session to its
 * current connection, its user and its machine, and each key is paired with a navigation property.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Model.VShared;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrotro.Monitor.Model.V2
{
    public class Session : EntityBase
    {
        #region Constructors

        public Session()
            : base()
        {
            // The Enums. prefix is required because, inside this class, ConnectionState and
            // LifecycleState name the int properties, not the enum types.
            this.ConnectionState = Convert.ToInt32(Enums.ConnectionState.Pending, CultureInfo.InvariantCulture);
            this.LifecycleState = Convert.ToInt32(Enums.LifecycleState.Active, CultureInfo.InvariantCulture);
            this.ExitCode = Convert.ToInt32(SessionFailureCode.None, CultureInfo.InvariantCulture);
        }

        #endregion Constructors
        public Guid SessionKey { get; set; }
        public DateTime? StartDate { get; set; }
        public int? LogOnDuration { get; set; }
        public DateTime? EndDate { get; set; }
        public int ExitCode { get; set; }
        public virtual ConnectionFailureCategory Failure { get; set; }
        public DateTime? FailureDate { get; set; }

        private ConnectionState connectionState { get; set; }

        /// <summary>
        /// Casting does not check the number, so any int, such as 42, is kept and read back
        /// unchanged.
        /// </summary>
        public int ConnectionState
        {
            get
            {
                return (int)this.connectionState;
            }
            set
            {
                this.connectionState = (ConnectionState)value;
            }
        }

        public DateTime ConnectionStateChangeDate { get; set; }

        private LifecycleState lifecycleState { get; set; }

        public int LifecycleState
        {
            get { return (int)this.lifecycleState; }
            set { this.lifecycleState = (LifecycleState)value; }
        }

        public long? CurrentConnectionId { get; set; }
        public virtual Connection CurrentConnection { get; set; }

        public long? UserId { get; set; }
        public virtual User User { get; set; }

        public Guid? MachineId { get; set; }
        public virtual Machine Machine { get; set; }

        private SessionType sessionType { get; set; }

        public int SessionType
        {
            get { return (int)this.sessionType; }
            set { this.sessionType = (SessionType)value; }
        }

        public virtual IList<Connection> Connections { get; set; }
        public bool IsAnonymous { get; set; }
        public virtual IList<ApplicationInstance> ApplicationInstances { get; set; }
    }
}
