using System.Linq;

namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// An enumeration describing the sub-states that a notifications transcends 
    /// from its _BEGAN_ to _DISMISSED_ states
    /// </summary>
    /// <remarks>
    /// Note: all of these sub-states are non-terminal, which means that a notification
    /// object rests in its begin state until the notification is dismissed.
    /// </remarks>
    public enum NotificationState
    {
        /// <summary>
        /// The notification is in some unknown state.
        /// </summary>
        Unknown,

        /// <summary>
        /// The notification began.
        /// </summary>
        /// <remarks>
        /// This is the state that a notification rests in until it is dismissed or completed.
        /// </remarks>
        NotificationBegan,

        /// <summary>
        /// The notification is currently in a pending state.
        /// </summary>
        /// <remarks>
        /// In this state, a notification is active, but not triggered.
        /// </remarks>
        NotificationPending,

        /// <summary>
        /// The notification has gone from a pending state to a triggered state.
        /// </summary>
        NotificationTriggered,

        /// <summary>
        /// The notification was abandoned.
        /// </summary>
        NotificationAbandoned,

        /// <summary>
        /// The notification was preempted.
        /// </summary>
        NotificationPreempted,

        /// <summary>
        /// The notification was completed.
        /// </summary>
        NotificationCompleted,
        Begin,

    }
}
