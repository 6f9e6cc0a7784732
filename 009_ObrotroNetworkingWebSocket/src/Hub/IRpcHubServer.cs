using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Hub;

/// <summary>
/// The hub server's service, which its clients call: the hub operations (check-in, properties).
/// </summary>
[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
interface IRpcHubServer : IRpcHub
{
}
