/*
 * Carries a notification rule between the model NotificationRule and a serializable form. The
 * constructor flattens the model: parameter and action lists become lists of Monitor wrappers,
 * only the first target is kept, and the group is reduced to its Id. Copy goes the other way and
 * also completes the rule against a template. It stamps the rule's Id on the parameters and on the
 * target, and adds a default parameter for each template parameter the rule lacks. It then
 * converts parameters, actions and target back into model collections. Copy changes the
 * MonitorNotificationRule passed in, so the caller's object keeps these stamps and defaults.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;

    using Obrotro.Monitor.Notifications.Interfaces;

    /// <summary>
    /// Monitor Notification Rule
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationRule
    {
         public MonitorNotificationRule(NotificationRule notificationRule)
        {
            Id = notificationRule.Id;
            Enabled = notificationRule.Enabled;
            IsAggregate = notificationRule.IsAggregate;
            RuleName = notificationRule.Name;
            RuleDescription = notificationRule.Description;
            NotificationTemplateId = notificationRule.NotificationTemplateId;

            // A null model list becomes an empty list, so both lists are non-null right after
            // construction. Each element is wrapped by its own constructor.
            NotificationRuleParameters = new List<MonitorNotificationRuleParameter>((notificationRule.NotificationRuleParameters != null) ? notificationRule.NotificationRuleParameters.Select(x => new MonitorNotificationRuleParameter(x)): new List<MonitorNotificationRuleParameter>());
            NotificationRuleActions = new List<MonitorNotificationRuleAction>((notificationRule.NotificationRuleActions != null) ? notificationRule.NotificationRuleActions.Select(x => new MonitorNotificationRuleAction(x)) : new List<MonitorNotificationRuleAction>());

            // The model holds a collection of targets, but this form keeps one. With targets {A,
            // B}, only A, the first in enumeration order, is wrapped. A null or empty collection
            // leaves NotificationRuleTarget null.
            if (notificationRule.NotificationRuleTargets != null && notificationRule.NotificationRuleTargets.Count > 0)
            {
                this.NotificationRuleTarget = new MonitorNotificationRuleTarget(notificationRule.NotificationRuleTargets.First());
            }

            // Only the group's Id is kept. With no group, NotificationRuleGroupId stays null.
            if (notificationRule.NotificationRuleGroup != null)
            {
                this.NotificationRuleGroupId = notificationRule.NotificationRuleGroup.Id;
            }
        }

        [DataMember]
        public bool IsAggregate { get; set; }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public bool Enabled { get; set; }
        
        [DataMember]
        public string RuleName { get; set; }
        
        [DataMember]
        public string RuleDescription { get; set; }
        
        [DataMember]
        public string NotificationTemplateId { get; set; }

        [DataMember]
        public IList<MonitorNotificationRuleParameter> NotificationRuleParameters { get; set; }

        [DataMember]
        public MonitorNotificationRuleTarget NotificationRuleTarget { get; set; }

        [DataMember]
        public IList<MonitorNotificationRuleAction> NotificationRuleActions { get; set; }
        
        [DataMember]
        public long? NotificationRuleGroupId { get; set; }

        /// <summary>
        /// Filled by neither the constructor nor Copy. Copy takes its template through the
        /// ruleTemplate argument instead.
        /// </summary>
        [DataMember]
        public MonitorRuleTemplate RuleTemplate { get; set; }
        
        /// <summary>
        /// Create a model notification rule from contract notification rule
        /// </summary>
        public static NotificationRule Copy(MonitorNotificationRule monitorNotificationRule, IRuleTemplate ruleTemplate)
        {
            // The model starts with the scalar fields only. The group travels as its nullable Id,
            // not as a group object.
            NotificationRule model = new NotificationRule()
                {
                    Id = monitorNotificationRule.Id,
                    Name = monitorNotificationRule.RuleName,
                    Description = monitorNotificationRule.RuleDescription,
                    NotificationTemplateId = monitorNotificationRule.NotificationTemplateId,
                    NotificationRuleGroupId = monitorNotificationRule.NotificationRuleGroupId,
                    Enabled = monitorNotificationRule.Enabled,
                    IsAggregate = monitorNotificationRule.IsAggregate
                };

            // A null list is replaced on the argument itself, so the loops below can enumerate
            // without a check.
            monitorNotificationRule.NotificationRuleParameters = monitorNotificationRule.NotificationRuleParameters ?? new List<MonitorNotificationRuleParameter>();

            // Records which template parameters the rule already sets. Two parameters with the
            // same TemplateParameterId count once.
            HashSet<string> parameterIds = new HashSet<string>();
            foreach (var parameter in monitorNotificationRule.NotificationRuleParameters)
            {
                parameterIds.Add(parameter.TemplateParameterId);
                // Re-stamps each existing parameter with this rule's Id, changing the caller's
                // parameter objects.
                parameter.NotificationRuleId = monitorNotificationRule.Id;
            }

            // Copies into a new List before the Add calls below. An IList such as an array would
            // reject Add.
            monitorNotificationRule.NotificationRuleParameters = new List<MonitorNotificationRuleParameter>(monitorNotificationRule.NotificationRuleParameters);

            // Fill missing notification parameters with default values
            foreach (var templateParameterId in ruleTemplate.TemplateParameters.Keys)
            {
                // Example: template keys {a, b, c} and rule parameters for a and c add only b. It
                // gets b's DefaultValue and its ValueType cast to int.
                if (!parameterIds.Contains(templateParameterId))
                {
                    // The default is built as a model parameter pointing at the new model, then
                    // wrapped. The wrapper's constructor turns the int type into its name, which
                    // the Copy below maps back. Its Id is not set here.
                    monitorNotificationRule.NotificationRuleParameters.Add(new MonitorNotificationRuleParameter(
                            new NotificationRuleParameter() 
                            { 
                                NotificationRule = model,
                                NotificationRuleId = model.Id,
                                NotificationRuleParameterType = (int)ruleTemplate.TemplateParameters[templateParameterId].ValueType,
                                TemplateParameterId = templateParameterId,
                                Value = ruleTemplate.TemplateParameters[templateParameterId].DefaultValue
                            }));
                }
            }

            // The model always gets a target list, empty when the rule has no target.
            model.NotificationRuleTargets = new List<NotificationRuleTarget>();

            if (monitorNotificationRule.NotificationRuleTarget != null)
            {
                // Stamps the rule's Id on the target before copying, which also changes the
                // caller's target object. Its values keep their own target Ids.
                monitorNotificationRule.NotificationRuleTarget.NotificationRuleId = monitorNotificationRule.Id;
                model.NotificationRuleTargets.Add(MonitorNotificationRuleTarget.Copy(monitorNotificationRule.NotificationRuleTarget));
            }

            // Each parameter, added defaults included, converts back through
            // MonitorNotificationRuleParameter.Copy.
            model.NotificationRuleParameters = new List<NotificationRuleParameter>(monitorNotificationRule.NotificationRuleParameters != null ? monitorNotificationRule.NotificationRuleParameters.Select(MonitorNotificationRuleParameter.Copy) : new List<NotificationRuleParameter>());
            // A null action list yields an empty model list. Each action's type name is mapped
            // back to an int by MonitorNotificationRuleAction.Copy.
            model.NotificationRuleActions = new List<NotificationRuleAction>(monitorNotificationRule.NotificationRuleActions != null ? monitorNotificationRule.NotificationRuleActions.Select(MonitorNotificationRuleAction.Copy) : new List<NotificationRuleAction>());

            return model;
        }
    }
}
