/*
 * Copies bytes in one direction, from a source TcpClient to a sink TcpClient, using asynchronous
 * reads and writes and two fixed buffers, so that one chunk can be written while the next is read.
 * A finished read hands its buffer to the write side. A finished write frees the buffer and starts
 * the next read. Every flag is changed under m_instanceLock. When the source ends or fails and no
 * data is waiting, the sink's send side is shut down and the disconnect callback runs once.
 * Nothing moves until start() is called.
 */
using System;
using System.Net.Sockets;

namespace Obrotro.HdxWebProxy
{
    public class RelayCircuit
    {
        /// <summary>
        /// dataSize counts the valid bytes in buf, and isInUse is true while the buffer is being
        /// read into, waiting to be sent, or being sent.
        /// </summary>
        public class DataBuffer
        {
            public int capacity;
            public readonly byte[] buf;
            public int dataSize;
            public bool isInUse;

            public DataBuffer(int capacity = 1024)
            {
                this.capacity = capacity;
                this.buf = new byte[capacity];
            }

            public void reset(bool isInUse)
            {
                this.dataSize = 0;
                this.isInUse = isInUse;
            }
        }

        public delegate void DisconnectCallback();


        public String m_sessionId;
        /// <summary>
        /// Set to null after each call, so it runs at most once. Every call site shown holds
        /// m_instanceLock.
        /// </summary>
        DisconnectCallback m_disconnectCallback;
        TcpClient m_dataSource;
        TcpClient m_dataSink;
        Object m_instanceLock = new Object();

        /// <summary>
        /// With only two buffers there is at most one pending read plus one queued or in-flight
        /// write, and reading pauses when both are busy.
        /// </summary>
        DataBuffer m_dataBuf1 = new DataBuffer();
        DataBuffer m_dataBuf2 = new DataBuffer();
        /// <summary>
        /// Cleared when a read returns zero bytes or fails, or when shutdownDataSource is called.
        /// </summary>
        bool m_isDataSourceReceivePossible = true;
        /// <summary>
        /// Cleared by shutdownDataSink. onTransmitComplete only logs when it is false.
        /// </summary>
        bool m_isDataSinkTransmitPossible = true;
        /// <summary>
        /// At most one read is pending at a time.
        /// </summary>
        bool m_isReceiveStarted = false;
        bool m_isTransmitStarted = false;
        /// <summary>
        /// A filled buffer that arrived while a write was running. It stays set while that buffer
        /// is being sent and is cleared when its own write completes.
        /// </summary>
        DataBuffer m_nextBufferToTransmit = null;


        public RelayCircuit(String sessionId, TcpClient dataSource, TcpClient dataSink, DisconnectCallback disconnectCallback)
        {
            DebugLogger.instance.Emit(sessionId, CdfMsgType.ENTRY);
            m_sessionId = sessionId;
            m_dataSource = dataSource;
            m_dataSink = dataSink;
            m_disconnectCallback = disconnectCallback;
            DebugLogger.instance.Emit(sessionId, CdfMsgType.EXIT);
        }

        public void start()
        {
            DebugLogger.instance.Emit(m_sessionId, CdfMsgType.ENTRY);
            startReceiveIfPossible();
            DebugLogger.instance.Emit(m_sessionId, CdfMsgType.EXIT);
        }

        DataBuffer getDataBufferNotInUse()
        {
            lock (m_instanceLock)
            {
                if (!m_dataBuf1.isInUse) return m_dataBuf1;
                if (!m_dataBuf2.isInUse) return m_dataBuf2;
                return null;
            }
        }

        protected virtual Boolean isDataSourceReceivePossible()
        {
            return m_isDataSourceReceivePossible;
        }

        /// <summary>
        /// Stops reads from the source. Socket errors are ignored, and the flag is cleared either
        /// way.
        /// </summary>
        public virtual void shutdownDataSource()
        {
            DebugLogger.instance.Emit(m_sessionId, "Shutdown receive from source", CdfMsgType.MESSAGE);
            m_isDataSourceReceivePossible = false;
            try
            {
                m_dataSource.Client.Shutdown(SocketShutdown.Receive);
            }
            catch (Exception)
            {
            }
        }

        public virtual Boolean isDataSinkTransmitPossible()
        {
            return m_isDataSinkTransmitPossible;
        }

        /// <summary>
        /// Shutting down the sink's send side passes the source's half-close on to the sink.
        /// </summary>
        protected virtual void shutdownDataSink()
        {
            DebugLogger.instance.Emit(m_sessionId, "Shutdown transmit to sink", CdfMsgType.MESSAGE);
            m_isDataSinkTransmitPossible = false;
            try
            {
                m_dataSink.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
            }
        }

        public virtual void closeDataSource()
        {
            DebugLogger.instance.Emit(m_sessionId, "Closing source", CdfMsgType.MESSAGE);
            m_dataSource.Client.Close();
        }

