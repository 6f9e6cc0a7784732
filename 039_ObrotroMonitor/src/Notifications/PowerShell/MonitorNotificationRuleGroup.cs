/*
 * Carries a notification rule group between the model NotificationRuleGroup and a serializable
 * form. The constructor copies the scalar fields, turns the int group state into its
 * NotificationGroupState name, and wraps each model rule in a MonitorNotificationRule, so the
 * rules travel with the group. Copy goes back for the group alone. It maps the state name through
 * MonitorEnumConverter.StringToGroupState and sets no rules on the model, so any rules must be
 * converted on their own, for example with MonitorNotificationRule.Copy.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Monitor Notifications RuleGroup
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationRuleGroup
    {
         public MonitorNotificationRuleGroup(NotificationRuleGroup notificationRuleGroup)
        {
            Id = notificationRuleGroup.Id;
            Name = notificationRuleGroup.Name;
            Description = notificationRuleGroup.Description;
            Webhook = notificationRuleGroup.Webhook;
            // A null flag on the model becomes false here. Copy passes this value back as it
            // stands.
            IsSnmpEnabled = (notificationRuleGroup.IsSnmpEnabled == null) ? false : notificationRuleGroup.IsSnmpEnabled;
            // "G" yields the member name. An int matching no member yields its digits.
            NotificationGroupState = ((Model.Enums.NotificationGroupState)notificationRuleGroup.NotificationGroupState).ToString("G");
            // A null rule list becomes an empty list. Each rule is fully converted, including its
            // parameters, actions and first target.
            NotificationRules = new List<MonitorNotificationRule>((notificationRuleGroup.NotificationRules != null) ? notificationRuleGroup.NotificationRules.Select(x => new MonitorNotificationRule(x)) : new List<MonitorNotificationRule>());
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }
        
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// IsRequired = false lets the serializer accept input without this member, which then
        /// stays at its default.
        /// </summary>
        [DataMember(IsRequired = false)]
        public string Webhook { get; set; }

        [DataMember(IsRequired = false)]
        public bool? IsSnmpEnabled { get; set; }

        [DataMember]
        public string NotificationGroupState { get; set; }

        [DataMember]
        public IList<MonitorNotificationRule> NotificationRules { get; set; }

        /// <summary>
        /// Create a model notification rule group from contract notification rule group
        /// </summary>
        public static NotificationRuleGroup Copy(MonitorNotificationRuleGroup monitorNotificationRuleGroup)
        {
            // Returns a new model group. NotificationRules is not part of this initializer.
            return new NotificationRuleGroup()
                {
                    Id = monitorNotificationRuleGroup.Id,
                    Name = monitorNotificationRuleGroup.Name,
                    Description = monitorNotificationRuleGroup.Description,
                    Webhook = monitorNotificationRuleGroup.Webhook,
                    IsSnmpEnabled = monitorNotificationRuleGroup.IsSnmpEnabled,
                    NotificationGroupState = (int)MonitorEnumConverter.StringToGroupState(monitorNotificationRuleGroup.NotificationGroupState)
                };
        }
    }
}
