using System.ComponentModel;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the fields that a notification summary list can be sorted by.
    /// </summary>
    public enum NotificationSummarySortBy
    {
        /// <summary>
        /// Implicit values starting from Unknown at 0, in declaration order.
        /// </summary>
        Unknown,
        Date,
        NotificationId,
        NotificationState,
        PolicyName,
        PolicyId,
        Scope,
        SourceId,
        SourceName,
        SourceType,
        Category
    }
}
