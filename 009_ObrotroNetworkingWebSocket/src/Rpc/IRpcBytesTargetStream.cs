namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>A stream into which a connection writes the bytes that the peer's source stream of its id sends.</summary>
    public interface IRpcBytesTargetStream : IRpcBytesStream
    {
    }
}
