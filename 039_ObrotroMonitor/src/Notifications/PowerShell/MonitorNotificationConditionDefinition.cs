/*
 * Builds a serializable copy of a notification condition from an INotificationConditionDefinition.
 * The constructor keeps only the FullName of the condition's Reference, wraps its Source in a
 * MonitorNotificationSourceDefinition, and copies each parameter into a new ParameterMapping list.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Notifications.Interfaces;
    using Obrotro.Monitor.Notifications.Interfaces;
    using Obrotro.Monitor.Notifications.Pnaa;
    using Obrotro.Monitor.Notifications.PowerShell;

    [DataContract]
    public class MonitorNotificationConditionDefinition
    {
        public MonitorNotificationConditionDefinition(INotificationConditionDefinition notificationConditionDefinition)
        {
            Id = notificationConditionDefinition.Id;
            Reference = notificationConditionDefinition.Reference.FullName;
            Parameters = new List<ParameterMapping>();
            this.Source = new MonitorNotificationSourceDefinition(notificationConditionDefinition.Source);
            // Each parameter becomes a ParameterMapping of its SourceId and TargetId, in the order
            // the source gives them. No parameters gives an empty list, not null.
            foreach (var p in notificationConditionDefinition.Parameters)
            {
                Parameters.Add(new ParameterMapping(p.SourceId, p.TargetId));
            }
            this.Operation = notificationConditionDefinition.Operation;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Reference { get; set; }

        [DataMember]
        public ICollection<ParameterMapping> Parameters { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public MonitorNotificationSourceDefinition Source { get; set; }
    }
}
