namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>Options of an <see cref="RpcHubInterGateway"/>: a hub server's, and how its client side starts.</summary>
    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        /// <summary>
        /// Whether starting waits for the first run that connects to the peer gateways, as a hub client's start waits
        /// for its first run; so a hub's start returns with its links to the running peers joined.
        /// </summary>
        public bool WaitForFirstClientRun { get; set; } = true;
    }
}
