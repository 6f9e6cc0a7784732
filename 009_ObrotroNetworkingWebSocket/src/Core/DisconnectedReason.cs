/*
 * Reasons a connection can end: owner stop, local or remote close, timeout, disposal, accept,
 * connect, send or receive errors, and removal or fault of a virtual connection.
 */
namespace Obrotro.Networking.WebSocket.Core
{
    public enum DisconnectedReason
    {
        None,
        OwnerStop,
        LocalClose,
        RemoteClose,
        VirtualConnectionRemoved,
        Timeout,
        ErrorAcceptingConnection,
        ErrorConnecting,
        ClientDisposed,
        ErrorReceiving,
        ErrorSending,
        VirtualConnectionFaulted,
    }
}
