/*
 * Converts a rule action between the model's int-coded action type and a serializable string name.
 * The constructor casts the int to NotificationRuleActionType and stores the member's name. Copy
 * maps that name back through MonitorEnumConverter.StringToActionType and stores the int. Id is
 * copied as is both ways.
 */
namespace Obrotro.Monitor.Notifications.PowerShell
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Model.Pnaa;
    
    /// <summary>
    /// Monitor Notification Rule Action
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
        Justification = "Argument is validated in upper layers of calls.")]
    [DataContract]
    public class MonitorNotificationRuleAction
    {
        public MonitorNotificationRuleAction(NotificationRuleAction notificationRuleAction)
        {
            Id = notificationRuleAction.Id;
            // "G" gives the member name when the int matches a member. An int with no matching
            // member gives its digits as text instead.
            NotificationActionType = ((NotificationRuleActionType)notificationRuleAction.NotificationRuleActionType).ToString("G");
        }

        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public string NotificationActionType { get; set; }

        /// <summary>
        /// Create a model notification rule action from contract notification rule action
        /// </summary>
        public static NotificationRuleAction Copy(MonitorNotificationRuleAction monitorNotificationAction)
        {
            // Returns a new model action. How an unknown name is handled is up to
            // StringToActionType.
            return new NotificationRuleAction()
            {
                Id = monitorNotificationAction.Id,
                NotificationRuleActionType = (int)MonitorEnumConverter.StringToActionType(monitorNotificationAction.NotificationActionType)
            };
        }
    }
}
