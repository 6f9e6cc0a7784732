using System.Diagnostics.CodeAnalysis;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    ///   Describes the event information of the <see cref="DatagramClient.ConnectedAsync" /> event.
    /// </summary>
    public sealed class DatagramConnectedEventArgs : DatagramConnectionEventArgs
    {
        /// <summary>
        /// Carries only the connection, so Datagram is null and IsText is false.
        /// </summary>
        internal DatagramConnectedEventArgs(DatagramConnection datagramConnection) : base(datagramConnection)
        {
        }
    }
}
