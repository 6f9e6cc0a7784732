namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// connection State
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Session connected.
        /// </summary>
        Connected = 1,

        /// <summary>
        /// Session disconneted.
        /// </summary>
        Disconnected = 2,

        /// <summary>
        /// Session terminated.
        /// </summary>
        Terminated = 3,

        /// <summary>
        /// Session connecting.
        /// </summary>
        PreparingSession = 4,

        /// <summary>
        /// Session active
        /// </summary>
        Active = 5,

        /// <summary>
        /// Session reconnecting.
        /// </summary>
        Reconnecting = 6,

        /// <summary>
        /// Session is not brokered.
        /// </summary>
        NonBrokeredSession = 7,

        /// <summary>
        /// Other connection state.
        /// </summary>
        Other = 8,

        /// <summary>
        /// Session pending.
        /// </summary>
        Pending = 9
    }
}
