using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Provides a client side RPC instance to initiate and answer calls related to Remote Procedure Calls.
    /// </summary>
    public class RpcClient : IRpcBytesReceiver, IDisposable
    {
        #region Inner Classes
        /// <summary>
        /// Handles only the handshake of one connect attempt. The first datagram is decoded as the
        /// accept packet and completes this task. Every later datagram goes to the connection
        /// passed to SetConnection.
        /// </summary>
        private sealed class ConnectHandler : TaskCompletionSource<object>, IDatagramHandler
        {
            /// <summary>
            /// Completed by SetConnection once the real connection exists. Until then, later
            /// datagrams wait on it instead of being dropped.
            /// </summary>
            private readonly TaskCompletionSource<IDatagramHandler> m_connectionTcs = new TaskCompletionSource<IDatagramHandler>();
            public RpcPacket AcceptPacket;
            public Exception DisconnectedException;
            private readonly Func<ReceiveStream, RpcPacket> m_getAcceptPacket;
            private readonly RpcClient m_rpcOwner;


            public ConnectHandler(RpcClient owner, Func<ReceiveStream, RpcPacket> getAcceptPacket)
                : base(TaskCreationOptions.RunContinuationsAsynchronously)
            {
                m_rpcOwner = owner;
                m_getAcceptPacket = getAcceptPacket;
            }

            public void SetConnection(IDatagramHandler connection)
            {
                m_connectionTcs.TrySetResult(connection);
            }

            bool IDatagramHandler.IsClient
            {
                get { return true; }
            }

            void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
            {
                // Only the first datagram counts toward the transport bytes received here, and
                // only it is decoded as the accept packet.
                if (AcceptPacket == null)
                {
                    try
                    {
                        Interlocked.Add(ref m_rpcOwner.m_transportBytesReceived, receiveStream.GetLength());

                        AcceptPacket = m_getAcceptPacket(receiveStream);

                        // TrySetResult and TrySetException are used because cancellation or a
                        // disconnect may already have completed this task.
                        TrySetResult(null);
                    }
                    catch (Exception exception)
                    {
                        TrySetException(exception);
                    }
                }
                else
                {
                    // Blocks the receiving thread until SetConnection runs. A datagram that
                    // arrives right after the accept packet therefore waits for the RpcConnection
                    // to exist rather than being lost. If setup fails, the datagram is dropped.
                    var connection = m_connectionTcs.Task.Result;
                    if (connection != null) connection.DatagramReceived(receiveStream);
                }
            }

            Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription,
                Exception exceptionCaught)
            {
                // A disconnect with no exception means the server closed the socket during the
                // handshake, which is reported as a rejection.
                if (exceptionCaught == null)
                {
                    DisconnectedException = new ConnectionRejectedException("The server closed the connection.");
                    TrySetException(DisconnectedException);
                }
                else
                {
                    // Kept in a field as well, because once the accept packet has completed this
                    // task, TrySetException has no effect. ConnectExAsync checks this field after
                    // each later step to see a disconnect that happened mid-setup.
                    DisconnectedException = exceptionCaught;
                    TrySetException(exceptionCaught);
                }

                return Tasks.CompletedTask;
            }

            /// <summary>
            /// Sent bytes are always counted on the owning client, during the handshake and after
            /// it.
            /// </summary>
            void IDatagramHandler.AddBytesSent(long count)
            {
                Interlocked.Add(ref m_rpcOwner.m_transportBytesSent, count);
            }
        }
        #endregion

        #region Variables

        internal const string ObrotroRpcConnectionId = "X-Obrotro-Rpc-ConnectionId";
        internal const string RpcPlusBytesSubProtocol = "RpcPlusBytes";
        internal const string RpcSubProtocol = "Rpc";

        internal Core.IRpcEncoder m_encoder;
        internal Core.IRpcDecoder m_decoder;

        internal int m_messageId;

        internal ConcurrentDictionary<string, ResultHandlerBase> m_resultHandlers;

        internal Dictionary<string, ProxyFactoryAndServiceIndex> m_proxyFactories;

        internal RpcService[] m_rpcServices;

        internal Core.IDispatchThreadPool m_oneWaydispatchThreadPool;
        internal Core.IDispatchThreadPool m_dispatchThreadPool;
        internal Core.IDispatchThreadPool m_asyncDispatchThreadPool;
        internal Core.IDispatchThreadPool m_bytesDispatchThreadPool;
        internal Core.IDispatchThreadPool m_sendQueueThreadPool;
        internal Core.IDispatchThreadPool m_streamingQueueThreadPool;

        internal ConcurrentDictionary<string, RpcConnection> m_connections;
        private ReadOnlyDictionary<string, RpcConnection> m_readOnlyConnections;

        internal RpcBytesService m_bytesService;

        internal long m_transportBytesReceived;
        internal long m_transportBytesSent;

        internal RpcOptions m_options;

        private TimeSpan? m_keepAliveInterval;

        private bool m_isDisposed;

        internal TimeSpan m_sendTimeout = DefaultSendTimeout;

        internal bool m_bytesEnabled = RpcOptions.DefaultBytesEnabled;

        internal TimeSpan m_connectTimeout = DefaultConnectTimeout;

        protected readonly object ThisLock = new object();

        private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);

        #endregion

        #region Properties


        /// <summary>
        /// Gets the default stop timeout
        /// </summary>
        public static TimeSpan DefaultStopTimeout
        {
            get { return TimeSpan.FromSeconds(10.0d); }
        }


        /// <summary>
        /// Gets the default send timeout.
        /// </summary>
        /// <value>
        /// The default send timeout.
        /// </value>
        public static TimeSpan DefaultSendTimeout
        {
            get { return TimeSpan.FromMinutes(60.0d); }
        }


        /// <summary>
        /// The lowest send timeout value possible.
        /// </summary>
        /// <value>
        /// The lowest send timeout value.
        /// </value>
        public static TimeSpan LowestSendTimeout
        {
            get { return TimeSpan.FromSeconds(1.0d); }
        }

        /// <summary>
        /// The highest send timeout value possible.
        /// </summary>
        /// <value>
        /// The highest send timeout value.
        /// </value>
        public static TimeSpan HighestSendTimeout
        {
            // int.MaxValue milliseconds, the largest delay a timer with an int millisecond
            // argument accepts.
            get { return TimeSpan.FromMilliseconds(int.MaxValue); }
        }

        /// <summary>
        /// Gets or sets the send timeout for the RPC.
        /// Any requests sent by this RPC should be completed within timeout or the request is considered failed (ServiceError::DeliveryTimeout).
        /// Minimum timeout is 1 second, maximum is 24.8 days.
        /// </summary>
        public TimeSpan SendTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_sendTimeout; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Clamped rather than rejected. 0.5 s becomes 1 s, and anything above int.MaxValue
                // milliseconds (about 24.8 days) becomes that value.
                if (value < LowestSendTimeout)
                {
                    value = LowestSendTimeout;
                }

                if (value > HighestSendTimeout)
                {
                    value = HighestSendTimeout;
                }

                m_sendTimeout = value;
            }
        }


        /// <summary>
        /// Returns whether the client is in the started state.
        /// </summary>
        public bool IsStarted
        {
            // Null is the started state. Any task, even a completed one, means stopped or
            // stopping.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_internalStopAsyncTask == null; }
        }


        /// <summary>
        /// Gets or sets the RpcOptions associated with this instance.
        /// The RpcOptions cannot be modified while the instance is started.
        /// </summary>
        public RpcOptions Options
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_options; }

            set
            {
                if (IsStarted)
                {
                    throw new InvalidOperationException("Options cannot be changed while started.");
                }

                m_options = value;
            }
        }


        /// <summary>
        /// Gets the current list of connections for this client.
        /// </summary>
        /// <remarks>
        /// As typically there is only one connection per client, consider <see cref="ConnectAsync(Uri,object)"/>
        /// to obtain the connection after connecting.
        /// Note that this dictionary is dynamic and is changed as additional clients connect or disconnect.
        /// Also note that <see cref="StopAsync()"/> effectively disconnects any connections from this client.
        /// This may cause <see cref="ClientDisconnectedAsync"/> events to be triggered.
        /// </remarks>
        public IReadOnlyDictionary<string, RpcConnection> Connections
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_readOnlyConnections; }
        }


        /// <summary>
        /// Gets the default connect timeout.
        /// </summary>
        public static TimeSpan DefaultConnectTimeout
        {
            get { return TimeSpan.FromSeconds(60.0d); }
        }


        /// <summary>
        /// The lowest connect timeout value possible.
        /// </summary>
        public static TimeSpan LowestConnectTimeout
        {
            get { return TimeSpan.FromSeconds(1.0d); }
        }


        /// <summary>
        /// Gets or sets the connect timeout. Values below <see cref="LowestConnectTimeout"/> are raised to it.
        /// </summary>
        public TimeSpan ConnectTimeout
        {
            get { return m_connectTimeout; }

            set
            {
                // Only the lower bound is enforced. For example, 200 ms becomes 1 s.
                if (value < LowestConnectTimeout)
                {
                    value = LowestConnectTimeout;
                }

                m_connectTimeout = value;
            }
        }


        /// <summary>
        /// Gets or sets the keep alive interval of the underlying web socket.
        /// It cannot be changed while the instance is started.
        /// </summary>
        public TimeSpan? KeepAliveInterval
        {
            get { return m_keepAliveInterval; }

            set
            {
                if (IsStarted)
                {
                    throw new InvalidOperationException("KeepAliveInterval cannot be changed after started.");
                }

                m_keepAliveInterval = value;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Fired when bytes are received from a given connection.
        /// </summary>
        public event EventHandler<RpcBytesReceivedEventArgs> BytesReceived;


        /// <summary>
        /// Called after the client has been restarted. Handlers are not called on any particular thread.
        /// </summary>
        /// <remarks>
        /// The restart is complete when this event is fired.
        /// If subscribed, you must re-entered your subscription to this event in the RestartedAsync handler.
        /// </remarks>
        public event AsyncEventHandler<EventArgs> RestartedAsync;


        /// <summary>
        /// Called after the client has been stopped. Handlers are not called on any particular thread.
        /// </summary>
        public event AsyncEventHandler<EventArgs> StoppedAsync;


        /// <summary>
        /// Called when a connection has been accepted by the remote endpoint, before it is set up.
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;


        /// <summary>
        /// Called when a connection is prepared but not yet available from Connections.
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectingAsync;


        /// <summary>
        /// Called after a connection has been established.
        /// </summary>
        public event AsyncEventHandler<RpcClientConnectedEventArgs> ClientConnectedAsync;


        /// <summary>
        /// Called right before a connection is disconnected.
        /// </summary>
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectingAsync;


        /// <summary>
        /// Called after a connection has been closed.
        /// </summary>
        public event AsyncEventHandler<RpcClientDisconnectedEventArgs> ClientDisconnectedAsync;

        #endregion

        #region User Data

        private object m_tag;

        /// <summary>
        /// Gets or sets the user data object associated with the instance.
        /// </summary>
        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }


        /// <summary>
        /// Gets at time the total number of bytes actually received from the kernel accumulated from the start of the RpcClient.
        /// </summary>
        public long TransportBytesReceived
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesReceived; }
        }


        /// <summary>
        /// Gets at time the total number of bytes actually sent to the kernel accumulated from the start of the RpcClient.
        /// </summary>
        public long TransportBytesSent
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_transportBytesSent; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new <see cref="RpcClient"/> instance from the specified <see cref="RpcOptions"/>.
        /// </summary>
        /// <param name="rpcOptions"></param>
        public RpcClient(RpcOptions rpcOptions = null)
        {
            m_connections = new ConcurrentDictionary<string, RpcConnection>();
            // A live read-only view over m_connections. InternalStopAsync replaces both fields
            // together.
            m_readOnlyConnections = new ReadOnlyDictionary<string, RpcConnection>(m_connections);
            // A null argument gives default options. The instance is later locked read-only while
            // started.
            m_options = rpcOptions ?? new RpcOptions();
        }

        #endregion

        #region ConnectAsync

        /// <summary>
        /// Attempts to connect to the associated endpoint.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, object connectTag = null)
        {
            return ConnectAsync(remoteUri, null, CancellationToken.None, connectTag);
        }


        /// <summary>
        /// Attempts to connect to the associated endpoint.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Times out the connection and (uses <see cref="ConnectTimeout"/> as a default), 
        /// after which a <see cref="TimeoutException"/> is thrown.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, object connectTag = null)
        {
            return ConnectAsync(remoteUri, connectOptions, ConnectTimeout, connectTag);
        }


        /// <summary>
        /// Attempts to connect to the associated endpoint using the specified connect timeout.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="connectTimeout">The absolute timeout for the connection.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Times out the connection, after which a <see cref="TimeoutException"/> is thrown.
        /// </remarks>
        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout, object connectTag = null)
        {
            // The source cancels itself after connectTimeout. Disposing it when the connect ends
            // stops that timer.
            using (var cancellationTokenSource = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    return (await ConnectExAsync(remoteUri, connectOptions, cancellationTokenSource.Token, connectTag).ConfigureAwait(false)).Item1;
                }
                catch (TaskCanceledException ex)
                {
                    HandleTaskCanceledException(ex, remoteUri);
                    throw;
                }
            }
        }

        /// <summary>
        /// Attempts to connect to the associated endpoint using the specified cancellation token.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel this task.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Causes a <see cref="TaskCanceledException"/> if the connection is cancelled via the
        /// cancellation token or via an external call to <see cref="StopAsync(TimeSpan)"/>.
        /// </remarks>
        public async Task<RpcConnection> ConnectAsync(Uri remoteUri, ConnectOptions connectOptions, CancellationToken cancellationToken, object connectTag = null)
        {
            return (await ConnectExAsync(remoteUri, connectOptions, cancellationToken, connectTag).ConfigureAwait(false)).Item1;
        }


        /// <summary>
        /// Attempts to connect to the associated endpoint.
        /// Returns additional callback data in RpcClientConnectionAcceptedEventArgs.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, null, CancellationToken.None, connectTag);
        }


        /// <summary>
        /// Attempts to connect to the associated endpoint.
        /// Returns additional callback data in RpcClientConnectionAcceptedEventArgs.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Times out the connection and (uses <see cref="ConnectTimeout"/> as a default), 
        /// after which a <see cref="TimeoutException"/> is thrown.
        /// </remarks>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions, object connectTag = null)
        {
            return ConnectExAsync(remoteUri, connectOptions, ConnectTimeout, connectTag);
        }


        /// <summary>
        /// Attempts to connect to the associated endpoint using the specified connect timeout.
        /// Returns additional callback data in RpcClientConnectionAcceptedEventArgs.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="connectTimeout">The absolute timeout for the connection.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Times out the connection, after which a <see cref="TimeoutException"/> is thrown.
        /// </remarks>
        public async Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(
            Uri remoteUri, ConnectOptions connectOptions, TimeSpan connectTimeout, object connectTag = null)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(connectTimeout))
            {
                try
                {
                    return await ConnectExAsync(remoteUri, connectOptions, cancellationTokenSource.Token, connectTag).ConfigureAwait(false);
                }
                catch (TaskCanceledException ex)
                {
                    HandleTaskCanceledException(ex, remoteUri);
                    throw;
                }
            }
        }

        /// <summary>
        /// Leaves the exception untouched when its own token reports cancellation, and the caller
        /// then rethrows it. Otherwise the cancellation is reported as a TimeoutException wrapping
        /// the original. That covers cancellation through the connect handler's own TrySetCanceled,
        /// whose exception carries no cancelled token.
        /// </summary>
        private void HandleTaskCanceledException(TaskCanceledException exception, Uri remoteUri)
        {
            if (!exception.CancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Timed out trying to connect to: \"{0}\". ConnectTimeout={1}.",
                        remoteUri, ConnectTimeout), exception);
            }
        }

        /// <summary>
        /// Attempts to connect to the associated endpoint using the specified cancellation token.
        /// Returns additional callback data in RpcClientConnectionAcceptedEventArgs.
        /// </summary>
        /// <returns><see cref="RpcConnection"/>.</returns>
        /// <param name="remoteUri">Remote uri.</param>
        /// <param name="connectOptions">Connection options.</param>
        /// <param name="cancellationToken">The cancellation token used to cancel this task.</param>
        /// <param name="connectTag">An optional user data object specific to the connection being established.</param>
        /// <seealso cref="SecurityTokenCredentials.FromSecurityToken(string, string)" />
        /// <seealso cref="SecurityTokenCredentials.FromSharedSecret(string, string)" />
        /// <remarks>
        /// The user data object specified in <paramref name="connectTag"/> can be retrieved
        /// via the returned <see cref="RpcConnection"/> instance.
        /// Causes a <see cref="TaskCanceledException"/> if the connection is cancelled via the
        /// cancellation token or via an external call to <see cref="StopAsync(TimeSpan)"/>.
        /// </remarks>
        public async Task<Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>> ConnectExAsync(Uri remoteUri, ConnectOptions connectOptions,
            CancellationToken cancellationToken, object connectTag = null)
        {
            await EnsureStartedAsync().ConfigureAwait(false);

            var webSocket = new ClientWebSocket();

            // Without a value, the ClientWebSocket default keep-alive applies.
            if (m_keepAliveInterval.HasValue) { webSocket.Options.KeepAliveInterval = m_keepAliveInterval.Value; }

            if (connectOptions != null)
            {
                // The RPC subprotocols are always added below, so caller-supplied subprotocols are
                // refused.
                if (connectOptions.SubProtocols.Count > 0) { throw new InvalidOperationException("SubProtocols cannot be specified for RPC"); }

                connectOptions.Apply(webSocket);
            }

            // RpcPlusBytes is offered before Rpc whenever bytes are enabled in the options. The
            // server picks one of the two.
            if (m_options.m_bytesEnabled)
            {
                webSocket.Options.AddSubProtocol(RpcPlusBytesSubProtocol);
            }

            webSocket.Options.AddSubProtocol(RpcSubProtocol);

            try
            {
                await webSocket.ConnectAsync(remoteUri, cancellationToken).ConfigureAwait(false);

                // Set from whichever subprotocol the server picked. The field is shared by the
                // whole client, so the most recent connect decides its value.
                m_bytesEnabled = ((RpcPlusBytesSubProtocol == webSocket.SubProtocol) ? true : false);
            }
            catch (WebSocketException exception)
            {
                if (connectOptions != null && connectOptions.TraceExceptions) Log.Rpc.TraceError("RpcClient.ConnectExAsync - Error: {0}", exception);

                // When the HTTP upgrade fails with a response, the HTTP status description becomes
                // the ConnectionRejectedException message. Every other WebSocketException is
                // rethrown unchanged.
                var innerException = exception.InnerException as WebException;

                if (innerException != null)
                {
                    var responseHttp = innerException.Response as HttpWebResponse;
                    if (responseHttp != null)
                    {
                        throw new ConnectionRejectedException(responseHttp.StatusDescription, exception);
                    }
                }

                throw;
            }

            var transport = CreateTransport(webSocket);
            ConnectHandler connectHandler = null;

            try
            {
                connectHandler = new ConnectHandler(this, receiveStream =>
                {
                    // ToText reads the stream to the end, so Position is reset to 0 or Decode
                    // would see an empty stream.
                    if (m_options.m_dumpSerialization)
                    {
                        m_decoder.ToText<RpcPacket>(receiveStream);
                        receiveStream.Position = 0;
                    }

                    return m_decoder.Decode<RpcPacket>(receiveStream);
                });

                // Registered before the cancellation check, so a cancellation that lands between
                // the two still reaches the handler. TrySetCanceled makes the await below throw
                // TaskCanceledException.
                cancellationToken.Register(() => connectHandler.TrySetCanceled());
                cancellationToken.ThrowIfCancellationRequested();

                // The handler must be set before Start, or the accept packet could arrive with no
                // handler to decode it.
                transport.DatagramHandler = connectHandler;

                transport.Start();

                // Completes on the accept packet, on a server close (ConnectionRejectedException),
                // on a transport error, or on cancellation.
                await connectHandler.Task.ConfigureAwait(false);

                string connectionId = connectHandler.AcceptPacket.ConnectReply.ConnectionId;

                // The connection id from the accept reply is applied to the transport before
                // anything else is sent.
                transport.InitGatewayHeader(connectionId);

                var connectionAcceptedEventArgs = new RpcClientConnectionAcceptedEventArgs(
                    remoteUri, connectOptions, connectTag,
                    connectionId, connectHandler.AcceptPacket.ConnectReply.AcceptData, cancellationToken);


                // The handshake task is already complete at this point, so a disconnect after the
                // accept only shows up in DisconnectedException and has to be checked for here.
                if (connectHandler.DisconnectedException != null) throw connectHandler.DisconnectedException;
                cancellationToken.ThrowIfCancellationRequested();

                await OnClientConnectionAcceptedAsync(connectionAcceptedEventArgs).ConfigureAwait(false);

                // A ClientConnectionAcceptedAsync handler rejects the connection by setting
                // RejectReason. The catch below then closes the transport with that reason.
                if (connectionAcceptedEventArgs.RejectReason != null)
                {
                    throw new ConnectionRejectedException(connectionAcceptedEventArgs.RejectReason);
                }

                RpcConnection internalConnection = new RpcConnection(
                    rpcClient: this,
                    isClient: true,
                    connectionId: connectionId,
                    webSocketTransport: transport,
                    acceptDataThatWillBeSentToClient: connectionAcceptedEventArgs.AcceptData,
                    acceptTag: connectionAcceptedEventArgs.AcceptTag,
                    bytesEnabled: m_bytesEnabled);

                // Routing is switched before SetConnection. New datagrams go straight to the
                // connection, and any datagram already blocked in ConnectHandler is released to
                // the same connection.
                transport.DatagramHandler = internalConnection;

                connectHandler.SetConnection(internalConnection);

                if (connectHandler.DisconnectedException != null) throw connectHandler.DisconnectedException;
                cancellationToken.ThrowIfCancellationRequested();

                var connectedEventArgs = new RpcClientConnectedEventArgs(internalConnection, connectionAcceptedEventArgs);

                // ClientConnectingAsync runs before the connection is added to Connections, so its
                // handlers see a usable connection that is not yet listed.
                await OnClientConnectingAsync(connectedEventArgs).ConfigureAwait(false);

                // Added before OnConnected and ClientConnectedAsync, so Connections already
                // contains the connection when those run.
                m_connections.TryAdd(connectionId, internalConnection);

                internalConnection.OnConnected(connectedEventArgs);

                await OnClientConnectedAsync(connectedEventArgs).ConfigureAwait(false);

                Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs> returnValue 
                    = new Tuple<RpcConnection, RpcClientConnectionAcceptedEventArgs>(internalConnection, connectionAcceptedEventArgs);

                // Checked once more after the last await. A connection that dropped while the
                // events ran is not returned as live.
                if (connectHandler.DisconnectedException != null)
                    throw connectHandler.DisconnectedException;

                cancellationToken.ThrowIfCancellationRequested();

                return returnValue;
            }
            catch (Exception exception)
            {
                // Releases any datagram waiting in the connect handler, which then drops it.
                connectHandler?.SetConnection(null);

                // Disposal during the connect takes precedence over any other failure. The
                // transport is closed with ClientDisposed and the caller gets
                // ObjectDisposedException instead of the original exception.
                if (IsDisposed)
                {
                    try { await transport.CloseAsync(DisconnectedReason.ClientDisposed, null).ConfigureAwait(false); } catch { }

                    throw new ObjectDisposedException(GetType().FullName);
                }

                if (connectOptions != null && connectOptions.TraceExceptions) Log.Rpc.TraceError("RpcClient.ConnectExAsync - Error: {0}", exception);

                // GetBaseException unwraps nested and aggregate exceptions, so a rejection raised
                // deep inside still supplies its message as the close description.
                var rejectedException = exception.GetBaseException() as ConnectionRejectedException;

                string rejectReason = rejectedException != null ? rejectedException.Message : null;

                // A failure while closing is ignored so that it cannot replace the exception being
                // rethrown.
                try { await transport.CloseAsync(DisconnectedReason.ErrorConnecting, rejectReason).ConfigureAwait(false); } catch { }

                throw;
            }
        }

        #endregion

        /// <summary>
        /// Restarts the client.
        /// </summary>
        /// <returns>Task.</returns>
        /// <seealso cref="StopAsync()"/>
        /// <remarks>
        /// The client is recycled if still running.
        /// If subscribed to previously, PLEASE NOTE you must
        /// re-entered your subscription to this event in the RestartedAsync handler.
        /// </remarks>
        public virtual async Task RestartAsync()
        {
            // Stop and dispose, then start again on the same instance. MarkAsStarted undoes the
            // disposed state.
            using (Log.Rpc.TraceEntryExit("RpcClient.RestartAsync"))
            {
                if (IsDisposed)
                {
                    Log.Rpc.TraceWarning("RpcClient.RestartAsync - Already disposed. Restart cancelled.");
                    return;
                }

                // A failed stop does not block the restart. Dispose below still puts the stop
                // state back to completed.
                try { await StopAsync().ConfigureAwait(false); } catch { }

                Dispose();

                // because we reset nondisposables for next client
                StaticDeferredDisposer.Instance.Stop(true);
                StaticDeferredDisposer.Instance.Resume();

                // RestartedAsync was cleared by the stop, so OnRestartedAsync only reaches
                // handlers subscribed since then.
                await EnsureStartedAsync().ConfigureAwait(false);

                await OnRestartedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Called when a potential client connection is accepted by endpoint,
        /// but before the <see cref="RpcConnection"/> has been constructed or the connection
        /// made available via Connections, allows last second
        /// changes and or rejection by the client.
        /// As the <see cref="RpcConnection"/> is not yet available, the RejectReason property can
        /// be used to reject the connection and provide feedback to the caller, or
        /// the user data could be increased or changed at this point.
        /// </summary>
        /// <param name="eventArgs"></param>
        /// <returns>Task.</returns>
        protected virtual async Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectionAcceptedAsync"))
            {
                var handlers = ClientConnectionAcceptedAsync;
                if (handlers != null)
                {
                    // Handler errors are logged unless disposed, and never propagate, so a failing
                    // subscriber cannot abort a connect or stop. The handler list is read into a
                    // local first so a concurrent unsubscribe cannot null it between the check and
                    // the call.
                    try { await handlers.InvokeAsync(eventArgs).ConfigureAwait(false); }
                    catch (Exception exception)
                    { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.OnClientConnectionAcceptedAsync - Error: {0}", exception); }
                }
            }
        }
        
        #region Callbacks

        /// <summary>
        /// Called when a connection is being returned to the caller, but is not
        /// yet available from Connections, but is fully prepared to use.
        /// This can be used to change the user data assigned to the connection.
        /// </summary>
        /// <param name="eventArgs"></param>
        protected virtual async Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectingAsync"))
            {
                var handlers = ClientConnectingAsync;
                if (handlers != null)
                {
                    try { await handlers.InvokeAsync(eventArgs).ConfigureAwait(false); }
                    catch (Exception exception)
                    { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.OnClientConnectingAsync - Error: {0}", exception); }
                }
            }
        }

        /// <summary>
        /// Called after the connection has been established to a remote endpoint.
        /// </summary>
        /// <param name="eventArgs"></param>
        protected virtual async Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnClientConnectedAsync"))
            {
                var handlers = ClientConnectedAsync;
                if (handlers != null)
                {
                    try { await handlers.InvokeAsync(eventArgs).ConfigureAwait(false); }
                    catch (Exception exception)
                    { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.OnClientConnectedAsync - Error: {0}", exception); }
                }
            }
        }

        /// <summary>
        /// Called right before a client disconnect is sent back to the remote host due
        /// to either an error or the remote endpoint dropping the connection.
        /// </summary>
        /// <param name="rpcConnection"><see cref="RpcConnection"/>.</param>
        /// <param name="reason"><see cref="DisconnectedReason"/>.</param>
        /// <param name="closeStatusDescription">The close status description.</param>
        /// <param name="exceptionCaught">The exception caught.</param>
        internal virtual async Task OnDisconnectingAsync(RpcConnection rpcConnection,
            DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectingAsync"))
            {
                await OnClientDisconnectingAsync(new RpcClientDisconnectedEventArgs(
                    rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnClientDisconnectingAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            var handlers = ClientDisconnectingAsync;
            if (handlers != null)
            {
                try { await handlers.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.ClientDisconnectingAsync - Error: {0}", exception); }
            }
        }

        /// <summary>
        /// Called after the connection has been physically closed.
        /// </summary>
        /// <param name="rpcConnection"><see cref="RpcConnection"/>.</param>
        /// <param name="reason"><see cref="DisconnectedReason"/>.</param>
        /// <param name="closeStatusDescription">The close status description.</param>
        /// <param name="exceptionCaught">The exception caught.</param>
        internal virtual async Task OnDisconnectedAsync(RpcConnection rpcConnection,
            DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnDisconnectedAsync"))
            {
                RpcConnection tempRpcConnection;

                // Removed before ClientDisconnectedAsync runs, so handlers no longer see the
                // connection in Connections.
                m_connections.TryRemove(rpcConnection.ConnectionId, out tempRpcConnection);

                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(
                    rpcConnection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
        }

        protected virtual async Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            var handlers = ClientDisconnectedAsync;
            if (handlers != null)
            {
                try { await handlers.InvokeAsync(eventArgs).ConfigureAwait(false); }
                catch (Exception exception)
                { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.ClientDisconnectedAsync - Error: {0}", exception); }
            }
        } 
        #endregion

        #region EnsureStartedAsync

        protected virtual Task EnsureStartedAsync()
        {
            // Fast path without leaving the caller's thread when already started.
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null) return Tasks.CompletedTask;
            }

            // The start work runs on a pool thread under ThisLock. The state is checked again
            // inside because another caller may have started the client between the two checks.
            return Task.Run(() =>
            { 
                try
                {
                    lock (ThisLock)
                    {
                        if (m_internalStopAsyncTask == null) return Tasks.CompletedTask;

                        // Raw bytes go either to BytesReceived subscribers or to a custom
                        // BytesService, never both.
                        if (BytesReceived != null && BytesReceived.GetInvocationList().Length > 0
                            && m_options.m_bytesService != null)
                        {
                            throw new InvalidOperationException("BytesReceived event and Options.BytesService are mutually exclusive");
                        }

                        // Options stay read-only for as long as the client is started.
                        // ResetNonDisposables clears the flag on stop.
                        bool wasDisposed = m_options.IsReadOnly;
                        m_options.IsReadOnly = true;
                        // Must come before the setup below, because on failure the catch calls
                        // Dispose, and that stops only a client marked as started.
                        MarkAsStarted();

                        ValidateProxyContracts();

                        // m_rpcServices is nulled on every stop, so services are validated and
                        // indexed again on each start.
                        if (m_rpcServices == null && m_options.m_rpcServices != null)
                        {
                            m_rpcServices = ValidateAndPrepareServiceContracts(m_options.m_rpcServices);
                        }

                        // Pending call handlers are keyed by message id with ordinal comparison. A
                        // new dictionary is created on each start and nulled on stop.
                        m_resultHandlers = new ConcurrentDictionary<string, ResultHandlerBase>(
                            StringComparer.Ordinal);

                        if (m_options.m_oneWayDispatchThreadPool != null)
                        {
                            m_oneWaydispatchThreadPool = m_options.m_oneWayDispatchThreadPool;
                            // A pool supplied in the options gets an AddRef when it has to be
                            // started here and Start reports true. When the options were already
                            // read-only, the AddRef happens without calling Start. The same rule
                            // is repeated for each pool below.
                            if (wasDisposed || m_oneWaydispatchThreadPool.Start())
                            {
                                var refCounted = m_options.m_oneWayDispatchThreadPool as IRefCountedDisposable;
                                if (refCounted != null) refCounted.AddRef();
                            }
                        }
                        else
                        {
                            // Without a configured pool, the shared process-wide default is used.
                            // It is not reference counted here.
                            m_oneWaydispatchThreadPool = GetDefaultDispatchThreadPool();
                        }

                        if (m_options.m_dispatchThreadPool != null)
                        {
                            m_dispatchThreadPool = m_options.m_dispatchThreadPool;
                            if (wasDisposed || m_dispatchThreadPool.Start())
                            {
                                var refCounted = m_options.m_dispatchThreadPool as IRefCountedDisposable;
                                if (refCounted != null) refCounted.AddRef();
                            }
                        }
                        else
                        {
                            m_dispatchThreadPool = GetDefaultDispatchThreadPool();
                        }

                        if (m_options.m_asyncDispatchThreadPool != null)
                        {
                            m_asyncDispatchThreadPool = m_options.m_asyncDispatchThreadPool;
                            if (wasDisposed || m_asyncDispatchThreadPool.Start())
                            {
                                var refCounted = m_options.m_asyncDispatchThreadPool as IRefCountedDisposable;
                                if (refCounted != null) refCounted.AddRef();
                            }
                        }
                        else
                        {
                            m_asyncDispatchThreadPool = GetDefaultDispatchThreadPool();
                        }

                        if (m_options.m_bytesDispatchThreadPool != null)
                        {
                            m_bytesDispatchThreadPool = m_options.m_bytesDispatchThreadPool;
                            if (wasDisposed || m_bytesDispatchThreadPool.Start())
                            {
                                var refCounted = m_options.m_bytesDispatchThreadPool as IRefCountedDisposable;
                                if (refCounted != null) refCounted.AddRef();
                            }
                        }
                        else
                        {
                            m_bytesDispatchThreadPool = GetDefaultDispatchThreadPool();
                        }

                        if (m_options.m_sendQueueThreadPool != null)
                        {
                            m_sendQueueThreadPool = m_options.m_sendQueueThreadPool;
                            if (wasDisposed || m_sendQueueThreadPool.Start())
                            {
                                var refCounted = m_options.m_sendQueueThreadPool as IRefCountedDisposable;
                                if (refCounted != null) refCounted.AddRef();
                            }
                        }
                        else
                        {
                            m_sendQueueThreadPool = GetDefaultDispatchThreadPool();
                        }

                        if (m_options.m_streamingQueueThreadPool != null)
                        {
                            m_streamingQueueThreadPool = m_options.m_streamingQueueThreadPool;

                            if (wasDisposed || m_streamingQueueThreadPool.Start())
                            {
                                var refCounted = m_options.m_streamingQueueThreadPool as IRefCountedDisposable;
                                refCounted?.AddRef();
                            }
                        }
                        else
                        {
                            m_streamingQueueThreadPool = GetDefaultDispatchThreadPool();
                        }

                        CreateEncoders();
                        CreateProxyFactories();

                        // With no BytesService in the options, a default service is created that
                        // resolves back to this client.
                        m_bytesService = m_options.m_bytesService ?? new RpcBytesService<RpcClient>(c => this);

                        if (m_options.m_rpcServices != null)
                        {
                            CreateDispatchers();
                        }
                    }

                    return Tasks.CompletedTask;
                }
                catch
                {
                    // Any failure during start disposes the client, which stops it again, before
                    // the exception reaches the caller.
                    Dispose();
                    throw;
                }
            });
        }

        private static Core.IDispatchThreadPool GetDefaultDispatchThreadPool()
        {
            return StaticClrDispatchThreadPool.Instance;
        }
        #endregion

        #region MarkAsStarted
        /// <summary>
        /// m_internalStopAsyncTask is the start/stop state. Null means started, and a task means
        /// stopped or stopping. Only a stop that ran to completion allows a new start. After a
        /// faulted stop this throws the "stop in progress" error until Dispose puts a completed
        /// task back.
        /// </summary>
        protected bool MarkAsStarted()
        {
            bool returnValue = false;

            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(Resources.MainResources.DatagramClient_Exception_AlreadyStarted);
                }

                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(Resources.MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }

                // A disposed instance can be started again. The disposed flag is cleared and the
                // finalizer re-registered to undo Dispose's SuppressFinalize. Returns true in that
                // case.
                if (m_isDisposed)
                {
                    returnValue = true;

                    m_isDisposed = false;

                    GC.ReRegisterForFinalize(this);
                }

                // From here on IsStarted is true and Options and KeepAliveInterval can no longer
                // be changed.
                m_internalStopAsyncTask = null;
            }

            return returnValue;
        }
        #endregion

        #region OnRpcRoundtrip / OutstandingCallInfo
        /// <summary>
        /// Called when a method call from us has returned
        /// </summary>
        /// <param name="rpcConnection"></param>
        /// <param name="messageId"></param>
        /// <param name="serviceId"></param>
        /// <param name="operationId"></param>
        /// <param name="localElapsed"></param>
        /// <param name="remoteElapsed"></param>
        /// <param name="sendLatency"></param>
        /// <param name="networkLatency"></param>
        /// <param name="dispatchLatency"></param>
        /// <param name="totalLatency"></param>
        protected internal virtual void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId,
            TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation("RpcClient.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", " +
                                     "Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}]",
                messageId, serviceId, operationId, localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds,
                networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds);
        }
        #endregion

        #region OnRestartedAsync / OnStoppedAsync
        #region OnRestartAsync

        protected internal virtual async Task OnRestartedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnRestartedAsync"))
            {
                var handlers = RestartedAsync;
                if (handlers != null)
                {
                    try { await handlers.InvokeAsync().ConfigureAwait(false); }
                    catch (Exception exception)
                    { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.OnRestartedAsync - Error: {0}", exception); }
                }
            }
        }
        #endregion

        #region OnStoppedAsync

        protected virtual async Task OnStoppedAsync()
        {
            using (Log.Rpc.TraceEntryExit("RpcClient.OnStoppedAsync"))
            {
                var handlers = StoppedAsync;
                if (handlers != null)
                {
                    try { await handlers.InvokeAsync().ConfigureAwait(false); }
                    catch (Exception exception)
                    { if (!IsDisposed) Log.Rpc.TraceError("RpcClient.OnStoppedAsync - Error: {0}", exception); }
                }
            }
        }
        #endregion
        #endregion

        #region CreateTransport / LookupConnectionForForwarding / HandleInterGatewayNotFound / HandleGatewayDestinationNotFound
        #region CreateTransport
        internal virtual RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
        {
            return new RpcWebSocketTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
        }
        #endregion

        #region LookupConnectionForForwarding

        internal virtual RpcConnection LookupConnectionForForwarding(Guid connectionId)
        {
            RpcConnection rpcConnection;
            // The key is the Guid's default string form. It only matches connections whose id is
            // stored in that form.
            m_connections.TryGetValue(connectionId.ToString(), out rpcConnection);
            return rpcConnection;
        }
        #endregion

        #region HandleInterGatewayNotFound / HandleGatewayDestinationNotFound
        /// <summary>
        /// This client has no inter-gateway support, so reaching here always throws.
        /// </summary>
        internal virtual void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
        {
            throw new NotSupportedException("An RpcHubInterGateway instance must be configured and passed in to StartServerAsync " +
                                            "in order to support gateway functionality.");
        }

        /// <summary>
        /// Gateway destinations are never resolved by this client. Reaching here always throws.
        /// </summary>
        internal virtual void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
        {
            throw new NotSupportedException("Client Hub must be started with StartGatewayClientAsync to support gateway functionality.");
        } 
        #endregion
        #endregion

        #region IRpcBytesReceiver / OnBytesReceived

        #region Proxy Factory Accessors
        public IEnumerable<IRpcProxyFactory<object>> GetProxyFactories()
        {
            var proxyFactories = m_proxyFactories; // make a copy on the stack for thread safety, this value gets cleared on RestartAsync
            if (proxyFactories == null) return Enumerable.Empty<IRpcProxyFactory<object>>();

            return proxyFactories.Values.Select(factoryAndIndex => factoryAndIndex.Factory);
        }

        public IRpcProxyFactory<object> GetProxyFactory(string serviceId)
        {
            // m_proxyFactories is null while stopped, hence the local copy and the null check.
            var proxyFactories = m_proxyFactories; // make a copy on the stack for thread safety, this value gets cleared on RestartAsync
            ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex;
            
            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out proxyFactoryAndServiceIndex))
            {
                return proxyFactoryAndServiceIndex.Factory;
            }

            throw new ArgumentException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Proxy \"{0}\" not found. Are you missing a \"new RpcProxy<...>{{ ServiceId=\"{0}\" }}\" in RpcOptions.Outbound?",
                serviceId), "serviceId");
        }

        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>(string serviceId)
        {
            var proxyFactories = m_proxyFactories; // make a copy on the stack for thread safety, this value gets cleared on RestartAsync
            ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex;
            
            if (proxyFactories != null && proxyFactories.TryGetValue(serviceId, out proxyFactoryAndServiceIndex))
            {
                return (IRpcProxyFactory<TContract>)proxyFactoryAndServiceIndex.Factory;
            }

            throw new ArgumentException(
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Proxy \"{1}\" not found. Are you missing a \"new RpcProxy<{0}>{{ ServiceId=\"{1}\" }}\" in RpcOptions.Outbound?",
                typeof(TContract).Name, serviceId), "serviceId");
        }

        public IRpcProxyFactory<TContract> GetProxyFactory<TContract>()
        {
            var proxyFactories = m_proxyFactories; // make a copy on the stack for thread safety, this value gets cleared on RestartAsync
            ProxyFactoryAndServiceIndex proxyFactoryAndServiceIndex;
            
            // Looked up by contract type name, which is the ServiceId a proxy gets when none is
            // given.
            if (proxyFactories != null && proxyFactories.TryGetValue(typeof(TContract).Name, out proxyFactoryAndServiceIndex))
            {
                return (IRpcProxyFactory<TContract>)proxyFactoryAndServiceIndex.Factory;
            }

            throw new InvalidOperationException(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "Proxy \"{0}\" not found. Are you missing a \"new RpcProxy<{0}>()\" in RpcOptions.Outbound?",
                    typeof(TContract).Name));
        }
        #endregion

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, System.IO.Stream stream)
        {
            OnBytesReceived(rpcConnection, stream);
        }

        protected virtual void OnBytesReceived(RpcConnection rpcConnection, System.IO.Stream stream)
        {
            BytesReceived?.Invoke(this, new RpcBytesReceivedEventArgs(rpcConnection, stream));
        }

        #endregion

        #region ValidateProxyContracts / CreateProxyFactories

        private void ValidateProxyContracts()
        {
            var outboundProxies = m_options.m_rpcProxies;

            if (outboundProxies == null) return;

            // Duplicates are checked without regard to case. For example, "Calc" and "calc" are
            // rejected, even though factory lookup later is ordinal.
            var serviceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var proxyContract in outboundProxies)
            {
                // A proxy without a ServiceId defaults to its contract type's name. This writes
                // back into the options' proxy entry.
                if (proxyContract.ServiceId == null)
                {
                    proxyContract.ServiceId = proxyContract.ContractType.Name;
                }

                if (serviceIds.Contains(proxyContract.ServiceId))
                {
                    throw new InvalidOperationException("Outbound contracts' service ids must be distinct.");
                }

                serviceIds.Add(proxyContract.ServiceId);
            }
        }

        private void CreateProxyFactories()
        {
            var outboundProxies = m_options.m_rpcProxies;

            if (outboundProxies == null) return;

            Type proxyFactoryGenericType = typeof(RpcProxyFactory<>);
            Type interceptorProxyFactory = typeof(RpcInterceptorProxyFactory<>);
            
            // Proxies are sorted by ServiceId using ordinal order, so each factory's index is its
            // position in that order. For example, "B", "a", "A" get indexes A=0, B=1, a=2. A
            // proxy with an InterceptorType uses the interceptor factory.
            m_proxyFactories = outboundProxies.OrderBy(proxyContract => proxyContract.ServiceId, StringComparer.Ordinal)
                .Select((proxyContract, index) => new ProxyFactoryAndServiceIndex(
                    proxyContract.InterceptorType == null ?
                        (IRpcProxyFactory<object>)Activator.CreateInstance(proxyFactoryGenericType.MakeGenericType(proxyContract.ContractType),
                            this, index, proxyContract)
                        : (IRpcProxyFactory<object>)Activator.CreateInstance(interceptorProxyFactory.MakeGenericType(proxyContract.ContractType),
                            this, index, proxyContract),
                    index)).ToDictionary(factoryAndIndex => factoryAndIndex.Factory.ServiceId, StringComparer.Ordinal);
        }

        #endregion

        #region ValidateAndCreateServiceDefinitions / ValidateAndPrepareServiceContracts

        //========================================================================================
        // Returns sorted array
        //========================================================================================
        private static RpcService[] ValidateAndPrepareServiceContracts(IEnumerable<RpcService> rpcServices)
        {
            // The services are returned sorted by ordinal ServiceId, and each one's m_serviceIndex
            // is its position in that order.
            var services = rpcServices.ToArray();

            Array.Sort(services, (left, right) => String.Compare(left.ServiceId, right.ServiceId, StringComparison.Ordinal));

            var targetOwnersById = new Dictionary<string, RpcService>(StringComparer.Ordinal);

            for (int i = services.Length - 1; i >= 0; i--)
            {
                var rpcService = services[i];

                rpcService.m_serviceIndex = i;

                // Only services that own a target are lookup keys. A shared service must therefore
                // point at a non-shared one, so chains of sharing are not resolved. Two non-shared
                // services with the same id make Dictionary.Add throw ArgumentException.
                if (rpcService.m_shareTargetFrom == null)
                {
                    targetOwnersById.Add(rpcService.ServiceId, rpcService);
                }
            }

            for (int i = services.Length - 1; i >= 0; i--)
            {
                var rpcService = services[i];

                if (rpcService.m_shareTargetFrom != null)
                {
                    RpcService keyRpcService;

                    if (!targetOwnersById.TryGetValue(rpcService.m_shareTargetFrom, out keyRpcService))
                    {
                        throw new InvalidOperationException(string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            "Service spec with id \"{0}\" specifies that it shared the target from service id \"{1}\" but the latter is not found.",
                            rpcService.ServiceId, rpcService.m_shareTargetFrom));
                    }

                    // The shared target's ServiceType must implement the sharing service's
                    // contract. Given "A" sharing from "B", sorted to [A, B], A gets index 0, B's
                    // ServiceType, and B as its m_sharedTargetService.
                    if (!rpcService.ContractType.IsAssignableFrom(keyRpcService.ServiceType))
                    {
                        throw new InvalidOperationException(string.Format(
                            System.Globalization.CultureInfo.CurrentCulture,
                            "Service spec with id \"{0}\" specifies that it shared the target from service id \"{1}\" but the latter does not implement \"{2}\".",
                            rpcService.ServiceId, rpcService.m_shareTargetFrom, rpcService.ContractType));
                    }

                    rpcService.m_sharedTargetService = keyRpcService;
                    rpcService.ServiceType = keyRpcService.ServiceType;
                }
            }

            return services;
        }
        #endregion

        #region CreateDispatchers
        private void CreateDispatchers()
        {
            var services = m_rpcServices;

            if (services == null) return;

            for (int i = services.Length - 1; i >= 0; i--)
            {
                var rpcService = services[i];
                // Fills each service's m_operationInvokers from a process-wide cache keyed on
                // contract, service type and id.
                DispatcherInvokersCache.Instance.GetOrCreateOperationInvokers(this,
                    rpcService.ContractType, rpcService.ServiceType, rpcService.ServiceId, out rpcService.m_operationInvokers);
            }
        }
        #endregion

        #region CreateEncoders
        private void CreateEncoders()
        {
            // The default factory is created on the options object itself, so it stays in place
            // for later starts.
            if (m_options.m_encodersFactory == null)
            {
                m_options.CreateDefaultEncodersFactory();
            }

            var rpcEncoders = m_options.m_encodersFactory.Create(new RpcEncodersCreationParamters
            {
                EncoderRootType = typeof(RpcPacket),
                DecoderRootType = typeof(RpcPacket)
            });

            m_encoder = rpcEncoders.Encoder;
            m_decoder = rpcEncoders.Decoder;
        }
        #endregion

        #region StopAsync / InternalStopAsync
        //========================================================================================
        // Implementation
        //========================================================================================
        #region StopAsync
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> StopAsync()
        {
            return StopAsync(DefaultStopTimeout);
        }

        public Task<bool> StopAsync(TimeSpan timeout)
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                {
                    // Created cold and started only after m_internalStopAsyncTask has been
                    // assigned. IsStarted reads false and concurrent callers see the stop in
                    // progress before InternalStopAsync begins running.
                    var task = new Task<Task>(() => InternalStopAsync(timeout));
                    // Unwrap follows the inner InternalStopAsync task. Wait rethrows its failure,
                    // so the stored task faults when the stop fails and otherwise yields true for
                    // the caller that started the stop.
                    m_internalStopAsyncTask = task.Unwrap().ContinueWith(task2 =>
                    {
                        task2.Wait();

                        return true;
                    }, TaskScheduler.Default);

                    task.Start();

                    return m_internalStopAsyncTask;
                }

                // Already stopped or stopping. The caller waits for the same stop, gets its
                // exceptions, and receives false because this call did not initiate it.
                return m_internalStopAsyncTask.ContinueWith(task =>
                {
                    task.Wait();

                    return false;
                }, TaskScheduler.Default);
            }
        }
        #endregion

        #region InternalStopAsync

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit("RpcClient.InternalStopAsync"))
            {
                // Every connection's DisconnectAsync gets its share from one shared timeout.
                // TimeLeft is read per connection as Select enumerates, with MinTimeLeft as the
                // lower bound.
                var timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpan.FromSeconds(1.0d) };

                // disconnect all connection

                var connections = m_connections.Values;

                // The connection dictionary and its read-only view are replaced before
                // disconnecting. Connections opened from now on land in the new dictionary, and
                // readers holding the old Connections view keep the old set.
                m_connections = new ConcurrentDictionary<string, RpcConnection>();
                m_readOnlyConnections = new ReadOnlyDictionary<string, RpcConnection>(m_connections);

                // Each step below runs even when an earlier one threw. Calls are cancelled before
                // the disconnect and again after it, so calls issued while connections were
                // closing are also cancelled.
                List<Exception> exceptions = null;

                // notify calls

                try { CancelCalls(); } catch (Exception exception)
                {
                    if (exceptions == null) exceptions = new List<Exception>();
                    exceptions.Add(exception);
                }

                //========================================
                // Attempt to close all Connections
                //========================================
                try
                {
                    await Task.WhenAll(connections.Select(rpcConnection => rpcConnection.DisconnectAsync(
                        DisconnectedReason.OwnerStop, timeoutTracker.TimeLeft))).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();

                    exceptions.Add(exception);
                }

                // notify calls

                try { CancelCalls(); } catch (Exception exception)
                {
                    if (exceptions == null) exceptions = new List<Exception>();
                    exceptions.Add(exception);
                }

                //========================================
                // Shut down any dispatch thread pools 
                //========================================
                try
                {
                    // Each pool is handed to the deferred disposer and its field set to null. A
                    // later start assigns the pools again.
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_oneWaydispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_dispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_asyncDispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_bytesDispatchThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_sendQueueThreadPool);
                    StaticDeferredDisposer.Instance.AddAndNull(ref m_streamingQueueThreadPool);
                }
                catch (Exception exception)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();

                    exceptions.Add(exception);
                }

                //========================================
                // Reset things
                //========================================
                try { ResetNonDisposables(); }
                catch (Exception exception)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();

                    exceptions.Add(exception);
                }

                //========================================
                // Notify that the client has stopped
                //========================================
                try { await OnStoppedAsync().ConfigureAwait(false); }
                catch (Exception exception)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();

                    exceptions.Add(exception);

                }

                // A single failure is rethrown as it is. Several failures are wrapped in one
                // AggregateException, which then faults the task returned by StopAsync.
                if (exceptions != null)
                    throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
            }
        }

        #endregion

        #region ResetNonDisposables

        /// <summary>
        /// Clears everything that start rebuilds and makes the options writable again. Exceptions
        /// are only logged so that stop can continue.
        /// </summary>
        private void ResetNonDisposables()
        {
            try
            {
                m_encoder = null;
                m_decoder = null;

                // Message ids start again from 0 after every stop.
                m_messageId = 0;
                m_resultHandlers = null;
                m_proxyFactories = null;
                m_rpcServices = null;
                m_options.IsReadOnly = false;

                // RestartedAsync subscribers are dropped on every stop. Only handlers added after
                // this point are invoked by a later restart.
                RestartedAsync = null;
            }
            catch (Exception exception) { try { Log.Rpc.TraceError("RpcClient.ResetNonDisposables - Error: {0}", exception); } catch { } }
        }
        #endregion
        #endregion

        //========================================================================================
        // Diagnostics stuff
        //========================================================================================
        #region OutstandingCalls

        public IEnumerable<OutstandingCall> EnumerateCalls()
        {
            // Lazy: the returned sequence reads the dictionary captured here when it is
            // enumerated, so a later stop does not affect it.
            var resultHandlers = m_resultHandlers;
            if (resultHandlers == null)
            {
                return Enumerable.Empty<OutstandingCall>();
            }

            return resultHandlers.Select(pair => new OutstandingCall(pair.Value));
        }

        /// <summary>
        /// This is a non-blocking call. The calling thread is used to notify the calls.
        /// Note that the application may receive unhandled exceptions if you call
        /// this after the client starts disconnecting or forceably cancel calls this way.
        /// </summary>
        public int CancelCalls()
        {
            // Returns 0 while stopped. Otherwise it counts only handlers that this call actually
            // moved to cancelled. The handlers are not removed from the dictionary here.
            var resultHandlers = m_resultHandlers;
            if (resultHandlers == null) return 0;

            int count = 0;

            foreach (var pair in resultHandlers)
            {
                if (pair.Value.TrySetCanceled()) count++;
            }

            return count;
        }
        #endregion

        #region PrettyPrintThreads

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void PrettyPrintThreadPools(System.Text.StringBuilder sb)
        {
            // Appends only pools that report something. With S and A present the result is "  [TP:
            // S=x, A=y]". If only later pools report, the prefix is "[TP: " without the leading
            // spaces. The pool fields must be set, so this expects a started client.
            int priorLength = sb.Length;

            var prettyPrint = m_dispatchThreadPool.PrettyPrintThreads();
            if (prettyPrint != null)
            {
                sb.Append("  [TP: ");
                sb.Append("S=");
                sb.Append(prettyPrint);
            }

            prettyPrint = m_asyncDispatchThreadPool.PrettyPrintThreads();
            if (prettyPrint != null)
            {
                if (sb.Length > priorLength) sb.Append(", ");
                else sb.Append("[TP: ");

                sb.Append("A=");
                sb.Append(prettyPrint);
            }

            prettyPrint = m_oneWaydispatchThreadPool.PrettyPrintThreads();
            if (prettyPrint != null)
            {
                if (sb.Length > priorLength) sb.Append(", ");
                else sb.Append("[TP: ");

                sb.Append("O=");
                sb.Append(prettyPrint);
            }

            prettyPrint = m_bytesDispatchThreadPool.PrettyPrintThreads();
            if (prettyPrint != null)
            {
                if (sb.Length > priorLength) sb.Append(", ");
                else sb.Append("[TP: ");

                sb.Append("B=");
                sb.Append(prettyPrint);
            }

            // The closing bracket is added only if at least one pool printed.
            if (sb.Length > priorLength) sb.Append(']');
        }
        #endregion

        #region Disposable
        //========================================================================================
        /* Dispose Pattern */
        //========================================================================================
        #region Variables

        protected bool IsDisposed
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_isDisposed; }
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        ~RpcClient()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            try
            {
                #region If Not Disposing
                try
                {
                    lock (ThisLock)
                    {
                        // Only the first call does any work. m_isDisposed is set before stopping,
                        // so handler errors raised during the stop are no longer logged.
                        if (m_isDisposed) return;

                        m_isDisposed = true;
                    }
                }
                catch (Exception exception) { try { Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", exception); } catch { } }
                #endregion

                // The finalizer path only marks the instance disposed and never runs a stop.
                if (disposing)
                {
                    try
                    {
                        Task<bool> task = null;

                        lock (ThisLock)
                        {
                            // A stop is needed while started (null) or while a stop is still
                            // running. RanToCompletion, Canceled and Faulted all count as
                            // finished. Task.Run keeps the blocking Wait off any caller context,
                            // and Task.Run unwraps StopAsync's task.
                            if (m_internalStopAsyncTask == null || m_internalStopAsyncTask.Status < TaskStatus.RanToCompletion)
                            {
                                task = Task.Run(StopAsync);
                            }
                        }

                        task?.Wait();
                    }
                    catch (Exception exception) { try { Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", exception); } catch { } }

                    #region Dispose of Internal State
                    try
                    {
                        lock (ThisLock)
                        {
                            // Puts the client into the stopped-and-completed state, so
                            // MarkAsStarted can start it again, even after a faulted stop.
                            m_internalStopAsyncTask = Task.FromResult(false);
                        }
                    }
                    catch (Exception exception) { try { Log.Rpc.TraceError("DatagramClient.Dispose - Error: {0}", exception); } catch { } }
                    #endregion
                }
            }
            finally
            {

            }
        }
        #endregion
        #endregion
    }
}
