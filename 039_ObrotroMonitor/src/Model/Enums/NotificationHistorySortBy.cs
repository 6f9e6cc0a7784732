namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the fields that a notification history list can be sorted by.
    /// </summary>
    public enum NotificationHistorySortBy
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Date is 1 and Severity 2, by position.
        /// </summary>
        Date,
        Severity
    }
}
