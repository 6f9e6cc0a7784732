namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>A stream whose bytes a connection sends, in chunks, to the peer's target stream of the same id.</summary>
    public interface IRpcBytesSourceStream : IRpcBytesStream
    {
    }
}
