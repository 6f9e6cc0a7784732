using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    ///   Describes the event information of the <see cref="DatagramClient.DisconnectedAsync" /> event.
    /// </summary>
    public sealed class DatagramDisconnectedEventArgs : DatagramConnectionEventArgs
	{
        /// <summary>
        /// Either argument may be null. Both are stored exactly as the client passes them.
        /// </summary>
        internal DatagramDisconnectedEventArgs(DatagramConnection datagramConnection, string closeStatusDescription, Exception exceptionCaught) : base(datagramConnection)
		{
            ExceptionCaught = exceptionCaught;
            CloseStatusDescription = closeStatusDescription;
        }

        /// <summary>
        ///   Gets the close status description.
        /// </summary>
        /// <value>The close status description.</value>
        public string CloseStatusDescription { get; }

        /// <summary>
        ///   Gets the exception caught, if any.
        /// </summary>
        /// <value>The exception caught, if any.</value>
        public Exception ExceptionCaught { get; private set; }
	}
}
