using System.ComponentModel;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration that describes the various states of a notification-group.
    /// </summary>
    [Description("thumbprint=L5lqKCtdFZsSXUcxsj7oCPXH3TFAmEFQXjBXkk9u36Y=")]
    public enum NotificationGroupState
    {
        /// <summary>
        /// Enabled
        /// </summary>
        Enabled =0,
        /// <summary>
        /// Disabled
        /// </summary>
        Disabled=1,
        /// <summary>
        /// Deleted
        /// </summary>
        Deleted =2
    }
}
