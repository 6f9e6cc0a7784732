/*
 * Streaming contract: query the available sources, synchronously or asynchronously, and send
 * streams asynchronously, each with its own request and reply types.
 */
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public interface IRpcStreamer
    {
        RpcStreamingGetSourcesReply GetSources(RpcStreamingGetSourcesRequest request);
        Task<RpcStreamingGetSourcesReply> GetSourcesAsync(RpcStreamingGetSourcesRequest request);
        Task<RpcStreamingSendStreamsReply> SendStreamsAsync(RpcStreamingSendStreamsRequest request);
    }
}
