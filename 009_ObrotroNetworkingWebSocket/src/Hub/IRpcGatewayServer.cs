using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Hub;

/// <summary>
/// The gateway server's service, which its gateway clients call; it shares the hub server's target.
/// </summary>
[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
interface IRpcGatewayServer : IRpcHub
{
}
