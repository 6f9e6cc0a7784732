/*
 * Lets callers write RpcProxy<TContract> instead of passing typeof(TContract) to the base
 * constructor.
 */
namespace Obrotro.Networking.WebSocket.Rpc
{
    public sealed class RpcProxy<TContract> : RpcProxy
    {
        public RpcProxy()
            : base(typeof(TContract))
        {
        }
    }
}
