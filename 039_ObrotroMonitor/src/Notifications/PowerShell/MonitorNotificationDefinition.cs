/*
 * Wraps an INotificationDefinition for serialization. It copies the Priority and converts the
 * Condition into a MonitorNotificationConditionDefinition, which in turn converts the condition's
 * source and parameters.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Notifications.Interfaces;
    using Obrotro.Monitor.Notifications.PowerShell;

    [DataContract]
    public class MonitorNotificationDefinition
    {
        public MonitorNotificationDefinition(INotificationDefinition notificationDefinition)
        {
            Priority = notificationDefinition.Priority;
            // The whole condition tree is built here, when this object is constructed.
            Condition = new MonitorNotificationConditionDefinition(notificationDefinition.Condition);
        }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public MonitorNotificationConditionDefinition Condition { get; set; }
    }
}
