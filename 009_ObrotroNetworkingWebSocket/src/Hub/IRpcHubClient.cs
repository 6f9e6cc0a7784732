/*
 * Hub contract extending IRpcHub with a server-list refresh and a pre-disconnect call;
 * ServiceKnownType lets RpcHubAcceptData travel where a base type is declared.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub;

[ServiceContract(Namespace = "http://schemas.obrotro.com/Obrotro.Networking.WebSocket")]
[ServiceKnownType(typeof(RpcHubAcceptData))]
interface IRpcHubClient : IRpcHub
{
    [OperationContract]
    Task<RpcHubRefreshServersListReply> RefreshServersListAsync(RpcHubRefreshServersListRequest request);

    [OperationContract]
    Task PreDisconnectAsync(Properties properties);
}