        /// <summary>
        /// Reads up to capacity bytes and passes the buffer as the async state, so the completion
        /// knows which buffer was filled.
        /// </summary>
        protected virtual IAsyncResult beginReceiveImpl(DataBuffer buf, AsyncCallback callback)
        {
            return m_dataSource.GetStream().BeginRead(buf.buf, 0, buf.capacity, callback, buf);
        }

        protected virtual Int32 endReceiveImpl(IAsyncResult ar)
        {
            return m_dataSource.GetStream().EndRead(ar);
        }

        /// <summary>
        /// Sends only dataSize bytes. The callback argument is not used, so completion always goes
        /// to onTransmitComplete.
        /// </summary>
        protected virtual IAsyncResult beginTransmitImpl(DataBuffer buf, AsyncCallback callback)
        {
            if (!m_dataSink.Connected)
            {
                DebugLogger.instance.Emit(m_sessionId, "WARNING: TcpClient not connected", CdfMsgType.MESSAGE);
            }

            return m_dataSink.GetStream().BeginWrite(buf.buf, 0, buf.dataSize, new AsyncCallback(onTransmitComplete), buf);
        }

        protected virtual void endTransmitImpl(IAsyncResult ar)
        {
            m_dataSink.GetStream().EndWrite(ar);
        }

