using System.ComponentModel;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration that describes the various notification rule action types that are applicable to a notification.
    /// </summary>
    [Description("thumbprint=car/wUQLGpLObCebcdwRnJrw79lGxlO/RvRsN6y9nqU=")]
    public enum NotificationRuleActionType
    {
        /// <summary>
        /// A notification rule action of unknown class.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// A notification rule action email.
        /// </summary>
        Email = 1,
    }
}
