/*
 * Converts an email server configuration in both directions between the model
 * NotificationEmailServerConfiguration and a serializable form. The constructor reads the model
 * into DataMember properties, and the static Copy builds a new model from them. Seven values
 * travel each way: Id, Protocol, HostName, Port, Sender, RequiresAuthentication and UserName. No
 * other member of the model is read or set.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Monitor Notification Email server config
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationEmailServerConfiguration
    {
        /// <summary>
        /// A null argument throws NullReferenceException at the first property read.
        /// </summary>
        public MonitorNotificationEmailServerConfiguration(NotificationEmailServerConfiguration notificationEmailServerConfiguration)
        {
            Protocol = notificationEmailServerConfiguration.Protocol;
            Id = notificationEmailServerConfiguration.Id;
            HostName = notificationEmailServerConfiguration.HostName;
            Port = notificationEmailServerConfiguration.Port;
            Sender = notificationEmailServerConfiguration.Sender;
            RequiresAuthentication = notificationEmailServerConfiguration.RequiresAuthentication;
            UserName = notificationEmailServerConfiguration.UserName;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public long Port { get; set; }

        [DataMember]
        public string Sender { get; set; }

        [DataMember]
        public bool RequiresAuthentication { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Returns a new model object rather than updating an existing one. Model members outside
        /// the seven listed keep whatever the parameterless constructor gives them. A model passed
        /// through the constructor and then Copy comes back as a different instance with those
        /// seven values equal.
        /// </summary>
        public static NotificationEmailServerConfiguration Copy(MonitorNotificationEmailServerConfiguration monitorNotificationEmailServerConfiguration)
        {
            return new NotificationEmailServerConfiguration()
            {
                Id = monitorNotificationEmailServerConfiguration.Id,
                Protocol = monitorNotificationEmailServerConfiguration.Protocol,
                HostName = monitorNotificationEmailServerConfiguration.HostName,
                Port = monitorNotificationEmailServerConfiguration.Port,
                Sender = monitorNotificationEmailServerConfiguration.Sender,
                RequiresAuthentication = monitorNotificationEmailServerConfiguration.RequiresAuthentication,
                UserName = monitorNotificationEmailServerConfiguration.UserName
            };
        }
    }
}