        /// <summary>
        /// Starts a read unless one is already pending, the source is closed, or no buffer is free.
        /// When the source is closed and nothing is left to send, it ends the circuit instead.
        /// </summary>
        void startReceiveIfPossible()
        {
            lock (m_instanceLock)
            {
                if (m_isReceiveStarted)
                {
                    return;
                }

                // We can not receive data from source.
                if (!isDataSourceReceivePossible())
                {
                    DebugLogger.instance.Emit(m_sessionId, "Receive not possible.  Data source disconnected", CdfMsgType.MESSAGE);

                    // We can not send data to the sink either.
                    if (!isDataAvailableToTransmit())
                    {
                        // Any pending or queued write is left to drain first; onTransmitComplete
                        // shuts the sink down when it finishes.
                        shutdownDataSink();
                        // The circuit has now been terminate at both ends, so notify the parent.
                        if (m_disconnectCallback != null)
                        {
                            DebugLogger.instance.Emit(m_sessionId, "No pending transmit.  Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                            m_disconnectCallback();
                            m_disconnectCallback = null;
                        }
                    }

                    return;
                }

                // Get a buffer for the receive operation.
                DataBuffer buf = getDataBufferNotInUse();
                // Both buffers are busy, one writing and one queued. onTransmitComplete calls this
                // method again once a buffer is freed.
                if (buf == null)
                {
                    // No buffer is available.
                    return;
                }

                try
                {
                    // The flag is set before BeginRead because the read may complete at once and
                    // run onReceiveComplete on this same thread. The lock is reentrant, so that
                    // callback must already see the read as started.
                    m_isReceiveStarted = true;
                    buf.reset(isInUse: true);
                    beginReceiveImpl(buf, new AsyncCallback(onReceiveComplete));
                    return;
                }
                catch (Exception e)
                {
                    // The read could not be started. The buffer stays marked in use.
                    m_isReceiveStarted = false;
                    DebugLogger.instance.Emit(m_sessionId, "Exception: " + e, CdfMsgType.ERROR);

                    // We can not send data to the sink either.
                    if (!isDataAvailableToTransmit())
                    {
                        DebugLogger.instance.Emit(m_sessionId, "No more data to transmit", CdfMsgType.MESSAGE);
                        shutdownDataSink();
                        // The circuit has now been terminate at both ends, so notify the parent.
                        if (m_disconnectCallback != null)
                        {
                            DebugLogger.instance.Emit(m_sessionId, "Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                            m_disconnectCallback();
                            m_disconnectCallback = null;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// A read of zero bytes means the peer closed its sending side. That is handled the same
        /// way as an error: no more reads, and the circuit ends once pending data has been sent.
        /// </summary>
        void onReceiveComplete(IAsyncResult ar)
        {
            lock (m_instanceLock)
            {
                DataBuffer buf = ar.AsyncState as DataBuffer;
                m_isReceiveStarted = false;
                // Reset first so that a failed EndRead leaves zero bytes, which falls into the
                // close branch.
                buf.dataSize = 0;

                bool encounteredError = false;

                try
                {
                    buf.dataSize = endReceiveImpl(ar);
                }
                catch (Exception e)
                {
                    DebugLogger.instance.Emit(m_sessionId, "Exception: " + e, CdfMsgType.ERROR);
                    encounteredError = true;
                }

                // We can not receive data from source.
                if (encounteredError || buf.dataSize == 0)
                {
                    DebugLogger.instance.Emit(m_sessionId, "Data source half-closed or error", CdfMsgType.MESSAGE);
                    m_isDataSourceReceivePossible = false;

                    // We can not send data to the sink either.
                    if (!isDataAvailableToTransmit())
                    {
                        DebugLogger.instance.Emit(m_sessionId, "No more data to transmit", CdfMsgType.MESSAGE);
                        shutdownDataSink();
                        // The circuit has now been terminate at both ends, so notify the parent.
                        if (m_disconnectCallback != null)
                        {
                            DebugLogger.instance.Emit(m_sessionId, "Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                            m_disconnectCallback();
                            m_disconnectCallback = null;
                        }
                    }
                }
                else
                {
                    // Process the received data.
                    if (startTransmitIfPossible(buf))
                    {
                        // The chunk is now sending or queued, so the next read goes into the other
                        // buffer.
                        if (isDataSourceReceivePossible())
                            startReceiveIfPossible();
                    }
                }
            }
        }

        /// <summary>
        /// True while a write is running or a buffer is queued.
        /// </summary>
        bool isDataAvailableToTransmit()
        {
            if (m_isTransmitStarted) return true;
            if (m_nextBufferToTransmit != null) return true;
            return false;
        }

        /// <summary>
        /// Returns false only when BeginWrite throws. A null buffer counts as success. If a write
        /// is already running, the buffer is queued; the buffer limit allows at most one queued
        /// buffer.
        /// </summary>
        bool startTransmitIfPossible(DataBuffer buf)
        {
            lock (m_instanceLock)
            {
                if (buf == null)
                {
                    return true;
                }
                if (m_isTransmitStarted)
                {
                    // Queue transmission for later.
                    m_nextBufferToTransmit = buf;
                    return true;
                }

                try
                {
                    buf.isInUse = true;
                    m_isTransmitStarted = true;
                    beginTransmitImpl(buf, new AsyncCallback(onTransmitComplete));
                    return true;
                }
                catch (Exception e)
                {
                    m_isTransmitStarted = false;
                    DebugLogger.instance.Emit(m_sessionId, "Exception: " + e, CdfMsgType.ERROR);
                    // A failed write stops reading from the source and ends the circuit.
                    shutdownDataSource();
                    // The circuit has now been terminate at both ends, so notify the parent.
                    if (m_disconnectCallback != null)
                    {
                        DebugLogger.instance.Emit(m_sessionId, "Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                        m_disconnectCallback();
                        m_disconnectCallback = null;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Frees the finished buffer, then checks the write result. It then sends the queued
        /// buffer, ends the circuit if the source is closed and nothing is left, or starts the next
        /// read.
        /// </summary>
        public void onTransmitComplete(IAsyncResult ar)
        {
            lock (m_instanceLock)
            {
                if (!isDataSinkTransmitPossible())
                {
                    DebugLogger.instance.Emit(m_sessionId, "WARNING: Data sink not connected", CdfMsgType.MESSAGE);
                }

                DataBuffer buf = ar.AsyncState as DataBuffer;
                m_isTransmitStarted = false;
                buf.reset(isInUse: false);

                // The buffer that just finished was the queued one, so there is nothing queued
                // now.
                if (buf == m_nextBufferToTransmit)
                {
                    m_nextBufferToTransmit = null;
                }

                try
                {
                    endTransmitImpl(ar);
                }
                catch (Exception e)
                {
                    DebugLogger.instance.Emit(m_sessionId, "Exception: " + e, CdfMsgType.ERROR);
                    // A failed write shuts down both sides at once, because queued data can no
                    // longer be delivered.
                    shutdownDataSink();
                    shutdownDataSource();
                    // The circuit has now been terminate at both ends, so notify the parent.
                    if (m_disconnectCallback != null)
                    {
                        DebugLogger.instance.Emit(m_sessionId, "Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                        m_disconnectCallback();
                        m_disconnectCallback = null;
                    }
                    return;
                }

                if (m_nextBufferToTransmit != null)
                {
                    // There is more data to transmit.
                    startTransmitIfPossible(m_nextBufferToTransmit);
                }
                else
                {
                    // There is no more data to transmit.
                    // Since we are out of received data to transmit and data source is disconnected,
                    // propagate the half-close.
                    if (!isDataSourceReceivePossible())
                    {
                        DebugLogger.instance.Emit(m_sessionId, "No more data to transmit and data source half-closed", CdfMsgType.MESSAGE);
                        shutdownDataSink();
                        if (m_disconnectCallback != null)
                        {
                            DebugLogger.instance.Emit(m_sessionId, "Invoking m_disconnectCallback", CdfMsgType.MESSAGE);
                            m_disconnectCallback();
                            m_disconnectCallback = null;
                        }
                        return;
                    }
                }

                // Restarts reading now that a buffer is free. If a read is already pending, the
                // m_isReceiveStarted guard makes this do nothing.
                startReceiveIfPossible();
            }
        }
    }
}
