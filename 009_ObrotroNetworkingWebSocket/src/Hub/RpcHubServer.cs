/*
 * Hosts hub connections over an internal RpcServer and keeps them in a map keyed by host id, plus
 * a snapshot array and a revision counter that is raised on each connect, replace and disconnect.
 * WebSocket handshakes pass from InternalRpcServer's overrides into the RpcServer_* handlers.
 * Those handlers check headers, build an RpcHubConnection, replace an older connection for the
 * same host, and then raise the public async events. StartServerAsync must run before anything
 * else: it fixes the host id and options, can attach an inter-gateway, creates the internal server
 * and starts it. Per-connection targets run a keep-alive watchdog and route property exchanges to
 * ServerPropertiesReceivedAsync. Bulk helpers refresh server lists or disconnect connections with
 * a stagger, and report a value or an exception for each connection.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Server side of the hub. It uses the connection bookkeeping inherited from RpcHubClient
    /// (m_connectionsByHostId, m_connections, m_connectionsRevision) as its own server state.
    /// </summary>
    public class RpcHubServer
        : RpcHubClient
    {
        #region Internals

        /// <summary>
        /// Raised during the handshake, before the connection exists. Handlers decide acceptance
        /// through the event args. Afterwards IsAccepted is checked, and only then is accept data
        /// built from ClientConnectionProperties, AcceptProperties and AcceptData. An exception
        /// from a handler is logged and swallowed, so the args keep whatever state the handler
        /// left.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;

        /// <summary>
        /// Raised after the new connection has been written into the host map, carrying the new
        /// revision and the id of any connection it replaced.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectingAsync;

        /// <summary>
        /// Raised after the base RpcServer has finished its own connected handling. For gateway
        /// clients, inter-gateway updates are sent after these handlers return.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectedAsync;

        /// <summary>
        /// Raised after the connection has been removed from the host map (or found already
        /// replaced), with the revision and any exception that ended the connection.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerDisconnectedEventArgs> ServerDisconnectedAsync;

        /// <summary>
        /// Unlike the other events, the awaited path does not catch handler exceptions, so they
        /// reach the remote caller. The handler's Response becomes the reply.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> ServerPropertiesReceivedAsync;

        /// <summary>
        /// Raised from the keep-alive check of a non-gateway connection that sent a request, so a
        /// handler can supply a servers list.
        /// </summary>
        public event AsyncEventHandler<RpcHubQueryServersListEventArgs> QueryServersListAsync;

        /// <summary>
        /// Replaced on each StartServerAsync and nulled by Dispose. Its Tag points back to this
        /// hub, which is how the per-connection targets find their owner.
        /// </summary>
        internal RpcServer m_rpcServer;
        /// <summary>
        /// Kept in step with base.Options through the Options setter. Read for send timeouts,
        /// stagger intervals and replacement rules.
        /// </summary>
        private RpcHubServerOptions m_options;
        /// <summary>
        /// Non-null means gateway mode. It is set inside StartServerAsync under ThisLock and
        /// cleared in Dispose.
        /// </summary>
        internal RpcHubInterGateway m_interGateway;
        #endregion

        #region Properties

        /// <summary>
        /// True only between a StartServerAsync call that received an inter-gateway and the Dispose
        /// that clears it.
        /// </summary>
        public bool IsGatewayServer
        {
            get
            {
                return m_interGateway != null;
            }
        }

        public RpcHubInterGateway InterGateway
        {
            get
            {
                return m_interGateway;
            }
        }

        /// <summary>
        /// Hides the base Options with the server-specific type. Both copies must stay the same
        /// object, because base code reads base.Options.
        /// </summary>
        protected new RpcHubServerOptions Options
        {
            get
            {
                return m_options;
            }

            set
            {
                // Chained assignment writes the same reference to both fields in one step.
                base.Options =
                    m_options = value;
            }
        }

        #endregion

        /// <summary>
        /// Delegates to GetInstance with a factory that builds a server for the given name. Whether
        /// an existing instance is reused is decided by GetInstance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubServer GetServerInstance(string instanceName = "")
        {
            return GetInstance(instanceName, () => new RpcHubServer(instanceName));
        }

        /// <summary>
        /// Registers the client proxy used to call into connected hubs and the hub server service
        /// whose target is created for connections. These must be in m_rpcOptions before
        /// StartServerAsync creates the internal server from it.
        /// </summary>
        protected RpcHubServer(string instanceName)
            : base(instanceName)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.Ctor"))
            {
                AddProxies(new RpcProxy<IRpcHubClient>() { m_serviceId = RpcHubClientServiceId });

                AddServices(new RpcService<IRpcHubServer, RpcHubServerTarget>()
                {
                    m_serviceId = RpcHubServerServiceId
                });

                // Incoming byte streams go through RpcHubBytesTarget to OnBytesReceived.
                m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
            }
        }

        /// <summary>
        /// Plain start with no inter-gateway, so the internal server is an InternalRpcServer.
        /// </summary>
        public Task StartServerAsync(string hostId, RpcHubServerOptions options)
        {
            return StartServerAsync(hostId, options, null, null, null);
        }

        /// <summary>
        /// The order matters. Host id and options are fixed under the lock, then gateway services
        /// are registered, then any earlier server is disposed and a new one created, configured
        /// and started. Only after that does the inter-gateway start, followed by the gateway
        /// server's Init.
        /// </summary>
        public virtual async Task StartServerAsync(string hostId, RpcHubServerOptions options, RpcHubInterGateway interGateway, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.StartServerAsync"))
            {
                if (hostId == null)
                {
                    throw new ArgumentNullException("hostId");
                }

                if (options == null)
                {
                    throw new ArgumentNullException("options");
                }

                // Calling again with the same host id and the same options object is allowed and
                // restarts the internal server. Example: first ("a", opts) sets both; a later
                // ("a", opts) passes; ("b", opts) or ("a", otherOpts) throws.
                lock (ThisLock)
                {
                    if (HostId != null && HostId != hostId)
                    {
                        throw new InvalidOperationException("Already started.");
                    }

                    HostId = hostId;

                    if (Options != null && !ReferenceEquals(Options, options))
                    {
                        throw new InvalidOperationException("Already started.");
                    }

                    Options = options;

                    // The gateway server service and gateway client proxy are only added in
                    // gateway mode. Setting m_interGateway here, before CreateInternalRpcServer,
                    // is what makes the factory pick GatewayRpcServer.
                    if (interGateway != null)
                    {
                        #region Initialize InterGateway
                        AddServices(new RpcService<IRpcGatewayServer>(RpcHubServerServiceId)
                        {
                            m_serviceId = RpcGatewayServerServiceId
                        });

                        AddProxies(new RpcProxy<IRpcGatewayClient>()
                        {
                            m_serviceId = RpcGatewayClientServiceId
                        });

                        m_interGateway = interGateway;
                        #endregion
                    }
                }

                #region Start Server
                // Detaches the old server atomically and disposes it, so a restart does not keep a
                // second server alive.
                RpcServer previousRpcServer = Interlocked.Exchange(ref m_rpcServer, null);

                if (previousRpcServer != null)
                {
                    previousRpcServer.Dispose();
                }

                m_rpcServer = CreateInternalRpcServer();
                m_rpcServer.SendTimeout =
                    m_options.SendTimeout;

                // RpcHubServerTarget and RpcHubBytesTarget read Connection.Owner.Tag and cast it
                // to RpcHubServer, so this must be set before any connection arrives.
                m_rpcServer.Tag = this;

                string url =
                    m_options.Url;

                // Adds a trailing slash to the URL, so ".../hub" becomes ".../hub/". A URL that
                // already ends in a slash is left as is.
                if (!url.EndsWith("/", StringComparison.Ordinal))
                {
                    url += "/";
                }

                Log.Hub.TraceInformation("RpcHubServer.StartServerAsync - Url=\"{0}\"", url);

                // Only non-gateway servers clear their host map when the internal server restarts.
                if (!IsGatewayServer)
                {
                    m_rpcServer.RestartedAsync += RpcServer_RestartedAsync;
                }

                // Hook that runs before the server starts listening.
                await BeforeStartAsync().ConfigureAwait(false);

                await m_rpcServer.StartServerAsync(
                    url
                ).ConfigureAwait(false);
                #endregion

                if (m_interGateway != null)
                {
                    #region Start InterGateway
                    // Gateway mode needs bytes, so the caller's options object is changed in place
                    // and a warning is logged.
                    if (!options.BytesEnabled)
                    {
                        options.BytesEnabled =
                            true;

                        Log.Hub.TraceWarning("RpcHubServer.StartServerAsync - Coerced BytesEnabled = True because it's for Gateway client functionality.");
                    }

                    // The inter-gateway starts only after the hub server is listening. Init on the
                    // GatewayRpcServer comes last, because it reads the inter-gateway's client and
                    // server connection maps.
                    await m_interGateway.StartInterGatewayAsync(
                           this,
                           hostId,
                           getInterGatewayUris,
                           interGatewayOptions
                    ).ConfigureAwait(false);
                    #endregion

                    ((GatewayRpcServer)m_rpcServer).Init();
                }
            }
        }

        #region Servers List

        /// <summary>
        /// Uses the configured SequentialDisconnectInterval as the per-connection delay step.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevisionNumber)
        {
            return RefreshServersListAsync(newRevisionNumber, m_options.SequentialDisconnectInterval);
        }

        /// <summary>
        /// Sends a refresh request to every real, non-gateway connection, at most ProcessorCount *
        /// 8 at once. The result maps each connection to its reported revision (a boxed long) or to
        /// the exception its call threw.
        /// </summary>
        public async Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevisionNumber, TimeSpan staggerInterval)
        {
            // A negative stagger is clamped to zero, so every request carries a zero delay.
            if (staggerInterval <= TimeSpan.Zero)
            {
                staggerInterval = TimeSpan.Zero;
            }

            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RefreshServersListAsync"))
            {
                var request = new RpcHubRefreshServersListRequest()
                {
                    NewRevisionNumber = newRevisionNumber
                };

                var results = new ConcurrentDictionary<RpcHubConnection, object>();

                // Delays build up across connections through Interlocked.Add, which returns the
                // new total. With a 250 ms interval, the first sender gets 250, then 500, 750, and
                // so on. Fractions of a millisecond are truncated by the int cast.
                int delay = 0;
                int interval = (int)staggerInterval.TotalMilliseconds;

                // With 8 processors, up to 64 refresh calls run in parallel. The others wait on
                // the semaphore.
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                {
                    await Task.WhenAll(m_connections
                        .Where(item => !item.IsVirtual && !item.IsGatewayClient)
                        .Select(async rpcHubConnection =>
                        {
                            await semaphore.WaitAsync().ConfigureAwait(false);

                            try
                            {
                                request.Delay = TimeSpan.FromMilliseconds(Interlocked.Add(ref delay, interval));

                                // Captured by the performance trace lambda, which runs when the
                                // using block ends. If the call fails, the trace shows 0.
                                long currentRevisionNumber = 0;

                                Log.Hub.TraceInformation("RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                                using (Log.Hub.TracePerformance(m_tcms, sw => string.Format(CultureInfo.InvariantCulture, "RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", CurrentRevisionNumber={2}] Took: {3}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, currentRevisionNumber, sw.Elapsed)))
                                {
                                    var reply = await rpcHubConnection.Connection.GetProxy<IRpcHubClient>(RpcHubClientServiceId).RefreshServersListAsync(request).ConfigureAwait(false);

                                    currentRevisionNumber = reply.CurrentRevisionNumber;

                                    results.TryAdd(rpcHubConnection, currentRevisionNumber);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures are stored as the value, so callers must check each
                                // value's type to tell a revision from an exception.
                                results.TryAdd(rpcHubConnection, ex);

                                // Errors are not logged once the hub is disposed, where failures
                                // are expected.
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError("RpcHubServer.RefreshServersListAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                                }
                            }
                            finally
                            {
                                // Released in finally, so a failed call still lets a waiting
                                // connection proceed.
                                semaphore.Release();
                            }
                        })).ConfigureAwait(false);
                }

                return results;
            }
        }

        #endregion

        #region Disconnect

        /// <summary>
        /// Non-gateway variants skip virtual connections. The gateway variants select by
        /// IsGatewayClient alone.
        /// </summary>
        public Task<IDictionary<RpcHubConnection, object>> DisconnectNonGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, m_options.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        public Task<IDictionary<RpcHubConnection, object>> DisconnectNonGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, staggerInterval, properties, closeStatusDescription);
        }

        public Task<IDictionary<RpcHubConnection, object>> DisconnectGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, m_options.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        public Task<IDictionary<RpcHubConnection, object>> DisconnectGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return DisconnectSequentiallyAsync(item => item.IsGatewayClient, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// For each matching connection, this starts a background task that sends PreDisconnect
        /// with a 10 second proxy timeout and then disconnects. It waits staggerInterval before
        /// moving on. A null result means the background task was started, not that the disconnect
        /// finished. Failures inside the task are only logged.
        /// </summary>
        public async Task<IDictionary<RpcHubConnection, object>> DisconnectSequentiallyAsync(Func<RpcHubConnection, bool> predicate, TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            if (staggerInterval <= TimeSpan.Zero)
            {
                staggerInterval = TimeSpan.Zero;
            }

            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.DisconnectSequentiallyAsync"))
            {
                var results = new ConcurrentDictionary<RpcHubConnection, object>();

                var timeout = TimeSpan.FromSeconds(10);

                // Enumerates the snapshot array held in m_connections when the loop starts, so
                // connections added later are not included.
                foreach (var rpcHubConnection in m_connections.Where(predicate))
                {
                    try
                    {
                        Task.Run(async () =>
                        {
                            try
                            {
                                // The proxy is built from the connection's Owner hub and its own
                                // internal server, not from this instance directly.
                                await ((RpcHubServer)rpcHubConnection.Owner).m_rpcServer
                                    .GetProxyFactory<IRpcHubClient>(RpcHubClientServiceId)
                                    .CreateProxy(rpcHubConnection.Connection, timeout)
                                    .PreDisconnectAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties })
                                    .ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                if (!IsDisposed)
                                {
                                    Log.Hub.TraceError("RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                                }
                            }
                            finally
                            {
                                // The disconnect runs in finally, so it happens even when
                                // PreDisconnect fails or times out.
                                Log.Hub.TraceInformation("RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Disconnecting...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);

                                await rpcHubConnection.Connection.DisconnectAsync(closeStatusDescription).ConfigureAwait(false);
                            }
                        });

                        // Sets the pace. Example: 3 connections with a 2 s stagger start at about
                        // 0, 2 and 4 s, and the method returns after about 6 s. A zero stagger
                        // starts them back to back.
                        await Task.Delay(staggerInterval).ConfigureAwait(false);

                        results.TryAdd(rpcHubConnection, null);
                    }
                    catch (Exception ex)
                    {
                        // Reached only if starting the task or the delay throws. The exception
                        // becomes that connection's result.
                        results.TryAdd(rpcHubConnection, ex);

                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError("RpcHubServer.DisconnectSequentiallyAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
                        }
                    }
                }

                return results;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Copies the event to a local before invoking, so an unsubscribe between the null check
        /// and the call cannot cause a null reference. Handler errors are logged, not rethrown.
        /// </summary>
        protected virtual async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnServerAcceptConnectionAsync"))
            {
                var handler = ServerAcceptConnectionAsync;

                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError("RpcHubServer.OnServerAcceptConnectionAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as the accept event. A failing handler does not undo the host map change
        /// already made.
        /// </summary>
        protected virtual async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnServerConnectingAsync"))
            {
                var handler = ServerConnectingAsync;

                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError("RpcHubServer.OnServerConnectingAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        protected virtual async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnServerConnectedAsync"))
            {
                #region Log Connections
                // Lists every connection in full only up to 100; above that, only the count is
                // logged, to bound the size of the message.
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose("RpcHubServer.OnServerConnectedAsync - {0} Connection(s): {1}\nConnectionsRevision={2}",
                        Connections.Count,
                        Connections.Count > 0
                            ? "\n{\n   " + string.Join(",\n   ", Connections.Select(c => "[" + c.Value.ToString() + "]")) + "\n}"
                            : "{ }", eventArgs.ConnectionsRevision
                    );
                }
                else
                {
                    Log.Hub.TraceVerbose("RpcHubServer.OnServerConnectedAsync - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}", Connections.Count, eventArgs.ConnectionsRevision);
                }
                #endregion

                #region Raise Event
                var handler = ServerConnectedAsync;

                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError("RpcHubServer.OnServerConnectedAsync - Error: {0}", ex);
                        }
                    }
                }
                #endregion
            }
        }

        protected virtual async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnServerDisconnectedAsync"))
            {
                #region Log Connections
                // Same 100-entry cap as in the connected log, for the state after removal.
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose("RpcHubServer.OnServerDisconnectedAsync - {0} Connection(s): {1}",
                        Connections.Count,
                        Connections.Count > 0
                            ? "\n{\n   " + string.Join(",\n   ", Connections.Select(c => "[" + c.Value.ToString() + "]")) + "\n}"
                            : "{ }"
                    );
                }
                else
                {
                    Log.Hub.TraceVerbose("RpcHubServer.OnServerDisconnectedAsync - {0} Connection(s): {{ . . . }}", Connections.Count);
                }
                #endregion

                #region Raise Event
                var handler = ServerDisconnectedAsync;

                if (handler != null)
                {
                    try
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError("RpcHubServer.OnServerDisconnectedAsync - Error: {0}", ex);
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Returns the handler's Response, or null when no handler is attached. The handler task is
        /// awaited without a catch, so its exceptions fault the returned task.
        /// </summary>
        protected virtual async Task<DynamicProperties> OnServerPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnServerPropertiesReceivedAsync"))
            {
                var handler = ServerPropertiesReceivedAsync;

                if (handler != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(
                        from,
                        properties,
                        scenario,
                        false
                    );

                    await handler.InvokeAsync(eventArgs).ConfigureAwait(false);

                    return eventArgs.Response;
                }

                return null;
            }
        }

        /// <summary>
        /// Fire-and-forget: returns before handlers run, and no handler exception reaches the
        /// caller.
        /// </summary>
        protected virtual void OnPropertiesReceivedOneWay(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnPropertiesReceivedOneWay"))
            {
                AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> handler = ServerPropertiesReceivedAsync;

                if (handler != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(
                        from,
                        properties,
                        scenario,
                        false
                    );

                    Task.Run(() => handler.InvokeAsync(eventArgs));
                }
            }
        }

        /// <summary>
        /// Handler errors are logged and swallowed. CheckConnectionAsync then reads whatever the
        /// handler had set on the args before it threw.
        /// </summary>
        protected virtual async Task OnQueryServersListAsync(RpcHubQueryServersListEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.OnQueryServersListAsync"))
            {
                try
                {
                    var handler = QueryServersListAsync;

                    if (handler != null)
                    {
                        await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.OnQueryServersListAsync - Error: {0}", ex);
                    }
                }
            }
        }

        #endregion

        #region Overrides

        /// <summary>
        /// The base class reaches its RpcClient through Owner. Here that is the internal server,
        /// which is null before start and after Dispose.
        /// </summary>
        protected override RpcClient Owner
        {
            get
            {
                return m_rpcServer;
            }
        }

        /// <summary>
        /// Logs each round trip's timings in milliseconds with two decimals, tagged with the remote
        /// host id.
        /// </summary>
        protected internal override void OnRpcRoundtrip(RpcHubConnection rpcHubConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation("RpcHubServer.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]",
                messageId, serviceId, operationId, localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds, rpcHubConnection.HostId
            );
        }
        #endregion

        /// <summary>
        /// Chooses the server type from m_interGateway, so it must run after StartServerAsync has
        /// set it. It is virtual, so a subclass can supply a different server.
        /// </summary>
        protected virtual RpcServer CreateInternalRpcServer()
        {
            if (m_interGateway == null)
            {
                return new InternalRpcServer(this, m_rpcOptions);
            }
            else
            {
                return new GatewayRpcServer(this, m_rpcOptions);
            }
        }

        /// <summary>
        /// Handshake filter. It requires a host id header and refuses hosts replaced too recently.
        /// It reads gateway flag, sequence and time headers, asks the accept event, and on
        /// acceptance hands back accept data.
        /// </summary>
        private async Task RpcServer_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RpcServer_ServerAcceptConnectionAsync"))
            {
                NameValueCollection wsHeaders = eventArgs.Context.Request.Headers;
                string hostId = wsHeaders[HostIdHeaderKey];

                // A missing host id is rejected with HTTP 417 before any event is raised.
                if (hostId == null)
                {
                    eventArgs.Reject(417, "Missing required http header: \"X-RpcHub-HostId\".");
                    return;
                }

                RpcHubConnection existingRpcHubConnection;
                DateTime replacedAt;

                // Rejects reconnects that come too soon. Example: with
                // MinConnectionReplacedInterval of 5 s, a host whose map entry reports being
                // replaced 2 s ago is rejected; 6 s ago proceeds.
                if (m_connectionsByHostId.TryGetValue(hostId, out existingRpcHubConnection)
                        && existingRpcHubConnection.TryGetReplacedAt(out replacedAt)
                        && (DateTime.UtcNow - replacedAt) < m_options.MinConnectionReplacedInterval)
                {
                    #region Reject connection, that was just replaced, immediately
                    // Holds the handshake open for ConnectionReplaceRejectDelay before rejecting,
                    // when that delay is positive.
                    if (m_options.ConnectionReplaceRejectDelay > TimeSpan.Zero)
                    {
                        await Task.Delay(m_options.ConnectionReplaceRejectDelay).ConfigureAwait(false);
                    }

                    eventArgs.Reject(417, "Connection with X-RpcHub-HostId: \"" + hostId + "\" was already replaced les than " + m_options.MinConnectionReplacedInterval.ToString() + " ago.");
                    return;
                    #endregion
                }

                // A client counts as a gateway client only if this server has an inter-gateway and
                // the header equals "True", ignoring case. Otherwise it is false.
                bool isGatewayClient = m_interGateway != null && "True".Equals(wsHeaders[GatewayClientHeaderKey], StringComparison.OrdinalIgnoreCase);

                int connectSequence;
                // A missing or malformed sequence header leaves connectSequence at 0.
                int.TryParse(wsHeaders[ConnectSequenceHeaderKey], out connectSequence);

                DateTime connectTime;
                string connectTimeHeader = wsHeaders[ConnectTimeHeaderKey];
                DateTimeOffset connectTimeOffset;

                // Expects the RFC 1123 "R" format and reads it as UTC. Anything unparsable falls
                // back to the current UTC time.
                if (DateTimeOffset.TryParseExact(connectTimeHeader, "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out connectTimeOffset))
                {
                    connectTime = connectTimeOffset.UtcDateTime;
                }
                else
                {
                    connectTime = DateTime.UtcNow;
                }

                var rpcHubAcceptConnectionEventArgs = new RpcHubServerAcceptConnectionEventArgs(
                    eventArgs,
                    hostId,
                    eventArgs.Context.Request.Url,
                    isGatewayClient,
                    connectSequence,
                    connectTime
                );

                await OnServerAcceptConnectionAsync(rpcHubAcceptConnectionEventArgs).ConfigureAwait(false);

                // Accept data is built only when a handler accepted. The version string "1.0" is
                // sent with the host's own HostId.
                if (rpcHubAcceptConnectionEventArgs.IsAccepted)
                {
                    var acceptData = new RpcHubAcceptData()
                    {
                        Version = "1.0",
                        HostId = HostId,
                        ConnectionProperties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.ClientConnectionProperties,
                        Properties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.AcceptProperties,
                        AppData = rpcHubAcceptConnectionEventArgs.AcceptData
                    };

                    eventArgs.Accept(acceptData);
                }

                // Set whether or not the connection was accepted. RpcServer_ServerConnectingAsync
                // reads it back and casts it to RpcHubServerAcceptConnectionEventArgs.
                eventArgs.AcceptTag =
                    rpcHubAcceptConnectionEventArgs;
            }
        }

        /// <summary>
        /// Turns an accepted socket into an RpcHubConnection and stores it as Connection.Tag, where
        /// the targets, the disconnect handler and the round-trip logging look for it. It then
        /// records the connection in the host map and raises ServerConnectingAsync.
        /// </summary>
        private async Task RpcServer_ServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RpcServer_ServerConnectingAsync"))
            {
                try
                {
                    var acceptEventArgs = (RpcHubServerAcceptConnectionEventArgs)eventArgs.AcceptTag;
                    var rpcHubConnection = new RpcHubConnection(this, eventArgs.Connection, acceptEventArgs.HostId, acceptEventArgs.RequestUri, acceptEventArgs.ServerConnectionProperties, acceptEventArgs.ConnectSequence, acceptEventArgs.ConnectTime);
                    rpcHubConnection.RemoteEndPointAddress = acceptEventArgs.Context.Request.RemoteEndPoint.Address.ToString();

                    eventArgs.Connection.Tag = rpcHubConnection;
                    Log.Hub.TraceInformation("RpcHubServer.RpcServer_ServerConnectingAsync - [{0}]", rpcHubConnection);

                    long connectionsRevision;
                    string replacesConnectionId;

                    // The map lock serializes this with the disconnect and restart handlers, so
                    // each revision step matches exactly one map change.
                    lock (m_connectionsByHostId)
                    {
                        bool isNewerConnection = true;
                        RpcHubConnection existingRpcHubConnection;

                        bool hasExistingConnection = m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out existingRpcHubConnection);
                        // Newness is only checked for gateway clients. For any other client, a
                        // second connection with the same host id always replaces the first.
                        if (hasExistingConnection && rpcHubConnection.IsGatewayClient)
                        {
                            // IsNewer = false if the incoming peer is "known" by hostId, but a different ConnectionId exists in the connections collection.
                            // eg. "lost" connection attempts are rejected by the Gateway hub server due to this.
                            isNewerConnection = IncomingConnectionIsNewer(
                                hostId: rpcHubConnection.HostId,
                                existingConnectSequence: existingRpcHubConnection.ConnectSequence,
                                existingConnectTime: existingRpcHubConnection.ConnectTime,
                                incomingConnectSequence: rpcHubConnection.ConnectSequence,
                                incomingConnectTime: rpcHubConnection.ConnectTime
                            );
                        }

                        RpcHubConnection removedRpcHubConnection;
                        long newConnectionsRevision;

                        if (hasExistingConnection)
                        {
                            // The throw goes to the catch below and is rethrown, so the base
                            // connecting step never runs for a stale gateway connection.
                            if (!isNewerConnection)
                            {
                                throw new InvalidOperationException("The incoming connection is not the latest connection. HostId=" + rpcHubConnection.HostId + ", ConnectionId=" + rpcHubConnection.ConnectionId);
                            }

                            // Replacement raises the revision twice. Example: at revision 10,
                            // removing the old connection makes 11, which is stored on the old
                            // connection by MarkAsReplaced; adding the new one makes 12, which
                            // goes to the event.
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedRpcHubConnection);

                            // Republishing the array after each change lets readers of
                            // m_connections use a complete array without taking the lock.
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            newConnectionsRevision = m_connectionsRevision + 1;
                            m_connectionsRevision = newConnectionsRevision;
                            connectionsRevision = newConnectionsRevision;
                            existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, connectionsRevision);

                            replacesConnectionId = existingRpcHubConnection.ConnectionId;

                            Log.Hub.TraceWarning("RpcHubServer.RpcServer_ServerConnectingAsync - Existing connection found for HostId \"{0}\": [ConnectionId=\"{1}\"] being replaced by: [ConnectionId=\"{2}\"]", rpcHubConnection.HostId, replacesConnectionId, rpcHubConnection.ConnectionId);

                            // An await cannot sit inside a lock statement, so the old connection
                            // is closed on the thread pool with SendTimeout. The continuation
                            // observes its failure and logs it.
                            Task.Run(() =>
                            {
                                return existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_options.SendTimeout).ContinueWith(task =>
                                {
                                    try
                                    {
                                        task.Wait();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!IsDisposed)
                                        {
                                            Log.Hub.TraceError("RpcHubServer.RpcServer_ServerConnectingAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", existingRpcHubConnection, ex);
                                        }
                                    }
                                }, TaskScheduler.Default);
                            });

                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);

                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            newConnectionsRevision = m_connectionsRevision + 1;
                            m_connectionsRevision = newConnectionsRevision;
                            connectionsRevision = newConnectionsRevision;
                        }
                        else
                        {
                            // A host with no existing entry is added with a single revision step
                            // and no replaced id.
                            replacesConnectionId = null;
                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);

                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            newConnectionsRevision = m_connectionsRevision + 1;
                            m_connectionsRevision = newConnectionsRevision;
                            connectionsRevision = newConnectionsRevision;
                        }
                    }

                    var connectedEventArgs = new RpcHubServerConnectedEventArgs(
                        rpcHubConnection,
                        acceptEventArgs,
                        connectionsRevision,
                        replacesConnectionId
                    );

                    // Replaces the accept args with the connected args, which
                    // RpcServer_ServerConnectedAsync casts AcceptTag to.
                    eventArgs.AcceptTag = connectedEventArgs;

                    // Raised outside the map lock, so handlers may take time or touch the
                    // connections.
                    await OnServerConnectingAsync(connectedEventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.RpcServer_ServerConnectingAsync - Error: {0}", ex);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs after the base connected handling. It raises ServerConnectedAsync, then sends a new
        /// gateway client the inter-gateway's state as of the revision the connection was added at.
        /// </summary>
        private async Task RpcServer_ServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RpcServer_ServerConnectedAsync"))
            {
                try
                {
                    var acceptEventArgs = (RpcHubServerConnectedEventArgs)eventArgs.AcceptTag;

                    await OnServerConnectedAsync(acceptEventArgs).ConfigureAwait(false);

                    if (m_interGateway != null && acceptEventArgs.Connection.IsGatewayClient)
                    {
                        m_interGateway.SendUpdatesForNewGatewayClient(
                            acceptEventArgs.Connection,
                            acceptEventArgs.ConnectionsRevision
                        );
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.RpcServer_ServerConnectedAsync - Error: {0}", ex);
                    }

                    // Rethrown so the base server sees the failure, unlike the disconnect handler,
                    // which swallows its errors.
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes the connection's map entry only if it was not replaced and the entry still holds
        /// this exact connection id. Otherwise it reuses the revision stored on the connection. The
        /// event and any peer updates then carry that revision.
        /// </summary>
        private async Task RpcServer_ServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RpcServer_ServerDisconnectedAsync"))
            {
                try
                {
                    var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
                    long newConnectionsRevision;
                    long connectionsRevision;

                    string replacedBy = rpcHubConnection.GetReplacedBy();
                    if (replacedBy == null)
                    {
                        lock (m_connectionsByHostId)
                        {
                            RpcHubConnection existingRpcHubConnection;

                            // Comparing connection ids keeps a late disconnect of an old
                            // connection from removing the newer connection that took its host id.
                            if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out existingRpcHubConnection) && existingRpcHubConnection.ConnectionId == rpcHubConnection.ConnectionId)
                            {
                                m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out existingRpcHubConnection);

                                Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                newConnectionsRevision = m_connectionsRevision + 1;
                                m_connectionsRevision = newConnectionsRevision;
                                connectionsRevision = newConnectionsRevision;
                            }
                            else
                            {
                                connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                            }
                        }
                    }
                    else
                    {
                        // A replaced connection keeps the revision set when it was replaced.
                        // Example: the old connection from the replacement step reports 11 and
                        // leaves the map alone.
                        connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                    }

                    // Adds only the innermost exception's message, to keep the line short.
                    Log.Hub.TraceInformation("RpcHubServer.RpcServer_ServerDisconnectedAsync - [{0}] ConnectionsRevision={1}{2}",
                        rpcHubConnection,
                        connectionsRevision,
                        eventArgs.ExceptionCaught != null ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty
                    );

                    var disconnectedEventArgs = new RpcHubServerDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.ExceptionCaught);

                    await OnServerDisconnectedAsync(disconnectedEventArgs).ConfigureAwait(false);

                    // Each inter-gateway peer gets a one-way update listing this single removed
                    // connection at the current revision.
                    if (m_interGateway != null && rpcHubConnection.IsGatewayClient)
                    {
                        var request = new RpcInterGatewayUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = new[]
                            {
                                new RpcInterGatewayVirtualConnectionInfo(
                                    rpcHubConnection.HostId,
                                    eventArgs.Connection.ConnectionId,
                                    rpcHubConnection.ConnectSequence,
                                    rpcHubConnection.ConnectTime
                                )
                            }
                        };

                        m_interGateway.ForEachConnectionOneWay(peerConnection =>
                        {
                            Log.Hub.TraceVerbose("RpcHubServer.RpcServer_ServerDisconnectedAsync - Updating peer: [{0}] with Removed: [{1}], ConnectionsRevision={2}", peerConnection, rpcHubConnection, connectionsRevision);
                            peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(request);
                        });
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.RpcServer_ServerDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// A restart empties the host map and publishes an empty snapshot under the same lock. The
        /// revision counter is left unchanged.
        /// </summary>
        private Task RpcServer_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.RpcServer_RestartedAsync"))
            {
                if (!IsGatewayServer)
                {
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();
                        Interlocked.Exchange(ref m_connections, new RpcHubConnection[0]);
                    }
                }

                return Tasks.CompletedTask;
            }
        }

        #region Public interfaces

        /// <summary>
        /// Only the call that swaps out a non-null server disposes it and the inter-gateway.
        /// base.Dispose and the exit trace run in finally on every call, including the early
        /// returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Log.Hub.TraceEntry(m_tcms, "RpcHubServer.Dispose");

                #region Dispose Server
                RpcServer rpcServer = m_rpcServer;

                if (rpcServer == null)
                {
                    return;
                }

                // The second check after Interlocked.Exchange makes sure only one of two
                // concurrent Dispose calls gets the server to dispose.
                rpcServer = Interlocked.Exchange(ref m_rpcServer, null);

                if (rpcServer == null)
                {
                    return;
                }

                try
                {
                    rpcServer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Hub.TraceError("RpcHubServer.Dispose - Error: {0}", ex);
                }
                #endregion

                #region Dispose InterGateway
                if (m_interGateway != null)
                {
                    try
                    {
                        m_interGateway.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Hub.TraceError("RpcHubServer.Dispose - Error: {0}", ex);
                    }
                    m_interGateway = null;
                }
                #endregion
            }
            finally
            {
                base.Dispose(disposing);
                Log.Hub.TraceExit(m_tcms, "RpcHubServer.Dispose");
            }
        }

        #endregion

        #region Gateway
        /// <summary>
        /// Tells the sending connection, one-way, that the destination it tried to forward to was
        /// not found. Send errors are logged.
        /// </summary>
        internal void HandleInterGatewayNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.HandleInterGatewayNotFound - For: [{0}]", rpcHubConnection))
            {
                try
                {
                    rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).ForwardFailedOneWay(
                        new RpcGatewayForwardFailedRequest() { ConnectionId = destinationId }
                    );
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.HandleInterGatewayNotFound - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two phases. Every local gateway client is told about the new inter-gateway
        /// connection, and the new peer is told about every local gateway client. Both use the
        /// current revision. An empty snapshot returns before anything is sent.
        /// </summary>
        internal void MulticastAddedVirtualServerToAllGatewayClients(RpcHubConnection newInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Added: [{0}]", newInterGatewayConnection))
            {
                var connections = m_connections;

                long connectionsRevision;

                lock (ThisLock)
                {
                    if (connections.Length == 0)
                    {
                        return;
                    }

                    connectionsRevision = m_connectionsRevision;
                }

                var gatewayClientConnectionsRequest = new RpcGatewayClientUpdateConnectionsRequest()
                {
                    Revision = connectionsRevision,
                    Added = new[]
                    {
                        new RpcInterGatewayVirtualConnectionInfo(
                            newInterGatewayConnection.HostId,
                            newInterGatewayConnection.ConnectionId,
                            newInterGatewayConnection.ConnectSequence,
                            newInterGatewayConnection.ConnectTime
                        )
                    }
                };

                // Each send has its own try/catch, so one failing client does not stop the rest.
                foreach (var rpcHubConnection in connections)
                {
                    if (rpcHubConnection.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose("RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating gateway client: [{0}] with Added: [{1}], ConnectionsRevision={2}", rpcHubConnection, newInterGatewayConnection, connectionsRevision);
                        try
                        {
                            rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(gatewayClientConnectionsRequest);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError("RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Error: {0}", ex);
                            }
                        }
                    }
                }

                var gatewayClients = connections.Where(c => c.IsGatewayClient).ToArray();

                if (gatewayClients.Length != 0)
                {
                    var newInterGatewayConnectionRequest = new RpcInterGatewayUpdateConnectionsRequest()
                    {
                        Revision = connectionsRevision,
                        Added = gatewayClients.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.ConnectSequence, c.ConnectTime))
                    };

                    if (gatewayClients.Length <= 100)
                    {
                        Log.Hub.TraceVerbose("RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}",
                            newInterGatewayConnection,
                            gatewayClients.Length,
                            "\n{\n   " + string.Join(",\n   ", gatewayClients.Select(c => "[" + c.ToString() + "]")) + "\n}", connectionsRevision
                        );
                    }
                    else
                    {
                        Log.Hub.TraceVerbose("RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newInterGatewayConnection, gatewayClients.Length, connectionsRevision);
                    }

                    // This send sits outside any try, so its exceptions reach the caller.
                    newInterGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(newInterGatewayConnectionRequest);
                }
            }
        }

        /// <summary>
        /// Finds local connections whose Gateway is the removed peer's connection and drops them
        /// from this hub through UpdateVirtualConnections. It then tells every local gateway client
        /// that the inter-gateway connection itself is gone.
        /// </summary>
        internal void MulticastRemovedVirtualServerToAllGatewayClients(RpcHubConnection removedInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Removed: [{0}]", removedInterGatewayConnection))
            {
                var connections = m_connections;

                long connectionsRevision;
                RpcHubConnection[] gatewayClients;

                lock (ThisLock)
                {
                    if (connections.Length == 0)
                    {
                        return;
                    }

                    connectionsRevision = m_connectionsRevision;

                    // Matching is by reference on the underlying RpcConnection, not by id.
                    gatewayClients = connections.Where(c => ReferenceEquals(c.Connection.Gateway, removedInterGatewayConnection.Connection)).ToArray();

                    if (gatewayClients.Length != 0)
                    {
                        var gatewayClientConnectionsRequest = new RpcGatewayClientUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = gatewayClients.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.ConnectSequence, c.ConnectTime))
                        };

                        if (gatewayClients.Length <= 100)
                        {
                            Log.Hub.TraceVerbose("RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{0}] with Removed: {1} Connection(s): {2},\nConnectionsRevision={3}",
                                this,
                                gatewayClients.Length,
                                "\n{\n   " + string.Join(",\n   ", gatewayClients.Select(c => "[" + c.ToString() + "]")) + "\n}", connectionsRevision
                            );
                        }
                        else
                        {
                            Log.Hub.TraceVerbose("RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{0}] with Removed: {1} Connection(s), ConnectionsRevision={2}", this, gatewayClients.Length, connectionsRevision);
                        }

                        // Done while holding ThisLock, with the same revision that is sent to the
                        // clients below.
                        UpdateVirtualConnections(m_rpcServer, false, removedInterGatewayConnection, gatewayClientConnectionsRequest);
                    }
                }

                var removedConnectionRequest = new RpcGatewayClientUpdateConnectionsRequest()
                {
                    Revision = connectionsRevision,
                    Removed = new[]
                    {
                        new RpcInterGatewayVirtualConnectionInfo(
                            removedInterGatewayConnection.HostId,
                            removedInterGatewayConnection.ConnectionId,
                            removedInterGatewayConnection.ConnectSequence,
                            removedInterGatewayConnection.ConnectTime
                        )
                    }
                };

                foreach (var rpcHubConnection in connections)
                {
                    if (rpcHubConnection.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose("RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating gateway client: [{0}] with Removed: [{1}], ConnectionsRevision={2}", rpcHubConnection, removedInterGatewayConnection, connectionsRevision);
                        try
                        {
                            rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(removedConnectionRequest);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed)
                            {
                                Log.Hub.TraceError("RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Error: {0}", ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the local RpcConnection by connection id and tells it, one-way, that a dispatch
        /// through the given inter-gateway connection failed. An unknown id only produces a
        /// warning.
        /// </summary>
        internal void PropagateGatewayDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubServer.PropagateGatewayDispatchFailed - From: [{0}]", interGatewayConnection))
            {
                try
                {
                    RpcConnection rpcConnection;
                    if (m_rpcServer.m_connections.TryGetValue(connectionId, out rpcConnection))
                    {
                        var rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                        Log.Hub.TraceWarning("RpcHubServer.PropagateGatewayDispatchFailed - To: [{0}]", rpcHubConnection);

                        rpcConnection.GetProxy<IRpcGatewayClient>(RpcGatewayClientServiceId).DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest()
                        {
                            ConnectionId = interGatewayConnection.ConnectionId
                        });
                    }
                    else
                    {
                        Log.Hub.TraceWarning("RpcHubServer.PropagateGatewayDispatchFailed - DestinationId \"{0}\" not found.", connectionId);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubServer.PropagateGatewayDispatchFailed - Error: {0}", ex);
                    }
                }
            }
        }
        #endregion

        #region RpcHubServerTarget
        /// <summary>
        /// One instance is bound to one connection in Connected, and every other member assumes
        /// that has happened. It runs the keep-alive watchdog and forwards property calls to the
        /// owning hub.
        /// </summary>
        private sealed class RpcHubServerTarget
            : IRpcServerService, IRpcHubServer, IRpcHub, IRpcGatewayServer, IDisposable
        {
            #region Internals

            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;
            /// <summary>
            /// The pending watchdog disconnect. Each check cancels it and schedules a new one.
            /// Dispose cancels the last one.
            /// </summary>
            private IDeferredSchedulerWorkItem m_workItem;
            #endregion

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException("rpcService");
                }

                if (eventArgs == null)
                {
                    throw new ArgumentNullException("eventArgs");
                }

                // The owner comes from the server's Tag, set in StartServerAsync. The connection
                // comes from the Tag set in RpcServer_ServerConnectingAsync.
                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            /// <summary>
            /// Each call cancels the previous watchdog, replies with the live connection count and
            /// possibly a servers list, then schedules a new watchdog disconnect. A client that
            /// keeps calling before the deadline stays connected.
            /// </summary>
            async Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);

                var reply = new RpcHubCheckConnectionReply()
                {
                    ConnectedClients = m_rpcHubOwner.m_connections.Length
                };

                // Servers lists are offered only to non-gateway clients that sent a request.
                if (request != null && !m_rpcHubConnection.IsGatewayClient)
                {
                    var rpcHubQueryServersListEventArgs = new RpcHubQueryServersListEventArgs(m_rpcHubConnection, request.ServersListRevisionNumber);

                    await m_rpcHubOwner.OnQueryServersListAsync(rpcHubQueryServersListEventArgs).ConfigureAwait(false);

                    if (rpcHubQueryServersListEventArgs.ServersList != null)
                    {
                        // The list is sent only when NewRevisionNumber is greater than
                        // CurrentRevisionNumber. Example: new 5 and current 5 logs a warning and
                        // sends nothing; new 6 sends the list.
                        if (rpcHubQueryServersListEventArgs.NewRevisionNumber <= rpcHubQueryServersListEventArgs.CurrentRevisionNumber)
                        {
                            Log.Hub.TraceWarning("RpcHubServerTarget.CheckConnectionAsync - Unexpected: NewRevisionNumber={0} CurrentRevisionNumber={1}. Servers list will not be sent to the client.", rpcHubQueryServersListEventArgs.NewRevisionNumber, rpcHubQueryServersListEventArgs.CurrentRevisionNumber);
                        }
                        else
                        {
                            reply.ServersListRevisionNumber =
                                rpcHubQueryServersListEventArgs.NewRevisionNumber;

                            // Copies the list into a dictionary with ordinal key comparison.
                            reply.ServersList =
                                rpcHubQueryServersListEventArgs.ServersList.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                        }
                    }
                }

                string logMessage = "";

                TimeSpan workItemIn;
                // If the host id has left the map, the connection is dropped in 1 s. logMessage
                // stays empty, so the warning has no timeout prefix.
                if (!m_rpcHubOwner.m_connectionsByHostId.ContainsKey(m_rpcHubConnection.HostId))
                {
                    workItemIn = TimeSpan.FromSeconds(1);
                    Log.Hub.TraceWarning("RpcHubServerTarget.CheckConnectionAsync - [{0}] is invalid. Disconnect the connection in {1}", m_rpcHubConnection, workItemIn);
                }
                else if (request == null || request.NextCallIn <= TimeSpan.Zero)
                {
                    TimeSpan workItemMaxIn = IntervalSequencer.DefaultMaxInterval;
                    // Grace period: the expected interval plus 120 s. Example: NextCallIn of 30 s
                    // schedules a disconnect in 150 s.
                    workItemIn = workItemMaxIn + TimeSpan.FromSeconds(120);
                    logMessage = "Timeout: " + workItemMaxIn + " ";
                    Log.Hub.TraceInformation("RpcHubServerTarget.CheckConnectionAsync - [{0}] is OK. Next call expected within {1} (default)", m_rpcHubConnection, workItemMaxIn);
                }
                else
                {
                    TimeSpan workItemMaxIn = request.NextCallIn;
                    workItemIn = workItemMaxIn + TimeSpan.FromSeconds(120);
                    logMessage = "Timeout: " + workItemMaxIn + " ";
                    Log.Hub.TraceInformation("RpcHubServerTarget.CheckConnectionAsync - [{0}] is OK. Next call expected within {1}", m_rpcHubConnection, workItemMaxIn);
                }

                m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(workItemIn, state =>
                {
                    Log.Hub.TraceWarning("RpcHubServerTarget.CheckConnectionAsync - {0}Disconnecting [{1}]", logMessage, m_rpcHubConnection);

                    Task.Run(() =>
                    {
                        // A timeout disconnect runs on the thread pool with the default disconnect
                        // timeout. Its failure is observed and logged in the continuation.
                        return m_rpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.Timeout, RpcConnection.DefaultDisconnectTimeout).ContinueWith(task =>
                        {
                            try
                            {
                                task.Wait();
                            }
                            catch (Exception ex)
                            {
                                if (!m_rpcHubOwner.IsDisposed)
                                {
                                    Log.Hub.TraceError("RpcHubServerTarget.CheckConnectionAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", m_rpcHubConnection, ex);
                                }
                            }
                        }, TaskScheduler.Default);
                    });
                }, m_rpcHubConnection);

                return reply;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
            {
                // The continuation reads t.Result, so a faulted handler task faults the returned
                // task. The reply wraps the handler's Response, or null when there is no handler.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith(t => new Properties()
                {
                    Dictionary = (Dictionary<string, object>)t.Result
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
            {
                // Same as ExchangePropertiesAsync, but the handler sees the Multicast scenario.
                return m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith(t => new Properties()
                {
                    Dictionary = (Dictionary<string, object>)t.Result
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.SendPropertiesOneWay(Properties properties)
            {
                // One-way: returns before handlers run, and any handler error stays on the thread
                // pool.
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.MulticastPropertiesOneWay(Properties properties)
            {
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast);
            }

            #region Public interfaces
            /// <summary>
            /// Cancels the pending watchdog when the target is torn down. Any error from the
            /// scheduler is ignored.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }
                catch
                {
                }
            }
            #endregion
        }
        #endregion

        #region RpcHubBytesTarget
        /// <summary>
        /// Bound to one connection in Connected. It passes each received stream to the hub's
        /// OnBytesReceived along with the RpcHubConnection.
        /// </summary>
        private sealed class RpcHubBytesTarget
            : IRpcBytesReceiver, IRpcServerBytesService
        {
            #region Internals

            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;
            #endregion

            void IRpcServerBytesService.Connected(RpcServerConnectedEventArgs eventArgs)
            {
                if (eventArgs == null)
                {
                    throw new ArgumentNullException("eventArgs");
                }

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, System.IO.Stream stream)
            {
                m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
            }
        }
        #endregion

        #region InternalRpcServer
        /// <summary>
        /// Links the base server's lifecycle to the hub handlers in a fixed order. On accept, the
        /// hub goes first and the base runs only if accepted. On connecting and disconnect, the hub
        /// goes first. On connected, the base goes first. A hub exception while connecting skips
        /// the base step.
        /// </summary>
        internal class InternalRpcServer
            : RpcServer
        {
            #region Internals
            protected RpcHubServer m_rpcHubServer;
            #endregion

            public InternalRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                : base(rpcOptions)
            {
                m_rpcHubServer = rpcHubServer;
            }

            #region Events

            protected override async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);

                // Skipping the base call for rejected handshakes keeps base accept handling from
                // running for them.
                if (eventArgs.IsAccepted)
                {
                    await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                }
            }

            protected override async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
            {
                // The hub updates its map and raises its events before the base server's own
                // disconnect handling.
                await m_rpcHubServer.RpcServer_ServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerConnectingAsync(eventArgs).ConfigureAwait(false);
                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
            {
                // The base finishes first, so the connection is fully established before
                // ServerConnectedAsync handlers run.
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);
                await m_rpcHubServer.RpcServer_ServerConnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected internal override void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                // Relies on Tag holding the RpcHubConnection set while connecting.
                m_rpcHubServer.OnRpcRoundtrip((RpcHubConnection)rpcConnection.Tag, messageId, serviceId, operationId, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            #endregion

            #region Overrides

            internal override void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
            {
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, interGatewayId);
            }

            #endregion
        }
        #endregion

        #region GatewayRpcServer
        /// <summary>
        /// Gateway variant that forwards by connection id across the inter-gateway's client and
        /// server connection maps and uses a gateway transport.
        /// </summary>
        private sealed class GatewayRpcServer
            : InternalRpcServer
        {
            #region Internals

            /// <summary>
            /// Null until Init. After a Stopped event, each points to the latest map of the
            /// matching inter-gateway client or server.
            /// </summary>
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayClientConnections;
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayServerConnections;
            #endregion

            public GatewayRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                : base(rpcHubServer, rpcOptions)
            {
            }

            /// <summary>
            /// When the inter-gateway client or server stops, its current connection map is swapped
            /// in. CompareExchange against null sets the initial map only if the field is still
            /// unset.
            /// </summary>
            internal void Init()
            {
                m_rpcHubServer.m_interGateway.m_rpcClient.StoppedAsync += e =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcClient != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections);
                    }

                    return Tasks.CompletedTask;
                };

                Interlocked.CompareExchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections, null);

                m_rpcHubServer.m_interGateway.m_rpcServer.StoppedAsync += e =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcServer != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections);
                    }

                    return Tasks.CompletedTask;
                };

                Interlocked.CompareExchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                // Passes the server's send-multiple-acks setting and send queue thread pool to the
                // gateway transport.
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Searches the client map first, then the server map, and returns null if neither
            /// holds the id. Keys are compared with Guid.ToString(), the lowercase hyphenated form
            /// of 36 characters.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                RpcConnection rpcConnection;
                if (!m_interGatewayClientConnections.TryGetValue(connectionId.ToString(), out rpcConnection))
                {
                    m_interGatewayServerConnections.TryGetValue(connectionId.ToString(), out rpcConnection);
                }

                return rpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                // Routes a missing forwarding destination to the hub, which tells the sender.
                m_rpcHubServer.HandleInterGatewayNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }
        #endregion
    }
}
