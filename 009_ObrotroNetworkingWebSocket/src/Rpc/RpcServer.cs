using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    [SuppressMessage("ReSharper", "EventNeverSubscribedTo.Global")]
    [SuppressMessage("ReSharper", "RedundantCatchClause")]
    [SuppressMessage("ReSharper", "CatchAllClause")]
    [SuppressMessage("ReSharper", "UnusedParameter.Local")]
    public class RpcServer : RpcClient
    {
        public event AsyncEventHandler<RpcServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;
        public event AsyncEventHandler<RpcServerConnectedEventArgs> ServerConnectingAsync;
        public event AsyncEventHandler<RpcServerConnectedEventArgs> ServerConnectedAsync;
        public event AsyncEventHandler<RpcServerDisconnectedEventArgs> ServerDisconnectingAsync;
        public event AsyncEventHandler<RpcServerDisconnectedEventArgs> ServerDisconnectedAsync;

        static readonly char[] CommaSeparator = { ',', ' ' };

        WebSocketListener m_webSocketListener;

        public RpcServer(RpcOptions rpcOptions = null): base(rpcOptions) {}

        // The list of HTTP endpoints this server listens on.
        public IEnumerable<string> Prefixes
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get{ return m_webSocketListener?.Prefixes; }
        }

        public int ListenerThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_webSocketListener == null ? 0 : m_webSocketListener.ListenerThreads; }
        }

        public Task StartServerAsync(params string[] prefixes)
        {
            return StartServerAsync(0, prefixes);
        }

        public async Task StartServerAsync(int listenerThreads, params string[] prefixes)
        {
            await EnsureStartedAsync().ConfigureAwait(false);

            lock (ThisLock)
            {
                if (m_webSocketListener != null)
                    throw new InvalidOperationException("Listener already started.");

                m_webSocketListener = new WebSocketListener(new ListenerHandler(this));
                if (listenerThreads != 0)
                    m_webSocketListener.ListenerThreads = listenerThreads;
                m_webSocketListener.Start(prefixes);
            }
        }

        // Restarts the RPC server.  It is assumed that only one thread calls this function at a time.
        public override async Task RestartAsync()
        {
            using(Log.Rpc.TraceEntryExit())
            {
                if(IsDisposed)
                {
                    Log.Rpc.TraceWarning("RpcServer.RestartAsync - Already disposed. Restart cancelled.");
                    return;
                }

                // Save the prefixes we are listening on
                var prefixes = m_webSocketListener.Prefixes.ToArray();

                // Stop the server but ignore exceptions
                try{ await StopAsync().ConfigureAwait(false);}
                catch{ /* ignored */ }

                // Now dispose this instance
                Dispose();

                // Make sure static disposer is running
                StaticDeferredDisposer.Instance.Stop(processAllPendingNow: true);
                StaticDeferredDisposer.Instance.Resume();

                // Now restart the server and we should be good to go
                await StartServerAsync(prefixes).ConfigureAwait(false);

                // Tell derived classes
                await OnRestartedAsync().ConfigureAwait(false);
            }
        }

        // This method can be overridden to create a specific HttpListener to use, override this method to provide
        // your own customized HttpListener.AuthType
        protected virtual HttpListener CreateHttpListener()
        {
            return new HttpListener();
        }

        async Task IWebSocketListenerHandler_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs)
        {
            // Deal with possible bytes sub-protocol
            string protocols = acceptConnectionEventArgs.Context.Request.Headers["Sec-WebSocket-Protocol"];
            if(protocols != null)
            {
                // We're using a string array since "Contains" is optimized for that
                string[] protocolNames = protocols.Split(CommaSeparator);

                // Determine which sub-protocol we should choose based on our current state
                string primaryProtocol,
                       secondaryProtocol;
                if (m_options.m_bytesEnabled)
                {
                    primaryProtocol = RpcPlusBytesSubProtocol;
                    secondaryProtocol = RpcSubProtocol;
                }
                else
                {
                    primaryProtocol = RpcSubProtocol;
                    secondaryProtocol = RpcPlusBytesSubProtocol;
                }

                // Use the first protocol that matches what we want
                if(protocolNames.Contains(primaryProtocol, StringComparer.Ordinal))
                {
                    acceptConnectionEventArgs.SelectedSubProtocol = primaryProtocol;
                    m_bytesEnabled = m_options.m_bytesEnabled;
                }
                else
                {
                    acceptConnectionEventArgs.SelectedSubProtocol = secondaryProtocol;
                    m_bytesEnabled = !m_options.m_bytesEnabled;
                }
            }

            await OnServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
        }

        async Task IWebSocketListenerHandler_HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs, WebSocketContext webSocketContext)
        {
            RpcWebSocketTransport webSocketTransport = CreateTransport(webSocketContext.WebSocket);

            try
            {
                string connectionId = webSocketContext.Headers[ObrotroRpcConnectionId] ?? Guid.NewGuid().ToString();
                webSocketTransport.InitGatewayHeader(connectionId);

                // Now we need to create an RPC framework object to track the state of the connection.
                var rpcConnection = new RpcConnection(this, false, connectionId, webSocketTransport, acceptConnectionEventArgs.AcceptData, acceptConnectionEventArgs.AcceptTag, RpcPlusBytesSubProtocol == acceptConnectionEventArgs.SelectedSubProtocol);

                // We want to send an ConnectReply through the transport before anything else
                var sendStream = new SendStream();
                try
                {
                    // NOTE: We need to send the RpcConnectReply directly first before we link the RpcConnection to the underlying transport.
                    RpcPacket rpcPacket = new RpcPacket {ConnectReply = new RpcConnectReply {ConnectionId = connectionId, AcceptData = acceptConnectionEventArgs.AcceptData}};
                    m_encoder.Encode(sendStream, rpcPacket);
                    sendStream.Seal();

                    webSocketTransport.DatagramHandler = rpcConnection;
                    webSocketTransport.Start();

                    // Tell the app that we are connecting
                    var connectedEventArgs = new RpcServerConnectedEventArgs(rpcConnection, acceptConnectionEventArgs, webSocketContext);
                    await OnServerConnectingAsync(connectedEventArgs).ConfigureAwait(false);

                    // Add the connection to our dictionary
                    AddConnection(connectedEventArgs);

                    // Send our introductory packet.  We can send it after adding yes connection to the collection since
                    // we are still holding the connect lock to ensure no transport packet will be received until we're done.
                    ((IRpcWebSocketTransport)webSocketTransport).EnqueueStream(sendStream);

                    // Tell the app we are now connected
                    await OnServerConnectedAsync(connectedEventArgs).ConfigureAwait(false);
                }
                catch(Exception exception)
                {
                    // Did our error occur because we got disconnected from the transport?
                    bool gotDisconnected = webSocketTransport.IsClosedOrClosing && exception is NullReferenceException;

                    sendStream.Cleanup();

                    // Disconnect the connection and let the RpcConnection close the transport gracefully
                    await rpcConnection.DisconnectAsync(DisconnectedReason.ErrorAcceptingConnection, WebSocketTransport.DefaultCloseTimeout, exception.GetType().Name).ConfigureAwait(false);
                    Log.Rpc.TraceError("RpcServer.HandleNewConnectionAsync - Error: {0}", gotDisconnected ? "Got disconnected" : exception.ToString());
                    throw;
                }
            }
            catch(Exception exception)
            {
                // If the error is because we're in the process of disposing, don't log as error
                if(IsDisposed)
                {
                    // Most likely the websocket transport has not been gracefully closed, let's do it now
                    try{ await webSocketTransport.CloseAsync(DisconnectedReason.ErrorAcceptingConnection, exception.GetType().Name).ConfigureAwait(false);}
                    catch { /*ignored*/ }
                    throw new ObjectDisposedException(GetType().FullName);
                }

                Log.Rpc.TraceError("RpcServer.HandleNewConnectionAsync - Error: {0}", exception);
                throw;
            }
        }

        // Adds the server connection to the collection
        void AddConnection(RpcServerConnectedEventArgs eventArgs)
        {
            var connection = eventArgs.Connection;

            // Add the connection to our dictionary, each connection id may only be used by one connection at a time
            if(!m_connections.TryAdd(connection.ConnectionId, connection))
                throw new InvalidOperationException("Connection id is already in use.");

            // Now let the connection send packets now that it's been added
            connection.OnConnecting(eventArgs);
        }

        protected virtual async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using(Log.Rpc.TraceEntryExit())
            {
                AsyncEventHandler<RpcServerAcceptConnectionEventArgs> handler = ServerAcceptConnectionAsync;
                if(handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch(Exception x)
                    {
                        // Ignore error if we are disposed
                        if(!IsDisposed)
                            Log.Rpc.TraceError("RpcServer.OnServerAcceptConnectionAsync - Error: {0}", x);
                    }
                }
            }
        }

        protected virtual async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            AsyncEventHandler<RpcServerConnectedEventArgs> handler = ServerConnectingAsync;
            if(handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch(Exception x)
                {
                    // Ignore error if we are disposed
                    if(!IsDisposed)
                        Log.Rpc.TraceError("RpcServer.OnServerConnectingAsync - Error: {0}", x);
                }
            }
        }

        protected virtual async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using(Log.Rpc.TraceEntryExit())
            {
                AsyncEventHandler<RpcServerConnectedEventArgs> handler = ServerConnectedAsync;
                if(handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch(Exception x)
                    {
                        // Ignore error if we are disposed
                        if(!IsDisposed)
                            Log.Rpc.TraceError("RpcServer.OnServerConnectedAsync - Error: {0}", x);
                    }
                }
            }
        }

        internal override async Task OnDisconnectingAsync(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            using(Log.Rpc.TraceEntryExit())
            {
                if(rpcConnection.IsClient)
                    await OnClientDisconnectingAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
                else
                    await OnServerDisconnectingAsync(new RpcServerDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnServerDisconnectingAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            AsyncEventHandler<RpcServerDisconnectedEventArgs> handler = ServerDisconnectingAsync;
            if(handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch(Exception x)
                {
                    // Ignore error if we are disposed
                    if(!IsDisposed)
                        Log.Rpc.TraceError("RpcServer.ServerDisconnectingAsync - Error: {0}", x);
                }
            }
        }

        internal override async Task OnDisconnectedAsync(RpcConnection rpcConnection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            // Remove the connection from our dictionary, only if the entry belongs to this connection
            ((ICollection<KeyValuePair<string, RpcConnection>>)m_connections).Remove(new KeyValuePair<string, RpcConnection>(rpcConnection.ConnectionId, rpcConnection));

            if (rpcConnection.IsClient)
                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            else
                await OnServerDisconnectedAsync(new RpcServerDisconnectedEventArgs(rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
        }

        protected virtual async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            AsyncEventHandler<RpcServerDisconnectedEventArgs> handler = ServerDisconnectedAsync;
            if(handler != null)
            {
                try
                {
                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
                catch (Exception x)
                {
                    // Ignore error if we are disposed
                    if(!IsDisposed)
                        Log.Rpc.TraceError("RpcServer.OnServerDisconnectedAsync - Error: {0}", x);
                }
            }
        }

        protected internal void AddServerConnection(RpcConnection rpcConnection)
        {
            AddConnection(new RpcServerConnectedEventArgs(rpcConnection));
        }

        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            // Save the list of exceptions that might occur so we can wait on everything and make sure there
            // aren't multiple threads trying to close down the same listener or clean up all of its threads.
            List<Exception> exceptionsToThrow = null;

            // Determine how long we have before we need to abort the websocket dispose
            var tracker = new TimeoutTracker(timeout) {MinTimeLeft = TimeSpan.FromSeconds(1)};

            // Close the listener in an atomic fashion so it can be called multiple times if needed
            var webSocketListener = Interlocked.CompareExchange(ref m_webSocketListener, null, m_webSocketListener);
            if(webSocketListener != null)
            {
                // This will tell the web socket listener to stop handling threads for incoming connections since we are
                // not holding any locks, it means the connection caller is free to cancel the request while they are
                // waiting for connection.
                webSocketListener.SetHandler(null);

                try
                {
                    await base.InternalStopAsync(tracker.TimeLeft).ConfigureAwait(false);
                }
                catch(Exception x)
                {
                    if(exceptionsToThrow == null)
                        exceptionsToThrow = new List<Exception>();
                    exceptionsToThrow.Add(x);
                }

                // Now wait for new RPC connections to complete, these need the lock as well and we can't just wait forever.
                try
                {
                    await StaticThreadPoolDeferredScheduler.Instance.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                    await Task.Run(webSocketListener.Dispose).ConfigureAwait(false);
                }
                catch(Exception x)
                {
                    if(exceptionsToThrow == null)
                        exceptionsToThrow = new List<Exception>();
                    exceptionsToThrow.Add(x);
                }

                if(exceptionsToThrow != null)
                    throw exceptionsToThrow.Count == 1 ? exceptionsToThrow[0] : new AggregateException(exceptionsToThrow);
            }
            else
            {
                await base.InternalStopAsync(tracker.TimeLeft).ConfigureAwait(false);
            }
        }

        // Use a private class that we can get rid of when we stop instead of keeping a reference to this RpcServer
        // which may lead to memory leaks.
        private sealed class ListenerHandler : IWebSocketListenerHandler
        {
            readonly RpcServer m_rpcServer;

            public ListenerHandler(RpcServer rpcServer)
            {
                m_rpcServer = rpcServer;
            }

            public HttpListener CreateHttpListener()
            {
                return m_rpcServer.CreateHttpListener();
            }

            public Task ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs)
            {
                return m_rpcServer.IWebSocketListenerHandler_ServerAcceptConnectionAsync(acceptConnectionEventArgs);
            }

            public Task HandleNewConnectionAsync(RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs, WebSocketContext webSocketContext)
            {
                return m_rpcServer.IWebSocketListenerHandler_HandleNewConnectionAsync(acceptConnectionEventArgs, webSocketContext);
            }
        }
    }
}
