namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <remarks>The values are deliberately kept the same as 'AgentSessionEvent'
    /// from the eSession code. If you change something here, recheck
    /// the code that performs conversions with eSession</remarks>
    public enum AgentSessionEvent
    {
        /// <summary>
        /// Members are numbered implicitly from 0, so reordering or inserting one changes every
        /// later value.
        /// </summary>
        Logon,
        LogonComplete,
        Disconnect,
        Reconnect,
        ShadowConnect,
        ShadowDisconnect,
        Linger,
        PreLogoff,
        Logoff,
        Terminate,
        UserToken,
        AppNotify,
        Connect,
        PreparingSession,
        /// <summary>
        /// Explicit 100 keeps Undefined fixed however many events are added before it.
        /// </summary>
        Undefined = 100
    }
}
