/*
 * Hub service contract: a connection check with a status reply, request-reply exchange and
 * multicast of Properties, and one-way send and multicast variants that return nothing.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub;

[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
interface IRpcHub
{
    [OperationContract]
    Task<RpcHubCheckConnectionReply> CheckConnectionAsync(RpcHubCheckConnectionRequest request);

    [OperationContract]
    Task<Properties> ExchangePropertiesAsync(Properties properties);

    [OperationContract]
    Task<Properties> MulticastPropertiesAsync(Properties properties);

    [OperationContract(IsOneWay = true)]
    void SendPropertiesOneWay(Properties properties);

    [OperationContract(IsOneWay = true)]
    void MulticastPropertiesOneWay(Properties properties);
}
