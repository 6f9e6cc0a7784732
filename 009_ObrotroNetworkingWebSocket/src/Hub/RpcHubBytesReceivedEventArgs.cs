using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obrotro.Networking.WebSocket.Hub
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Event data associated with a RpcHubConnection receiving and processing a
    /// Raw Binary message.
    /// </summary>
    public sealed class RpcHubBytesReceivedEventArgs : EventArgs
    {
        #region Construction

        /// <summary>
        /// Creates an instance of
        /// RpcHubBytesReceivedEventArgs.
        /// </summary>
        /// <param name="rpcHubConnection">
        /// The RPC Hub Connection associated with the received message.
        /// </param>
        /// <param name="bytes">
        /// The actual bytes that were received.
        /// </param>
        internal RpcHubBytesReceivedEventArgs(
			RpcHubConnection rpcHubConnection,
			Stream bytes)
		{
			Connection = rpcHubConnection;
			Bytes = bytes;
		}

		#endregion

		#region Public Properties

        /// <summary>
        /// This is the RPC Hub connection that the message was received from.
        /// </summary>
        public RpcHubConnection Connection { get; }

		/// <summary>
		/// The actual bytes that were received.
		/// </summary>
		public Stream Bytes { get; }

        /// <summary>
        /// Convenience method to copy the bytes from the stream to an array
        /// of bytes to hold the bytes.
        /// </summary>
        /// <returns>
        /// A byte array with the same bytes held in the stream. If the
        /// stream is empty, then the returned array will also have length 0.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte[] GetBlob()
        {
            // Only the bytes from the current position to the end are copied, and the stream
            // position advances. For example, Length 10 and Position 4 gives a 6-byte array, and a
            // second call then returns an empty array. This requires a seekable stream, and the
            // cast truncates if more than int.MaxValue bytes remain.
            int bytesToCopy = (int)(Bytes.Length - Bytes.Position);
            byte[] results = new byte[bytesToCopy];
            // The return value of Read is ignored, which assumes a single read fills the whole
            // array, as it does for an in-memory stream.
            Bytes.Read(results, 0, bytesToCopy);
            return results;
        }

        /// <summary>
        /// Convenience method to read the entire stream to a string.
        /// </summary>
        /// <param name="encoding">
        /// The encoding used to read the bytes from the stream.
        /// </param>
        /// <returns>
        /// A string with the contents of the stream.
        /// </returns>
        public string GetText(Encoding encoding)
        {
            // Reading also starts at the current position. Disposing the reader closes Bytes, so
            // neither GetBlob nor GetText can be used on this stream afterwards.
            using (StreamReader reader =
                new StreamReader(Bytes, encoding))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion
    }
}
