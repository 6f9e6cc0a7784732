namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <remarks>The values are deliberately kept the same as 'ProtocolType'
    /// from the ICA Gateway code. If you change something here, recheck
    /// the code that performs conversions with ICA Gateway</remarks>
    public enum AgentProtocol
    {
        /// <summary>
        /// Console, Ica and Rdp take the implicit values 0, 1 and 2, so inserting a member shifts
        /// every later value.
        /// </summary>
        ProtocolTypeConsole,    // locally connected session
        ProtocolTypeIca,        // connected using the Obrotro ICA protocol
        ProtocolTypeRdp,        // connected using RDP
        /// <summary>
        /// Explicit 10 leaves a gap after Rdp (2), so a new protocol can take 3 to 9 without moving
        /// Undefined.
        /// </summary>
        ProtocolTypeUndefined = 10
    }
}
