namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// SessionControlOperation describes 2 type of actions: Logoff and Disconnect
    /// </summary>
    public enum SessionControlOperation
    {
        /// <summary>
        /// LogOff is 0 and Disconnect is 1, by implicit numbering.
        /// </summary>
        LogOff,
        Disconnect
    }

    /// <summary>
    /// SessionState describes the state of a session, used by the model in the SessionControlActionResponse
    /// </summary>
    public enum SessionState
    {
        Active,
        Connected,
        Disconnected,
        NonBrokeredSession,
        Terminated,
        PreparingSession,
        Reconnecting,
        Pending,
        Unknown,
        Other,
        Ended,
        Listening,
    }

    /// <summary>
    /// enum for Session support.
    /// </summary>
    // NOTE - Maintain this in exact sync with the SessionSupport Enum declared in the Broker, otherwise
    //        forced conversions will give incorrect results.
    public enum SessionSupport
    {
        /// <summary>
        /// This is converted by number, so every position must match the other enum. Unknown is 0,
        /// which is also the default for an uninitialized field.
        /// </summary>
        Unknown,
        SingleSession,
        MultiSession
    }

    public enum SessionControlActionFailureReason
    {
        Reason1,
        Reason2
    };

    public enum RunningApplicationType
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a defined member. A default-initialized value matches
        /// none of them.
        /// </summary>
        Local = 1,
        Hosted = 2,
        AppV = 3
    };
}
