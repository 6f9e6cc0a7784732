/*
 * Holds SNMP connection settings as plain fields: host, port, sender, two passwords with their
 * protocol codes, engine id, community string and protocol.
 */
namespace Obrotro.Monitor.Model.Pnaa
{
    public class NotificationSnmpConfiguration : EntityBase
    {
        #region Constructors

        public NotificationSnmpConfiguration()
            : base()
        {
            Id = 0;
        }

        #endregion Constructors

        public long Id { get; set; }

        public string HostName { get; set; }

        public int Port { get; set; }

        public string Sender { get; set; }

        public string AuthPassword { get; set; }

        public string PrivatePassword { get; set; }

        /// <summary>
        /// The protocol fields are plain ints with no enum here, so any number is accepted as is.
        /// </summary>
        public int AuthPasswordProtocol { get; set; }

        public int PrivatePasswordProtocol { get; set; }

        public string EngineId { get; set; }

        public string CommunityString { get; set; }

        public int Protocol { get; set; }
    }
}
