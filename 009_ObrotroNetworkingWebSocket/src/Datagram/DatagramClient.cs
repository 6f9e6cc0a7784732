/*
 * Opens WebSocket connections that exchange whole datagrams, tracks them, and raises connect,
 * receive, disconnect and stop events. The first ConnectAsync starts the client through
 * EnsureStartedAsync, which locks the options and picks the service and encoding used by later
 * connections. Connections join the shared dictionary in OnConnectedAsync and leave it in
 * OnDisconnectedAsync. StopAsync runs InternalStopAsync once, which disconnects all tracked
 * connections and unlocks the options. The field m_internalStopAsyncTask, guarded by ThisLock,
 * carries the lifecycle: null while started, a running task while stopping, and a finished task
 * while stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Resources;

namespace Obrotro.Networking.WebSocket.Datagram
{
    public class DatagramClient : IDatagramReceiver, IDisposable
    {
        #region [ Fields ]
        /// <summary>
        /// Chosen at start, from the options or a default, and cleared to null on stop.
        /// </summary>
        internal DatagramService m_datagramService;
        /// <summary>
        /// Chosen at start, from the options or DatagramOptions.DefaultEncoding, and cleared to
        /// null on stop.
        /// </summary>
        internal Encoding m_encoding;
        protected DatagramOptions m_options;
        /// <summary>
        /// Null leaves the ClientWebSocket default keep-alive interval in place.
        /// </summary>
        private TimeSpan? m_keepAliveInterval;
        internal long m_transportBytesReceived;
        internal long m_transportBytesSent;
        private object m_tag;
        private bool m_isDisposed;

        /// <summary>
        /// Set to null by InternalStopAsync so that late connect and disconnect callbacks return
        /// early, and recreated by MarkAsStarted on the next start.
        /// </summary>
        private ConcurrentDictionary<DatagramConnection, object> m_connections = new ConcurrentDictionary<DatagramConnection, object>();
        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;
        protected readonly object ThisLock = new object();
        /// <summary>
        /// Starts as a finished task, so a new client counts as stopped until its first connect.
        /// </summary>
        private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);
        #endregion [ Fields ]

        #region [ Constructor ]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DatagramClient(DatagramOptions datagramOptions = null)
        {
            // A null argument gets fresh default options.
            m_options = datagramOptions ?? new DatagramOptions();
        }
        #endregion [ Constructor ]

        #region [ Properties ]
        public static TimeSpan DefaultStopTimeout
        {
            get { return TimeSpan.FromSeconds(10); }
        }

        public DatagramOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_options; }
            set
            {
                // Started options are read-only, because the service and encoding were copied from
                // them at start.
                if (IsStarted)
                {
                    throw new InvalidOperationException("Options cannot be changed while started.");
                }
                m_options = value;
            }
        }

        /// <summary>
        /// True only while no stop task exists; a running or finished stop task both read as not
        /// started.
        /// </summary>
        public bool IsStarted
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_internalStopAsyncTask == null; }
        }

        public IEnumerable<DatagramConnection> Connections
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connections.Select(item => item.Key); }
        }

        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }

        public long TransportBytesReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesReceived; }
        }

        public long TransportBytesSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesSent; }
        }

        public static TimeSpan DefaultConnectTimeout
        {
            get { return TimeSpan.FromSeconds(60); }
        }

        public TimeSpan ConnectTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_connectTimeout; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_connectTimeout = value; }
        }

        public TimeSpan? KeepAliveInterval
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_keepAliveInterval; }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // The value is only read when each ClientWebSocket is built in ConnectAsync.
                if (IsStarted)
                {
                    throw new InvalidOperationException("KeepAliveInterval cannot be changed after started.");
                }
                m_keepAliveInterval = value;
            }
        }

        protected bool IsDisposed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_isDisposed; }
        }
        #endregion [ Properties ]

        #region [ Events ]
        public event AsyncEventHandler<DatagramConnectedEventArgs> ConnectedAsync;
        public event EventHandler<DatagramConnectionEventArgs> DatagramReceived;
        public event AsyncEventHandler<DatagramDisconnectedEventArgs> DisconnectedAsync;
        public event AsyncEventHandler<EventArgs> StoppedAsync;
        #endregion [ Events ]

        #region [ Connect ]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<DatagramConnection> ConnectAsync(Uri remoteUri)
        {
            // Passes CancellationToken.None, so this overload applies no ConnectTimeout.
            return ConnectAsync(remoteUri, null, CancellationToken.None);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions)
        {
            // The token cancels after ConnectTimeout, 60 seconds by default. The source is
            // disposed only after the awaited connect finishes.
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(ConnectTimeout))
            {
                return await ConnectAsync(remoteUri, connectOptions, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        public async Task<DatagramConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken)
        {
            // Starts the client on the first connect. If starting fails, the client is disposed
            // and the exception propagates before any socket is created.
            await EnsureStartedAsync().ConfigureAwait(false);

            ClientWebSocket webSocket = new ClientWebSocket();
            if (m_keepAliveInterval.HasValue)
            {
                webSocket.Options.KeepAliveInterval = m_keepAliveInterval.Value;
            }

            if (connectOptions != null)
            {
                // Runs after the keep-alive interval is set, so connect options can override it.
                connectOptions.Apply(webSocket);
            }

            try
            {
                await webSocket.ConnectAsync(remoteUri, cancellationToken).ConfigureAwait(false);
            }
            catch (WebSocketException e)
            {
                Tracing.Log.Datagram.TraceError("DatagramClient.ConnectExAsync - Error: {0}", e);

                // Report a rejection by the server with its status description
                WebException webException = e.InnerException as WebException;
                if (webException != null)
                {
                    HttpWebResponse httpWebResponse = webException.Response as HttpWebResponse;
                    if (httpWebResponse != null)
                    {
                        // A WebException carrying an HTTP response means the server refused the
                        // upgrade, so its status description is reported. Any other
                        // WebSocketException is rethrown unchanged.
                        throw new ConnectionRejectedException(httpWebResponse.StatusDescription, e);
                    }
                }

                throw;
            }

            DatagramWebSocketTransport webSocketTransport = new DatagramWebSocketTransport(webSocket, StaticClrDispatchThreadPool.Instance);
            try
            {
                DatagramConnection datagramConnection = new DatagramConnection(this, true, webSocketTransport);
                // Wired to the transport before Start is called, so the handler is in place before
                // the transport begins running.
                webSocketTransport.DatagramHandler = datagramConnection;
                webSocketTransport.Start();

                // Event handler failures are traced inside OnConnectedAsync and do not fail the
                // connect.
                await OnConnectedAsync(datagramConnection).ConfigureAwait(false);
                return datagramConnection;
            }
            catch (Exception e)
            {
                Tracing.Log.Datagram.TraceError("DatagramClient.ConnectExAsync - Error: {0}", e);
                // Close failures are swallowed so that the original error is the one rethrown.
                try { await webSocketTransport.CloseAsync(DisconnectedReason.ErrorConnecting, null).ConfigureAwait(false); } catch { }
                throw;
            }
        }
        #endregion [ Connect ]

        #region [ Start ]
        protected virtual Task EnsureStartedAsync()
        {
            lock (ThisLock)
            {
                // Fast path: when already started, the lock is released without queuing work.
                if (m_internalStopAsyncTask == null) { return Core.Tasks.CompletedTask; }
            }

            return Task.Run(() =>
            {
                try
                {
                    lock (ThisLock)
                    {
                        // Checked again under the lock, because another caller may have started
                        // the client after the first check.
                        if (m_internalStopAsyncTask == null) { return Core.Tasks.CompletedTask; }

                        // Received datagrams go either to the DatagramReceived event or to an
                        // inbound service, never both.
                        if (DatagramReceived != null && DatagramReceived.GetInvocationList().Length != 0 && m_options.m_datagramService != null)
                        {
                            throw new InvalidOperationException("DatagramReceived event and Options.Inbound are mutually exclusive");
                        }

                        // Increments the options' read-only counter. ResetNonDisposables
                        // decrements it on stop.
                        m_options.IsReadOnly = true;
                        // Throws if a stop is still running, which leaves the client not started.
                        MarkAsStarted();

                        // Without a configured inbound service, a default service bound to this
                        // client is used.
                        m_datagramService = m_options.m_datagramService ?? new DatagramService<DatagramClient>(connection => this);
                        m_encoding = m_options.m_encoding ?? DatagramOptions.DefaultEncoding;
                    }

                    return Core.Tasks.CompletedTask;
                }
                catch
                {
                    // A failed start disposes the client. A later successful start revives it in
                    // MarkAsStarted.
                    Dispose();
                    throw;
                }
            });
        }

        protected void MarkAsStarted()
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                }

                // A stop that is still running, or that ended faulted, blocks restarting.
                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }

                if (m_isDisposed)
                {
                    // Clears the disposed flag and re-registers the finalizer, which Dispose had
                    // suppressed, so a disposed client can be started again.
                    m_isDisposed = false;
                    GC.ReRegisterForFinalize(this);
                }

                if (m_connections == null)
                {
                    m_connections = new ConcurrentDictionary<DatagramConnection, object>();
                }

                // From here IsStarted is true.
                m_internalStopAsyncTask = null;
            }
        }
        #endregion [ Start ]

        #region [ Event Raising ]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IDatagramReceiver.DatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            // Forwards to the overridable OnDatagramReceived.
            OnDatagramReceived(datagramConnection, stream, isText);
        }

        protected virtual async Task OnConnectedAsync(DatagramConnection datagramConnection)
        {
            using (Tracing.Log.Datagram.TraceEntryExit("DatagramClient.OnConnectedAsync"))
            {
                // Reads the field once, because InternalStopAsync may set it to null at any
                // moment.
                ConcurrentDictionary<DatagramConnection, object> connections = m_connections;
                // Null means the client is stopping. The connection is then neither tracked nor
                // announced.
                if (connections == null) { return; }

                connections.TryAdd(datagramConnection, null);

                AsyncEventHandler<DatagramConnectedEventArgs> handler = ConnectedAsync;
                if (handler != null)
                {
                    DatagramConnectedEventArgs eventArgs = new DatagramConnectedEventArgs(datagramConnection);
                    try
                    {
                        await AsyncEventHandlerExtension.InvokeAsync(handler, eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        // Handler errors are traced unless the client is disposed, and are never
                        // passed to the caller.
                        if (!IsDisposed)
                        {
                            Tracing.Log.Datagram.TraceError("DatagramClient.OnConnectedAsync - Error: {0}", e);
                        }
                    }
                }
            }
        }

        protected virtual void OnDatagramReceived(DatagramConnection datagramConnection, Stream stream, bool isText)
        {
            EventHandler<DatagramConnectionEventArgs> handler = DatagramReceived;
            if (handler != null)
            {
                try
                {
                    // Runs on the caller's thread. A handler exception is traced and does not
                    // reach the transport.
                    handler(this, new DatagramConnectionEventArgs(datagramConnection, stream, isText));
                }
                catch (Exception e)
                {
                    Tracing.Log.Datagram.TraceError("DatagramClient.OnDatagramReceived - Error: {0}", e);
                }
            }
        }

        protected internal virtual async Task OnDisconnectedAsync(DatagramConnection datagramConnection, string closeStatusDescription, Exception exceptionCaught)
        {
            ConcurrentDictionary<DatagramConnection, object> connections = m_connections;
            // While stopping the dictionary is null, so no disconnect event is raised.
            if (connections == null) { return; }

            object value;
            // Removes the connection before raising the event, so handlers see it already gone
            // from Connections.
            connections.TryRemove(datagramConnection, out value);

            AsyncEventHandler<DatagramDisconnectedEventArgs> handler = DisconnectedAsync;
            if (handler != null)
            {
                DatagramDisconnectedEventArgs eventArgs = new DatagramDisconnectedEventArgs(datagramConnection, closeStatusDescription, exceptionCaught);
                try
                {
                    await AsyncEventHandlerExtension.InvokeAsync(handler, eventArgs).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        Tracing.Log.Datagram.TraceError("DatagramClient.OnDisconnectedAsync - Error: {0}", e);
                    }
                }
            }
        }

        protected virtual async Task OnStoppedAsync()
        {
            AsyncEventHandler<EventArgs> handler = StoppedAsync;
            if (handler != null)
            {
                try
                {
                    // A handler failure is traced and does not fault the stop.
                    await AsyncEventHandlerExtension.InvokeAsync(handler, EventArgs.Empty).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Tracing.Log.Datagram.TraceError("DatagramClient.OnStopped - Error: {0}", e);
                }
            }
        }
        #endregion [ Event Raising ]

        #region [ Stop, Dispose, and Finalize ]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            // Uses the 10-second DefaultStopTimeout.
            return StopAsync(DefaultStopTimeout);
        }

        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                // No InternalStopAsync, set a new one
                if (m_internalStopAsyncTask == null)
                {
                    // Created cold and assigned to the field before Start, all under the lock, so
                    // a concurrent caller always finds the stop task already set.
                    Task<Task> internalStopAsyncTask = new Task<Task>(() => InternalStopAsync(timeout));
                    m_internalStopAsyncTask = internalStopAsyncTask.Unwrap().ContinueWith<bool>(task2 =>
                    {
                        // Wait rethrows any InternalStopAsync failure, wrapped in an
                        // AggregateException. Without a failure, the caller that began the stop
                        // gets true.
                        task2.Wait();
                        return true;
                    }, TaskScheduler.Default);
                    internalStopAsyncTask.Start();

                    return m_internalStopAsyncTask;
                }

                // Callers that did not begin this stop get false once it ends. This includes a
                // client that was never started, whose field holds a finished task.
                return m_internalStopAsyncTask.ContinueWith<bool>(task =>
                {
                    task.Wait();
                    return false;
                }, TaskScheduler.Default);
            }
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            List<Exception> exceptionCaughtList = null;
            
            // Use TimeoutTracker to ensure the stop doesn't take too long
            TimeoutTracker t = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpan.FromSeconds(1) };

            // Close all connections
            var connections = m_connections.Keys;

            // From here the connect and disconnect callbacks return early.
            m_connections = null;
            // Every connection's disconnect is awaited before the error is recorded, so one
            // failure does not skip the rest.
            try { await Task.WhenAll(connections.Select(connection => connection.DisconnectAsync(t.TimeLeft, null))).ConfigureAwait(false); }
            catch (Exception ex)
            {
                exceptionCaughtList = exceptionCaughtList ?? new List<Exception>();
                exceptionCaughtList.Add(ex);
            }

            // Reset
            try { ResetNonDisposables(); }
            catch (Exception ex)
            {
                exceptionCaughtList = exceptionCaughtList ?? new List<Exception>();
                exceptionCaughtList.Add(ex);
            }

            // Fire stopped event
            try { await OnStoppedAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                exceptionCaughtList = exceptionCaughtList ?? new List<Exception>();
                exceptionCaughtList.Add(ex);
            }
           
            // Throw AggregateException if any exception were caught
            if (exceptionCaughtList != null)
            {
                // A single error is rethrown as is, and several are wrapped. Either way the stop
                // task ends faulted, which makes MarkAsStarted refuse a restart until Dispose
                // resets the state.
                throw exceptionCaughtList.Count == 1 ? exceptionCaughtList[0] : new AggregateException(exceptionCaughtList);
            }
        }

        private void ResetNonDisposables()
        {
            try
            {
                m_datagramService = null;
                m_encoding = null;

                // Decrements the counter that EnsureStartedAsync incremented, so the options
                // become writable again when no other holder remains.
                m_options.IsReadOnly = false;
            }
            catch (Exception e)
            {
                try { Tracing.Log.Datagram.TraceError("DatagramClient.ResetNonDisposables - Error: {0}", e); } catch { }
            }
        }

        public void Dispose()
        {
            // The finalizer is suppressed even if Dispose(true) throws.
            try { Dispose(true); } finally { GC.SuppressFinalize(this); }
        }

        /// <summary>
        /// Only sets the disposed flag. The finalizer path does not stop the client.
        /// </summary>
        ~DatagramClient() { Dispose(false); }

        protected virtual void Dispose(bool disposing)
        {
            // Prevent duplicate Dispose calls
            try
            {
                lock (ThisLock)
                {
                    // A second call returns here. The flag is reset only by MarkAsStarted.
                    if (IsDisposed) { return; }
                    else { m_isDisposed = true; }
                }
            }
            catch (Exception e) { try { Tracing.Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", e); } catch { } }

            if (disposing)
            {
                // Stop
                try
                {
                    Task<bool> task = null;

                    // Stops when started, or when a stop is still running (status below
                    // RanToCompletion), so that dispose waits for it. Task.Run keeps StopAsync
                    // from running while ThisLock is held here.
                    lock (ThisLock) { if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion) { task = Task.Run(() => StopAsync()); } }

                    // Wait outside the lock or risk deadlock
                    task?.Wait();
                }
                catch (Exception e) { try { Tracing.Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", e); } catch { } }

                // Mark as stopped
                try { lock (ThisLock) { m_internalStopAsyncTask = Task.FromResult(false); } }
                catch (Exception e) { try { Tracing.Log.Datagram.TraceError("DatagramClient.Dispose - Error: {0}", e); } catch { } }
            }
        }
        #endregion [ Stop, Dispose, and Finalize ]
    }
}
