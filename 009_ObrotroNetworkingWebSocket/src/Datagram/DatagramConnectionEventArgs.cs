using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    ///   Describes the connection event information used on any event handler.
    /// </summary>
    public class DatagramConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Used for connection-only events, so Datagram stays null and the datagram readers must
        /// not be called.
        /// </summary>
        internal DatagramConnectionEventArgs(DatagramConnection datagramConnection)
        {
            Connection = datagramConnection;
        }

        internal DatagramConnectionEventArgs(DatagramConnection datagramConnection, Stream message, bool isText)
        {
            Connection = datagramConnection;
            Datagram = message;
            IsText = isText;
        }

        /// <summary>
        ///   Gets the connection.
        /// </summary>
        /// <value>The connection.</value>
        public DatagramConnection Connection { get; private set; }

        public Stream Datagram { get; private set; }
        public bool IsText { get; private set; }

        /// <summary>
        ///   Gets the datagram received in a byte array.
        /// </summary>
        /// <returns>byte[].</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] GetBlob()
        {
            // Sized from Length, so the stream must support Length. This is a single Read from the
            // current position, and it advances that position.
            byte[] datagram = new byte[Datagram.Length];
            Datagram.Read(datagram, 0, datagram.Length);
            return datagram;
        }

        /// <summary>
        ///   Gets the datagram received as text.
        /// </summary>
        /// <returns>Text received in the message.</returns>
        public string GetText()
        {
            // Rejects binary datagrams. TryGetText does not check IsText.
            if (!IsText)
            {
                throw new InvalidOperationException("The datagram received is not of type WebSocketMessageType.Text.");
            }

            return TryGetText();
        }

        /// <summary>
        ///   Tries to get the datagram received as text.
        /// </summary>
        /// <returns>null, if unable to parse the datagram received as text.</returns>
        [SuppressMessage("ReSharper", "EmptyGeneralCatchClause")]
        public string TryGetText()
        {
            try
            {
                // Disposing the reader also closes Datagram, so the text can be read only once.
                // This uses the client's current encoding. After a stop that encoding is null, the
                // constructor throws, and the result is null.
                using (StreamReader streamReader = new StreamReader(Datagram, Connection.m_owner.m_encoding))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }
    }
}
