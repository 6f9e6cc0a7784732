#region

using System;
using Obrotro.Fma.Monitor.BrokerCodes;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This class represents a connection failure
    /// </summary>
    public class ConnectionFailureLog : EntityBase
    {
        /// <summary>
        /// Typed backing field for the failure reason. The public int property converts to and from
        /// it.
        /// </summary>
        private SessionFailureCode connectionFailureEnumValue;

        /// <summary>
        /// Log row for one connection failure of a session.
        /// </summary>
        public ConnectionFailureLog()
        {
            // 0 marks the row as unsaved. The database assigns the identity value.
            Id = 0; // Since this is an identity field 
        }

        /// <summary>
        ///     Unique id of connectionFailure which auto increments
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        ///     Session key of the session which failure belongs too.
        /// </summary>
        public Guid SessionKey { get; set; }

        // Note these properties are part of the public model but are NOT serialized. 
        // NHibernate also ignores them as it is configured to access private fields for mapping purposes

        /// <summary>
        ///     Session to which this failure log belongs too.
        /// </summary>
        public virtual Session Session { get; set; }

        /// <summary>
        ///     Date at which this failure occured.
        /// </summary>
        public DateTime FailureDate { get; set; }

        /// <summary>
        ///     Failure reason.
        /// </summary>
        public int ConnectionFailureEnumValue { get
            {
                // Returns the raw SessionFailureCode integer. Unknown codes are kept as they are.
                return (int)connectionFailureEnumValue;
            }
            set
            {
                connectionFailureEnumValue = (SessionFailureCode)value;
            }
        }
    }
}
