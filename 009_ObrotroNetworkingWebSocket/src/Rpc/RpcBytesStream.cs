/*
 * Holds the shared state of a byte stream tied to a connection: the connection, a one-byte id, the
 * underlying stream and a task that only derived classes can complete, plus Name and Tag
 * properties that callers can set freely.
 */
using System.IO;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal abstract class RpcBytesStream
    {
        public readonly RpcConnection m_connection;

        public readonly Stream m_stream;

        public readonly byte m_id;

        protected readonly TaskCompletionSource<object> m_tcs;

        public RpcConnection Connection
        {
            get
            {
                return this.m_connection;
            }
        }

        public Stream Stream
        {
            get
            {
                return this.m_stream;
            }
        }

        public byte Id
        {
            get
            {
                return this.m_id;
            }
        }

        public Task Task
        {
            get
            {
                return this.m_tcs.Task;
            }
        }

        public string Name
        {
            get;
            set;
        }

        public object Tag
        {
            get;
            set;
        }

        protected RpcBytesStream(RpcConnection connection, byte id, Stream stream)
        {
            this.m_connection = connection;
            this.m_id = id;
            this.m_stream = stream;
            // Passing this as the state makes the task's AsyncState the stream object itself.
            this.m_tcs = new TaskCompletionSource<object>(this);
        }
    }
}
