/*
 * Runs a datagram client that also serves WebSocket connections. StartServerAsync starts the base
 * client, then creates a WebSocketListener with this object as its handler. The listener calls
 * back through the IWebSocketListenerHandler members to get an HttpListener, to raise the accept
 * event and to hand over each new WebSocket. Each WebSocket is wrapped in a
 * DatagramWebSocketTransport and a DatagramConnection and passed to OnConnectedAsync.
 * InternalStopAsync atomically takes the listener field, detaches it, runs the base stop and then
 * disposes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Datagram
{
    /// <summary>
    /// A <see cref="DatagramClient"/> that also listens for incoming datagram client connections.
    /// </summary>
    public class DatagramServer : DatagramClient, IWebSocketListenerHandler
    {
        /// <summary>
        /// A collection of listened-for URL prefixes.
        /// </summary>
        public IEnumerable<string> Prefixes
        {
            // Reads the listener that StartServerAsync sets and InternalStopAsync clears.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_webSocketListener.Prefixes;
        }

        /// <summary>
        /// Set by StartServerAsync and swapped to null once by InternalStopAsync, which uses that
        /// swap to decide whether the listener still needs tearing down.
        /// </summary>
        private WebSocketListener m_webSocketListener;

        /// <summary>
        /// An event that is raised when accepting a WebSocket connection.
        /// </summary>
        public event AsyncEventHandler<AcceptConnectionEventArgs> AcceptConnectionAsync;

        /// <summary>
        /// Instantiates a <see cref="DatagramServer"/>.
        /// </summary>
        /// <param name="datagramOptions"></param>
        public DatagramServer(DatagramOptions datagramOptions = null)
            : base(datagramOptions)
        {
        }

        /// <summary>
        /// Starts the listener and accepting connections on the URL prefixes.
        /// </summary>
        /// <param name="prefixes">The URL prefixes to use.</param>
        public async Task StartServerAsync(params string[] prefixes)
        {
            // The base client is fully started before the listener exists, so no connection can be
            // accepted before EnsureStartedAsync completes.
            await EnsureStartedAsync().ConfigureAwait(false);

            m_webSocketListener = new WebSocketListener(this);
            m_webSocketListener.Start(prefixes);
        }

        /// <summary>
        /// Overridable factory, so a subclass can supply a configured HttpListener. The explicit
        /// interface member below only forwards to it.
        /// </summary>
        protected virtual HttpListener CreateHttpListener() => new HttpListener();

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        System.Net.HttpListener IWebSocketListenerHandler.CreateHttpListener() => CreateHttpListener();

        /// <summary>
        /// The argument type must derive from AcceptConnectionEventArgs, since it is passed
        /// straight to OnAcceptConnectionAsync.
        /// </summary>
        async Task IWebSocketListenerHandler.ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs)
        {
            await OnAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
        }

        async Task IWebSocketListenerHandler.HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs, System.Net.WebSockets.WebSocketContext webSocketContext)
        {
            // Work from this transport is dispatched on the CLR thread pool, so received items may
            // run concurrently and out of order.
            var webSocketTransport = new DatagramWebSocketTransport(webSocketContext.WebSocket, StaticClrDispatchThreadPool.Instance);

            try {
                // The nested try blocks clean up in layers. A failure after the connection exists
                // first disconnects the connection and then rethrows, so the outer block also
                // closes the transport. That path logs the error twice.
                DatagramConnection datagramConnection = new DatagramConnection(this, false, webSocketTransport);

                try {
                    // The handler is assigned before Start, so the transport runs only once it has
                    // a connection to deliver to.
                    webSocketTransport.DatagramHandler = datagramConnection;
                    webSocketTransport.Start();

                    await OnConnectedAsync(datagramConnection).ConfigureAwait(false);
                } catch (Exception exception) {
                    try {
                        // Errors from the disconnect are swallowed so that the original exception
                        // is the one logged and rethrown. Its type name becomes the close reason.
                        await datagramConnection.DisconnectAsync(DisconnectedReason.ErrorAcceptingConnection, WebSocketTransport.DefaultCloseTimeout, exception.GetType().Name).ConfigureAwait(false);
                    } catch {}
                    Log.Datagram.TraceError(new TC(125, "HandleNewConnectionAsync", @"H:\work\cfdacfd537280cac\Library\Datagram\DatagramServer.cs"), $"{nameof(DatagramServer)}.{nameof(IWebSocketListenerHandler.HandleNewConnectionAsync)} - Error: {{0}}", exception);
                    throw;
                }
            } catch (Exception exception) {
                try {
                    await webSocketTransport.CloseAsync(DisconnectedReason.ErrorAcceptingConnection, exception.GetType().Name).ConfigureAwait(false);
                } catch {}
                Log.Datagram.TraceError(new TC(134, "HandleNewConnectionAsync", @"H:\work\cfdacfd537280cac\Library\Datagram\DatagramServer.cs"), $"{nameof(DatagramServer)}.{nameof(IWebSocketListenerHandler.HandleNewConnectionAsync)} - Error: {{0}}", exception);
                throw;
            }
        }

        /// <summary>
        /// Exceptions thrown by subscribers are logged, unless the server is disposed, and are not
        /// propagated. A throwing handler therefore leaves the connection accepted; only a call to
        /// eventArgs.Reject changes the 200 status.
        /// </summary>
        protected virtual async Task OnAcceptConnectionAsync(AcceptConnectionEventArgs eventArgs)
        {
            using (Log.Datagram.TraceEntryExit(new TC(148, "OnAcceptConnectionAsync", @"H:\work\cfdacfd537280cac\Library\Datagram\DatagramServer.cs"), $"{nameof(DatagramServer)}.{nameof(AcceptConnectionAsync)}Async")) {
                // Copying the event to a local keeps the null check and the invocation on the same
                // delegate, even if the last subscriber detaches in between.
                var eventHandler = AcceptConnectionAsync;
                if (eventHandler != null) {
                    try {
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    } catch (Exception exception) {
                        if (!IsDisposed) {
                            Log.Datagram.TraceError(new TC(162, "OnAcceptConnectionAsync", @"H:\work\cfdacfd537280cac\Library\Datagram\DatagramServer.cs"), $"{nameof(DatagramServer)}.{nameof(AcceptConnectionAsync)}Async - Error: {{0}}", exception);
                        }
                    }
                }
            }
        }

        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            TimeoutTracker timeoutTracker = new TimeoutTracker(timeout) {
                MinTimeLeft = TimeSpan.FromSeconds(1)
            };

            List<Exception> exceptions = null;

            if (m_webSocketListener != null) {
                // Only the caller whose exchange returns the listener tears it down. A concurrent
                // second call gets null and skips all of this, including the base stop.
                var webSocketListener = Interlocked.Exchange(ref m_webSocketListener, null);
                if (webSocketListener != null) {
                    // Detaching first means the listener no longer calls back into this server
                    // while the base stop runs.
                    webSocketListener.SetHandler(null);

                    try {
                        await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
                    } catch (Exception exception) {
                        if (exceptions == null) {
                            exceptions = new List<Exception>();
                        }
                        exceptions.Add(exception);
                    }

                    try {
                        await StaticThreadPoolDeferredScheduler.Instance.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);

                        await Task.Run(new Action(webSocketListener.Dispose)).ConfigureAwait(false); // Ensure thread-pool thread for .Dispose() in case of async I/O (eg. to block for request threads finishing).
                    } catch (Exception exception) {
                        if (exceptions == null) {
                            exceptions = new List<Exception>();
                        }
                        exceptions.Add(exception);
                    }

                    // Errors from both steps are collected, so the listener is still disposed when
                    // the base stop fails. One error is rethrown as is; two are wrapped in an
                    // AggregateException.
                    if (exceptions != null) {
                        throw (exceptions.Count == 1) ? exceptions[0] : new AggregateException(exceptions);
                    }
                }
            } else {
                // No listener means StartServerAsync never ran, or another call already took it,
                // so only the base client is stopped.
                await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }
        }
    }
}
