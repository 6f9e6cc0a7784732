using System;
using BrokerCodes = Obrotro.Fma.Monitor.BrokerCodes;
namespace Obrotro.Monitor.Model
{
    /// <summary>
    /// Represents the Connection Failure information
    /// </summary>
    public class ConnectionFailureLog: EntityBase
    {
        #region Instance Variables

        /// <summary>
        /// Kept as the broker enum, while the mapped property exposes it as an int.
        /// </summary>
        private BrokerCodes.SessionFailureCode connectionFailureEnumValue;

        #endregion Instance Variables

        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public ConnectionFailureLog()
        {
            Id = 0;
        }

        #endregion Instantiation

        #region Public Properties

        /// <summary>
        /// Represents the identity column from database.
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Represents the Session Key from database.
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// Represents one to one mapping to Session Entity
        /// </summary>
        public virtual Session Session { get; set; }

        /// <summary>
        /// Time at which the connection failed.
        /// </summary>
        public DateTime FailureDate { get; set; }

        /// <summary>
        /// The cast does not validate, so codes the enum does not name are kept as is.
        /// </summary>
        public int ConnectionFailureEnumValue
        {
            get
            {
                return (int)connectionFailureEnumValue;
            }
            set
            {
                connectionFailureEnumValue = (BrokerCodes.SessionFailureCode)value;
            }
        }
        #endregion Public Properties
    }
}
