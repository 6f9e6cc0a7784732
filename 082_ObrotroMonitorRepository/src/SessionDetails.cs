using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// The key is the creation time rather than a stable identity, moved forward by a millisecond
    /// when needed so that two rows made in the same clock tick each get their own key.
    /// </summary>
    [DataServiceKey("Id")]
    public class SessionDetails
    {
        public SessionDetails()
        {
            Id = ServiceKeyTime.Next();
        }

        public DateTime Id { get; set; }

        public string UserName { get; set; }

        public string DeliveryGroupName { get; set; }

        public string MachineName { get; set; }

        public DateTime? SessionStart { get; set; }

        public DateTime? SessionEnd { get; set; }

       public Guid SessionKey { get; set; }
    }

    public class SessionDetailsV2 : SessionDetails
    {
        public SessionDetailsV2() : base ()
        {
        }

        public int SessionAutoReconnectCount { get; set; }
    }

    [DataServiceKey("Id")]
    public class SessionAutoReconnectLog
    {
        public SessionAutoReconnectLog()
        {
            Id = ServiceKeyTime.Next();
        }
        public DateTime Id { get; set; }
        public DateTime EventTimestamp { get; set; }
        
        /// <summary>
        /// This exposes the stored enum as its integer value; the setter casts any integer without
        /// checking it against the enum.
        /// </summary>
        public int AutoReconnectType
        {
            get
            {
                return (int)autoReconnectType;
            }
            set
            {
                autoReconnectType = (Monitor.Model.Enums.SessionAutoReconnectType)value;
            }
        }

        public string ClientIPAddress { get; set; }
        
        public string ClientName { get; set; }

        private Monitor.Model.Enums.SessionAutoReconnectType autoReconnectType;
    }
}
