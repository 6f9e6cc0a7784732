/*
 * A source stream completes its task only after removing itself, by id, from the connection's
 * source streams. Whichever of TrySetResult, TrySetCanceled or TrySetException removes it first
 * completes the task, and later calls return false.
 */
using System;
using System.IO;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal sealed class RpcBytesSourceStream : RpcBytesStream, IRpcBytesSourceStream, IRpcBytesStream
    {
        public RpcBytesSourceStream(RpcConnection connection, byte id, Stream stream) : base(connection, id, stream)
        {
        }

        public bool TrySetResult(object result = null)
        {
            bool removed = this.m_connection.TryRemoveSourceStream(this.m_id) != null;
            // If the stream was already removed, the task is left untouched.
            return (removed==false) ? false : this.m_tcs.TrySetResult(result);
        }

        public bool TrySetCanceled()
        {
            bool removed = this.m_connection.TryRemoveSourceStream(this.m_id) != null;
            return (removed == false) ? false : this.m_tcs.TrySetCanceled();
        }

        public bool TrySetException(params Exception[] exceptions)
        {
            bool removed = this.m_connection.TryRemoveSourceStream(this.m_id) != null;
            return (removed == false) ? false : this.m_tcs.TrySetException(exceptions);
        }
    }
}
