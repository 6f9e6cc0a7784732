namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>Options of an <see cref="RpcHubInterGateway"/>: a hub server's, and how its client side starts.</summary>
    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        /// <summary>Whether starting waits for the first run that connects to the peer gateways.</summary>
        public bool WaitForFirstClientRun { get; set; }
    }
}
