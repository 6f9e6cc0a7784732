/*
 * Carries one target value between the model NotificationRuleTargetValue and a serializable form:
 * its Id, its string Value and the Id of the target it belongs to. The constructor reads the
 * model, and Copy builds a new model from the same three properties.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Pnaa;

    /// <summary>
    /// Monitor Notification Rule Target Value
    /// </summary>
    [DataContract]
    public class MonitorNotificationRuleTargetValue
    {
        public MonitorNotificationRuleTargetValue(NotificationRuleTargetValue notificationRuleTargetValue)
        {
            this.Id = notificationRuleTargetValue.Id;
            this.Value = notificationRuleTargetValue.Value;
            this.NotificationRuleTargetId = notificationRuleTargetValue.NotificationRuleTargetId;
            this.NotificationRuleTargetId = notificationRuleTargetValue.NotificationRuleTargetId;
        }

        /// <summary>
        /// Returns a new model object. The link to the target is by Id only; no target object is
        /// set.
        /// </summary>
        public static NotificationRuleTargetValue Copy(MonitorNotificationRuleTargetValue monitorNotificationRuleTargetValue)
        {
            return new NotificationRuleTargetValue()
            {
                Id = monitorNotificationRuleTargetValue.Id,
                Value = monitorNotificationRuleTargetValue.Value,
                NotificationRuleTargetId = monitorNotificationRuleTargetValue.NotificationRuleTargetId
            };
        }

        /// <summary>
        /// On the wire, data contract members are ordered alphabetically by default, not by where
        /// they sit in the source.
        /// </summary>
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public long NotificationRuleTargetId { get; set; }
    }
}
