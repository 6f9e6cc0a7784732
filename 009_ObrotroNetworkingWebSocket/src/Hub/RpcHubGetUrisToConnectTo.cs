/*
 * From sequenced-timer event arguments, asynchronously yields the hub URI entries to connect to.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Hub
{
    public delegate Task<IEnumerable<RpcHubUriInfo>> RpcHubGetUrisToConnectTo(SequencedTimerEventArgs e);
}
