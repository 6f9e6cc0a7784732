namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration describing the summary states of a notification.
    /// </summary>
    public enum NotificationSummaryState
    {
        /// <summary>
        /// Unknown is 0; Healthy is 3 by position, not by severity.
        /// </summary>
        Unknown,
        Warning,
        Critical,
        Healthy,
        Dismissed
    }
}
