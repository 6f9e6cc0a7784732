/*
 * Reports a failed outgoing connection attempt: the URI and options tried, the exception caught,
 * and the attempt's sequence number and time, all fixed in the constructor.
 */
using Obrotro.Networking.WebSocket.Core;
using System;

namespace Obrotro.Networking.WebSocket.Hub
{
    public sealed class RpcHubClientConnectingFailedEventArgs : EventArgs
    {
        public RpcHubClientConnectingFailedEventArgs(Uri uri, ConnectOptions connectOptions, Exception exceptionCaught, int connectSequence, DateTime connectTime)
        {
            Uri = uri;
            ConnectOptions = connectOptions;
            ExceptionCaught = exceptionCaught;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public Uri Uri { get; }

        public ConnectOptions ConnectOptions { get; }

        /// <summary>
        /// The only writable member; it stays at its default of TimeSpan.Zero unless a handler sets
        /// it.
        /// </summary>
        public TimeSpan ResetDelay { get; set; }

        public Exception ExceptionCaught { get; }

        public int ConnectSequence { get; }
        public DateTime ConnectTime { get; }
    }
}
