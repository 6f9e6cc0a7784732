/*
 * Service contract made only of one-way operations, carrying connection updates and reports of
 * failed forwards or dispatches; being one-way, these calls return no reply to the caller.
 */
using System.ServiceModel;

namespace Obrotro.Networking.WebSocket.Hub;

[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
interface IRpcGatewayClient
{
    [OperationContract(IsOneWay = true)]
    void UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request);

    [OperationContract(IsOneWay = true)]
    void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);

    [OperationContract(IsOneWay = true)]
    void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
}
