/*
 * Pairs a session failure code with a broader failure category, both stored as ints over private
 * enum fields. Category follows ConnectionFailureType, so 3 is NoCapacityAvailable. The implicit
 * members continue from Configuration = 5, so Undefined is 6 and All is 7.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

namespace Obrotro.Monitor.Model.VShared
{
    public class ConnectionFailureCategory : EntityBase
    {
        private SessionFailureCode connectionFailureEnumValue;
        private ConnectionFailureType category;

        #region Constructors

        public ConnectionFailureCategory()
            : base()
        {
            this.Id = 0;
        }

        #endregion Constructors
        public long Id { get; set; }

        public int ConnectionFailureEnumValue
        {
            get
            {
                return (int)this.connectionFailureEnumValue;
            }
            set
            {
                this.connectionFailureEnumValue = (SessionFailureCode)value;
            }
        }

        public int Category
        {
            get { return (int)this.category; }
            set { this.category = (ConnectionFailureType)value; }
        }
    }
}
