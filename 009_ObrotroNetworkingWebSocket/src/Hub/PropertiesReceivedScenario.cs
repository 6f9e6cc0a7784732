namespace Obrotro.Networking.WebSocket.Hub
{
    // Keep values in sync between projects
    public enum PropertiesReceivedScenario
    {
        /// <summary>
        /// Members have no explicit values, so their order fixes the numbers and must not change.
        /// </summary>
        OnConnected,
        SingleTarget,
        Multicast,
    }
}
