namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration describing the general lifecycle of a notification.
    /// </summary>
    public enum NotificationLifecycle
    {
        /// <summary>
        /// The notification is in an unknown lifecycle state.
        /// </summary>
        Unknown,

        /// <summary>
        /// The notification is in an active life cycle state.
        /// </summary>
        /// <remarks>
        /// In this state, the notification is active but may not be triggered yet.
        /// </remarks>
        NotificationActive,

        /// <summary>
        /// The notification is dismissed.
        /// </summary>
        /// <remarks>
        /// In this state, the notification is dismissed by the user.  Possibly, the
        /// notification was even acknowledged before being dismissed.  This state
        /// can only occur after the _BEGAN_ state.
        /// </remarks>
        NotificationDismissed,

        /// <summary>
        /// The notification is completed.
        /// </summary>
        /// <remarks>
        /// In this state, the notification was acknowledged and was remedied correctly.
        /// The notification may have passed through a _TRIGGERED_ state or even a _PREEMPTED_
        /// state before entering the complete state.  This state can only occur after the _BEGAN_ state.
        /// </remarks>
        NotificationComplete,
        Open,
        DISMISSED,
        OPENED,
    }
}
