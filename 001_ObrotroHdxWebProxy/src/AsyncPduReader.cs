/*
 * Collects one packet from a TCP stream asynchronously, growing a single buffer as the caller
 * learns how long the packet is. start() arms a one-shot timer and starts the first read. onRead
 * keeps reading until the current target is reached, then asks m_onPduBytesRead for more bytes or
 * finishes. finish() decides which ending wins, so completion, a closed socket and the timer run
 * their callbacks at most once between them.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Reads a packet from a socket in steps: start() reads the first n bytes, then the callback
    /// says how many more bytes the packet needs (0 ends the read). The bytes read so far stay in
    /// one array from offset 0. A disconnect or the timeout ends the read and calls its callback;
    /// on timeout the socket is closed too.
    /// </summary>
    public class AsyncPduReader
    {
        readonly Guid m_sessionId;
        readonly TcpClient m_tcpClient;
        readonly Action m_onDisconnect;
        readonly Action m_onTimeout;
        readonly Func<AsyncPduReader, int> m_onPduBytesRead;
        byte[] m_bytes = new byte[0];
        /// <summary>
        /// Bytes received so far; never more than m_targetByteCount, which readMore also sets as
        /// the buffer length.
        /// </summary>
        int m_totalBytesRead;
        int m_targetByteCount;
        Timer m_timer;
        /// <summary>
        /// Set once, under the lock in finish(); whichever ending reaches it first owns the
        /// callbacks.
        /// </summary>
        bool m_isDone;

        public AsyncPduReader(Guid sessionId, TcpClient tcpClient, Action onDisconnect, Action onTimeout, Func<AsyncPduReader, int> onPduBytesRead)
        {
            m_sessionId = sessionId;
            m_tcpClient = tcpClient;
            m_onDisconnect = onDisconnect;
            m_onTimeout = onTimeout;
            m_onPduBytesRead = onPduBytesRead;
        }

        public void start(int timeoutMilliseconds, int byteCount)
        {
            // The period is Infinite, so onTimer fires at most once; finish() disposes the timer.
            m_timer = new Timer(onTimer, null, timeoutMilliseconds, Timeout.Infinite);
            readMore(byteCount);
        }

        public byte[] getBytes()
        {
            return m_bytes;
        }

        public int getTotalBytesRead()
        {
            return m_totalBytesRead;
        }

        void readMore(int byteCount)
        {
            // Example: after 4 bytes, a request for 10 more sets the target to 14; Array.Resize
            // keeps the first 4 bytes and the next read fills offsets 4 to 13.
            m_targetByteCount = m_totalBytesRead + byteCount;
            Array.Resize(ref m_bytes, m_targetByteCount);
            beginRead();
        }

        void beginRead()
        {
            try
            {
                // Asks only for the bytes still missing; a short read is continued from onRead.
                m_tcpClient.GetStream().BeginRead(m_bytes, m_totalBytesRead, m_targetByteCount - m_totalBytesRead, onRead, null);
            }
            catch (Exception e)
            {
                DebugLogger.instance.Emit(m_sessionId, "Read failed: " + e.Message, CdfMsgType.MESSAGE);
                onClosed();
            }
        }

        void onRead(IAsyncResult ar)
        {
            int byteCount = 0;
            try
            {
                byteCount = m_tcpClient.GetStream().EndRead(ar);
            }
            catch (Exception e)
            {
                DebugLogger.instance.Emit(m_sessionId, "Read failed: " + e.Message, CdfMsgType.MESSAGE);
            }
            // Zero means the peer closed, or EndRead threw, for example after onTimer closed the
            // socket; either way the read ends.
            if (byteCount == 0)
            {
                onClosed();
                return;
            }
            m_totalBytesRead += byteCount;
            if (m_totalBytesRead < m_targetByteCount)
            {
                beginRead();
                return;
            }
            int remainder;
            try
            {
                // The callback reads the buffer through getBytes() and returns how many more bytes
                // this packet needs.
                remainder = m_onPduBytesRead(this);
            }
            catch (Exception e)
            {
                DebugLogger.instance.Emit(m_sessionId, "Packet handling failed: " + e, CdfMsgType.ERROR);
                onClosed();
                return;
            }
            if (remainder > 0)
            {
                readMore(remainder);
            }
            else
            {
                finish();
            }
        }

        void onClosed()
        {
            if (finish())
            {
                m_onDisconnect();
            }
        }

        void onTimer(object state)
        {
            if (finish())
            {
                m_onTimeout();
                m_tcpClient.Close();
                m_onDisconnect();
            }
        }

        /// <summary>
        /// Returns true only for the first caller; the lock makes the check and set one step, since
        /// onTimer runs on a timer thread while onRead runs on an I/O thread.
        /// </summary>
        bool finish()
        {
            lock (this)
            {
                if (m_isDone)
                {
                    return false;
                }
                m_isDone = true;
            }
            m_timer.Dispose();
            return true;
        }
    }
}
