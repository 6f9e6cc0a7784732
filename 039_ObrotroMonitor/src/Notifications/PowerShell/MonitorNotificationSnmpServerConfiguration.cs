/*
 * Copies an SNMP server configuration into a data-contract form and back. The constructor reads
 * each setting from the model NotificationSnmpConfiguration and stores Id, Port and the two
 * password protocol values as long. The static Copy creates a fresh model object from the stored
 * values, and the two directions assign the same eleven fields.
 */
using System.Runtime.Serialization;
using Obrotro.Monitor.Model.Pnaa;

namespace Obrotro.Monitor.Notifications.PowerShell
{
    [DataContract]
    public class MonitorNotificationSnmpServerConfiguration
    {
        /// <summary>
        /// A null configuration throws NullReferenceException on the first read, before any
        /// property is set.
        /// </summary>
        public MonitorNotificationSnmpServerConfiguration(NotificationSnmpConfiguration notificationSnmpServerConfiguration)
        {
            Id = notificationSnmpServerConfiguration.Id;
            HostName = notificationSnmpServerConfiguration.HostName;
            Port = notificationSnmpServerConfiguration.Port;
            Sender = notificationSnmpServerConfiguration.Sender;
            EngineId = notificationSnmpServerConfiguration.EngineId;
            // Password and community values are copied unchanged, so they become part of the
            // serialized data contract along with the other members.
            AuthPassword = notificationSnmpServerConfiguration.AuthPassword;
            AuthPasswordProtocol = notificationSnmpServerConfiguration.AuthPasswordProtocol;
            PrivatePasswordProtocol = notificationSnmpServerConfiguration.PrivatePasswordProtocol;
            PrivatePassword = notificationSnmpServerConfiguration.PrivatePassword;
            CommunityString = notificationSnmpServerConfiguration.CommunityString;
            Protocol = notificationSnmpServerConfiguration.Protocol;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public long Port { get; set; }

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public string AuthPassword { get; set; }

        [DataMember]
        public string PrivatePassword { get; set; }

        [DataMember]
        public long AuthPasswordProtocol { get; set; }

        [DataMember]
        public long PrivatePasswordProtocol { get; set; }

        [DataMember]
        public string EngineId { get; set; }

        [DataMember]
        public string CommunityString { get; set; }

        [DataMember]
        public int Protocol { get; set; }

        /// <summary>
        /// Copy reads every property of its argument, so a null argument throws
        /// NullReferenceException; it creates a new object and leaves the argument unchanged.
        /// </summary>
        public static NotificationSnmpConfiguration Copy(MonitorNotificationSnmpServerConfiguration monitorNotificationSnmpServerConfiguration)
        {
            // Id, Port and both protocol values go through explicit (int) casts from their long
            // properties, while Protocol is already int and is assigned directly.
            return new NotificationSnmpConfiguration()
            {
                Id = (int)monitorNotificationSnmpServerConfiguration.Id,
                HostName = monitorNotificationSnmpServerConfiguration.HostName,
                Port = (int)monitorNotificationSnmpServerConfiguration.Port,
                Sender = monitorNotificationSnmpServerConfiguration.Sender,
                AuthPassword = monitorNotificationSnmpServerConfiguration.AuthPassword,
                AuthPasswordProtocol = (int)monitorNotificationSnmpServerConfiguration.AuthPasswordProtocol,
                PrivatePassword = monitorNotificationSnmpServerConfiguration.PrivatePassword,
                PrivatePasswordProtocol = (int) monitorNotificationSnmpServerConfiguration.PrivatePasswordProtocol,
                EngineId = monitorNotificationSnmpServerConfiguration.EngineId,
                CommunityString = monitorNotificationSnmpServerConfiguration.CommunityString,
                Protocol = monitorNotificationSnmpServerConfiguration.Protocol
            };
        }
    }
}
