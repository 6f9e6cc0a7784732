/*
 * Contract between gateways: one-way connection updates and dispatch-failure reports, reusing the
 * failure request type of IRpcGatewayClient.
 */
using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Hub;

[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
interface IRpcInterGateway
{
    [OperationContract(IsOneWay = true)]
    void UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request);

    [OperationContract(IsOneWay = true)]
    void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
}
