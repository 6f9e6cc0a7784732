namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Possible values for a session brokering mode. Defines whether a session level action should target all
    /// or just one of a users sessions.
    /// </summary>
    public enum SessionBrokeringMode
    {
        /// <summary>
        /// UnInitialized is set explicitly to 0 so that a default or unset field is never mistaken
        /// for a real mode.
        /// </summary>
        UnInitialized = 0,
        SingleSession,
        MultiSession,
    }
}
