/*
 * Builds RpcEncoders from creation parameters, alongside a settable IRpcEncoderStreamHook.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    public interface IRpcEncodersFactory
    {
        IRpcEncoderStreamHook StreamHook { get; set; }

        RpcEncoders Create(RpcEncodersCreationParamters parameters);
    }
}
