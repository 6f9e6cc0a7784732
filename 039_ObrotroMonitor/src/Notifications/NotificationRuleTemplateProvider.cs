namespace Obrotro.Monitor.Notifications
{
    using Obrotro.Monitor.Model.Pnaa;
    using Obrotro.Monitor.Notifications.Interfaces;
    using Obrotro.Monitor.Notifications.Pnaa;

    /// <summary>
    /// The rule template of a notification rule: the template that the rule names by its template id.
    /// </summary>
    public static class NotificationRuleTemplateProvider
    {
        public static IRuleTemplate GetRuleTemplate(NotificationRule notificationRule)
        {
            return notificationRule == null ? null : new MonitorModelRuleTemplate { Id = notificationRule.NotificationTemplateId };
        }
    }
}
