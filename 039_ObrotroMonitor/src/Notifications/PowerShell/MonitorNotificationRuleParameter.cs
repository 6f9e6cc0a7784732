/*
 * Converts a rule parameter between the model NotificationRuleParameter and a serializable form.
 * The parameter type travels as a name: the constructor casts the int to
 * NotificationRuleParameterType and takes its "G" name. Copy maps the name back with
 * MonitorEnumConverter.StringToParameterType. Id, TemplateParameterId, Value and
 * NotificationRuleId are copied unchanged both ways. MonitorNotificationRule uses both paths and
 * sets NotificationRuleId on these objects before calling Copy.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.Pnaa;
    using Obrotro.Monitor.Notifications.Interfaces;

    /// <summary>
    /// Monitor Notification Rule Parameter
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationRuleParameter
    {
        public MonitorNotificationRuleParameter(NotificationRuleParameter notificationRuleParameter)
        {
            this.Id = notificationRuleParameter.Id;
            this.TemplateParameterId = notificationRuleParameter.TemplateParameterId;
            // An int that matches no member becomes its digits rather than a name. The way back
            // then rests on how StringToParameterType reads that text.
            this.NotificationRuleParameterType = ((Obrotro.Monitor.Model.Enums.NotificationRuleParameterType)notificationRuleParameter.NotificationRuleParameterType).ToString("G");
            this.Value = notificationRuleParameter.Value;
            // Kept so that Copy can return it. MonitorNotificationRule.Copy overwrites it with the
            // rule's Id.
            this.NotificationRuleId = notificationRuleParameter.NotificationRuleId;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string TemplateParameterId { get; set; }

        [DataMember]
        public string NotificationRuleParameterType { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public long NotificationRuleId { get; set; }

        public static NotificationRuleParameter Copy(MonitorNotificationRuleParameter monitorNotificationRuleParameter)
        {
            // Value stays a string both ways; only the type is converted.
            return new NotificationRuleParameter()
            {
                Id = monitorNotificationRuleParameter.Id,
                TemplateParameterId = monitorNotificationRuleParameter.TemplateParameterId,
                NotificationRuleParameterType = (int)MonitorEnumConverter.StringToParameterType(monitorNotificationRuleParameter.NotificationRuleParameterType),
                Value = monitorNotificationRuleParameter.Value,
                NotificationRuleId = monitorNotificationRuleParameter.NotificationRuleId
            };
        }
    }
}
