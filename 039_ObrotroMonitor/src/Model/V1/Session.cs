#region
using System;
using System.Collections.Generic;
using System.Globalization;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;
#endregion

namespace Obrotro.Monitor.Model.V1
{
    /// <summary>
    /// Session entity. State columns are integers backed by private enum-typed properties.
    /// </summary>
    public class Session : EntityBase
    {
        public Session()
        {
            // A new session begins as Pending and Active. Convert.ToInt32 on an enum yields its
            // underlying value, and invariant culture keeps the result independent of the thread
            // culture.
            ConnectionState = Convert.ToInt32(Enums.ConnectionState.Pending, CultureInfo.InvariantCulture);
            LifecycleState = Convert.ToInt32(Enums.LifecycleState.Active, CultureInfo.InvariantCulture);
            // The exit code starts as the integer of SessionFailureCode 1, so the column is never
            // left at the Int32 default.
            ExitCode = Convert.ToInt32((SessionFailureCode)1, CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     The guid used by UDF to mark the unique session.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        ///     The start date and time of the session.
        /// </summary>
        public Nullable<DateTime> StartDate { get; set; }

        /// <summary>
        ///     Last Logon Duration time - NEW in FMA 5.4.  This records the longest time taken to get to the desktop. If a
        ///     connection
        ///     fails and then succeeds, this duration is longer than the one stored in the failed connection. This is only
        ///     populated
        ///     when the session begins (regardless of if the connection was successful or not)
        /// </summary>
        public Nullable<Int32> LogOnDuration { get; set; }

        /// <summary>
        ///     The end date and time of the session.
        /// </summary>
        public Nullable<DateTime> EndDate { get; set; }

        /// <summary>
        ///     The most recent client machine-reported code explaining why the connection failed, if it did.

        /// </summary>
        public Int32 ExitCode { get; set; }

        /// <summary>
        ///     For failed sessions, we need to know the reason for failure.  This tells us if impacts to theh user, policy or
        ///     logistics are to blame.
        /// </summary>
        public virtual VShared.ConnectionFailureCategory Failure { get; set; }

        /// <summary>
        ///     Record when connection failure occurs.
        /// </summary>
        public Nullable<DateTime> FailureDate { get; set; }

        // Note these properties are part of the public model but are NOT serialized. 
        // NHibernate also ignores them as it is configured to access private fields for mapping purposes

        /// <summary>
        ///     The current transition state for the connection transition.

        /// </summary>
        private ConnectionState connectionState { get; set; }
        /// <summary>
        /// Reads and writes go through the private enum property. Getting the value back after a
        /// set always returns the same integer.
        /// </summary>
        public Int32 ConnectionState { get
            {
                return (int)connectionState;
            }
            set
            {
                connectionState = (ConnectionState)value;
            }
        }

        /// <summary>
        ///     The start time of the most current connection state.
        /// </summary>

        public DateTime ConnectionStateChangeDate { get; set; }


        /// <summary>
        ///     The DB enforced lifecycle state of the session.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Lifecycle state as an integer. The constructor sets it to Active.
        /// </summary>
        public Int32 LifecycleState { get
            {
                return (int)lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState)value;
            }
        }

        /// <summary>
        ///     The most recent connection.
        /// </summary>

        public Nullable<long> CurrentConnectionId { get; set; }

        /// <summary>
        ///     Current connection for the session
        /// </summary>
        public virtual Connection CurrentConnection { get; set; }

        /// <summary>
        ///     User that is uniquely identified by it's id.
        /// </summary>

        public Nullable<long> UserId { get; set; }

        /// <summary>
        /// User the session belongs to.
        /// </summary>
        public virtual User User { get; set; }

        /// <summary>
        ///     The machine that the session belongs to.
        /// </summary>

        public Nullable<Guid> MachineId { get; set; }

        /// <summary>
        ///     Machine the session belongs to.
        /// </summary>
        public virtual Machine Machine { get; set; }

        /// <summary>
        /// A list of connections belonging to the Session
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<Connection> Connections { get; set; }
    }
}
