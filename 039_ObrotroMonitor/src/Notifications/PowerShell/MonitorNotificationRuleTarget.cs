/*
 * Converts a rule target and its values between the model NotificationRuleTarget and a
 * serializable form. The constructor turns the int target type into its ConditionTargetType name
 * and wraps each target value. Copy maps the name back through
 * MonitorEnumConverter.StringToTargetType and converts each value with
 * MonitorNotificationRuleTargetValue.Copy. MonitorNotificationRule keeps at most one of these and
 * sets its NotificationRuleId before calling Copy.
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
    /// Monitor Notification Rule Target
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationRuleTarget
    {
        public MonitorNotificationRuleTarget(NotificationRuleTarget notificationRuleTarget)
        {
            Id = notificationRuleTarget.Id;
            Name = notificationRuleTarget.Name;
            // "G" yields the member name. An int matching no member yields its digits.
            NotificationRuleTargetType = ((ConditionTargetType)notificationRuleTarget.NotificationRuleTargetType).ToString("G");
            // A null value collection becomes an empty list, so NotificationRuleTargetValues is
            // non-null right after construction.
            NotificationRuleTargetValues = new List<MonitorNotificationRuleTargetValue>((notificationRuleTarget.NotificationRuleTargetValues != null) ? notificationRuleTarget.NotificationRuleTargetValues.Select(x => new MonitorNotificationRuleTargetValue(x)) : new List<MonitorNotificationRuleTargetValue>());
            this.NotificationRuleId = notificationRuleTarget.NotificationRuleId;
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string NotificationRuleTargetType { get; set; }

        [DataMember]
        public long NotificationRuleId { get; set; }

        [DataMember]
        public IList<MonitorNotificationRuleTargetValue> NotificationRuleTargetValues { get; set; }

        /// <summary>
        /// Returns a new model target built from the scalar fields, then attaches freshly converted
        /// values.
        /// </summary>
        public static NotificationRuleTarget Copy(MonitorNotificationRuleTarget monitorNotificationRuleTarget)
        {
            var notificationRuleTarget = new NotificationRuleTarget()
            {
                Id = monitorNotificationRuleTarget.Id,
                Name = monitorNotificationRuleTarget.Name,
                NotificationRuleTargetType = (int)MonitorEnumConverter.StringToTargetType(monitorNotificationRuleTarget.NotificationRuleTargetType),
                NotificationRuleId = monitorNotificationRuleTarget.NotificationRuleId
            };

            // Each value keeps its own NotificationRuleTargetId; none is taken from this target's
            // Id. A null list gives an empty model list.
            notificationRuleTarget.NotificationRuleTargetValues = new List<NotificationRuleTargetValue>(monitorNotificationRuleTarget.NotificationRuleTargetValues != null ? monitorNotificationRuleTarget.NotificationRuleTargetValues.Select(MonitorNotificationRuleTargetValue.Copy) : new List<NotificationRuleTargetValue>());

            return notificationRuleTarget;
        }
    }
}
