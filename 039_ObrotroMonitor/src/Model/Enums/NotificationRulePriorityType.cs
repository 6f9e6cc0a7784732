namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the different priority of notifications.
    /// </summary>
    public enum NotificationRulePriorityType
    {
        /// <summary>
        /// No Unknown member, so the default 0 is Alarm.
        /// </summary>
        Alarm,
        Alert,
        Critical,
        Warning,
    }
}
