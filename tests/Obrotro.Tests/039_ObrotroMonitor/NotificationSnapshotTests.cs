/*
 * Checks two monitor notification snapshots: an enum-element snapshot built from a rule-template
 * element for one culture must survive a DataContractSerializer round trip, and a rule wrapped in
 * MonitorNotificationRule and copied back against a template must keep its actions.
 */
namespace Obrotro.Tests.Part039
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;
    using Obrotro.Monitor.Notifications.Interfaces;
    using Obrotro.Monitor.Notifications.Pnaa;
    using Obrotro.Monitor.Notifications.PowerShell;
    using Xunit;

    public class NotificationSnapshotTests
    {
        /// <summary>An enum choice's snapshot keeps its id, texts, value and type through the data contract serializer.</summary>
        [Fact]
        public void EnumElementSnapshot_KeepsItsFieldsWhenSerialized()
        {
            // The element has id "high", one en-US name, one en-US description, Int32 as its value
            // type and "2" as its value.
            var element = new NotificationRuleTemplateParameterEnumElement("high", new[] { new LocalizedString("en-US", "High") },
                new[] { new LocalizedString("en-US", "Above the limit") }, RuleTemplateParameterValueType.Int32, "2");
            var serializer = new DataContractSerializer(typeof(MonitorNotificationRuleTemplateParameterEnumElement));
            var stream = new MemoryStream();
            // The snapshot is taken for en-US, so its CultureName, Name and Description are
            // expected to come from the en-US entries.
            serializer.WriteObject(stream, new MonitorNotificationRuleTemplateParameterEnumElement(new CultureInfo("en-US"), element));
            // The stream is rewound after writing; without this ReadObject would start at the end
            // of the stream.
            stream.Position = 0;

            var copy = (MonitorNotificationRuleTemplateParameterEnumElement)serializer.ReadObject(stream);

            Assert.Equal(new[] { "high", "en-US", "High", "Above the limit", "2" }, new[] { copy.Id, copy.CultureName, copy.Name, copy.Description, copy.Value });
            Assert.Equal(RuleTemplateParameterValueType.Int32, copy.ValueType);
        }

        /// <summary>A rule's actions are kept when its snapshot is copied back into a rule.</summary>
        [Fact]
        public void RuleCopiedBack_KeepsItsActions()
        {
            var rule = new NotificationRule { Id = 4, Name = "Load", NotificationRuleActions = new[] { new NotificationRuleAction { Id = 7, NotificationRuleActionType = 1 } } };
            // The template's parameter dictionary is empty, so the copy has no template parameters
            // to resolve for this rule.
            var template = new MonitorModelRuleTemplate { TemplateParameters = new Dictionary<string, IRuleTemplateParameter>() };

            var copy = MonitorNotificationRule.Copy(new MonitorNotificationRule(rule), template);

            // Each action is flattened to "Id:Type", so action 7 of type 1 gives "7:1".
            Assert.Equal(new[] { "7:1" }, copy.NotificationRuleActions.Select(a => a.Id + ":" + a.NotificationRuleActionType));
        }
    }
}
