using System;
using System.IO;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal sealed class RpcBytesTargetStream : RpcBytesStream, IRpcBytesTargetStream, IRpcBytesStream
    {
        public RpcBytesTargetStream(RpcConnection connection, byte id, Stream stream) : base(connection, id, stream)
        {
        }

        /// <summary>
        /// Writes the chunk after its header to the stream; a chunk without payload ends the source, which
        /// completes this stream. The chunk's segments go back to the pool.
        /// </summary>
        internal void BytesReceived(ReceiveStream receiveStream)
        {
            try
            {
                if (receiveStream.Position >= receiveStream.Length)
                {
                    TrySetResult(null);
                    return;
                }

                receiveStream.CopyTo(m_stream);
            }
            catch (Exception exception)
            {
                TrySetException(exception);
            }
            finally
            {
                receiveStream.Cleanup();
            }
        }

        /// <summary>Only the caller that removes the stream from its connection completes the task.</summary>
        public bool TrySetResult(object result = null)
        {
            return m_connection.TryRemoveTargetStream(m_id) != null && m_tcs.TrySetResult(result);
        }

        public bool TrySetCanceled()
        {
            return m_connection.TryRemoveTargetStream(m_id) != null && m_tcs.TrySetCanceled();
        }

        public bool TrySetException(params Exception[] exceptions)
        {
            return m_connection.TryRemoveTargetStream(m_id) != null && m_tcs.TrySetException(exceptions);
        }
    }
}
