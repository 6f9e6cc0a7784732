/*
 * Runs a mesh of links between gateways beside an owner RpcHubServer. Each instance is both a
 * server that peers connect to and a client that connects to peers, and an ordinal comparison of
 * host ids decides which side of each link dials. StartInterGatewayAsync binds the owner,
 * registers the inter-gateway proxy and service, starts the server, and starts a client that dials
 * only peers whose host id sorts lower. Peers that sort higher are woken up: this host dials them,
 * they reject it with 409 and schedule their own client run at once, and that run connects back
 * down. Connect and disconnect events are passed to the owner's gateway clients as virtual
 * servers, and the nested RPC server and client look up forwarding targets in the owner's
 * connection dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Represents an inter-gateway deployed instance.
    /// </summary>
    public class RpcHubInterGateway : RpcHubServer
    {
        /// <summary>
        /// OnServerAcceptConnectionAsync sends this reason with its 409 rejection, and
        /// WakeUpPeersAsync compares the rejection message to it exactly. If the two sides differ,
        /// no rejection is recognised as expected, and every peer stays on the wake-up list until
        /// the retries stop.
        /// </summary>
        private const string RpcGatewayServerAcceptConnectionRejectedDescription = "Gateway peer resolved as client instead.";

        /// <summary>
        /// Set under ThisLock in StartInterGatewayAsync. Afterwards it is read without the lock by
        /// the event overrides, the service factory and the constructors of the nested RPC server
        /// and client. Those constructors dereference it, so it must be set before they run.
        /// </summary>
        private RpcHubServer m_ownerRpcHubServer;
        /// <summary>
        /// Typed copy of the options reference, kept by the Options setter.
        /// </summary>
        private RpcHubInterGatewayOptions m_options;

        /// <summary>
        /// Gets the actual <see cref="Obrotro.Networking.WebSocket.Hub.RpcHubServer"/> that this virtual <see cref="Obrotro.Networking.WebSocket.Hub.RpcHubInterGateway"/> server represents.
        /// </summary>
        public RpcHubServer HubServer { get { return m_ownerRpcHubServer; } }

        /// <summary>
        /// Gets an instance of <see cref="Obrotro.Networking.WebSocket.Hub.RpcHubInterGateway"/> in a managed way.
        /// </summary>
        /// <param name="instanceName">The instance name of the object.</param>
        /// <returns>The reference to the <see cref="Obrotro.Networking.WebSocket.Hub.RpcHubInterGateway"/> object.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubInterGateway GetInterGatewayInstance(string instanceName = "")
        {
            // Hands GetInstance a factory that calls the protected constructor with the same
            // instance name.
            return GetInstance(instanceName, () => new RpcHubInterGateway(instanceName));
        }

        /// <summary>
        /// Constructor of an RPC hub inter-gateway object.
        /// </summary>
        protected RpcHubInterGateway(string instanceName)
            : base(instanceName)
        {
        }

        #region Internals

        /// <summary>
        /// The order of steps matters. The owner is set before StartServerAsync and
        /// StartClientAsync, because the internal RPC objects read it. Peers are fetched and
        /// validated before the server starts, so bad data throws before anything listens. Calling
        /// again with the same owner passes the check, while a different owner throws.
        /// </summary>
        internal protected virtual async Task StartInterGatewayAsync(RpcHubServer rpcHubServer, string hostId, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync"))
            {
                // The change is written into the caller's own options object, so the caller sees
                // MaxBaseUrisToConnectTo as 0 afterwards.
                if (interGatewayOptions.MaxBaseUrisToConnectTo != 0)
                {
                    interGatewayOptions.MaxBaseUrisToConnectTo = 0;
                    Log.Hub.TraceWarning(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync - Coerced MaxBaseUrisToConnectTo = 0 because it's the only value supported by RpcHubInterGateway.");
                }

                // The lock makes the check and the assignment one atomic step when two starts
                // race.
                lock (ThisLock)
                {
                    if ((m_ownerRpcHubServer != null) && !ReferenceEquals(m_ownerRpcHubServer, rpcHubServer))
                    {
                        throw new InvalidOperationException("Already associated to a hub server.");
                    }

                    m_ownerRpcHubServer = rpcHubServer;
                }

                // The proxy and the service share RpcInterGatewayServiceId. The service factory
                // creates one RpcInterGatewayTarget per connection, and each one is bound to the
                // owner hub server.
                AddProxies(new RpcProxy<IRpcInterGateway> { m_serviceId = RpcInterGatewayServiceId });
                AddServices(new RpcService<IRpcInterGateway, RpcInterGatewayTarget>(rpcConnection => new RpcInterGatewayTarget(m_ownerRpcHubServer)) { m_serviceId = RpcInterGatewayServiceId });

                RpcHubUriInfo[] uriInfos;
                RpcHubGetUrisToConnectTo getUrisAsync;
                try
                {
                    // This is a one-time snapshot of the peers. ToArray lets it be enumerated more
                    // than once, first by the HostId check and then by the wake-up filter.
                    var uriInfoCollection = await getInterGatewayUris(null).ConfigureAwait(false);
                    uriInfos = uriInfoCollection.ToArray();
                }
                catch (Exception ex)
                {
                    // Once the object is disposed, a failed fetch ends startup quietly, and
                    // neither the server nor the client is started.
                    if (IsDisposed) // expected. ignore
                    {
                        return;
                    }

                    Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.StartInterGatewayAsync - Error: {0}", ex);
                    // A failed fetch counts as an empty peer list, which sends discovery to the
                    // background retry at the end.
                    uriInfos = new RpcHubUriInfo[0];
                }
                // A single null HostId aborts the whole startup with an exception. An empty list
                // passes the check.
                if (uriInfos.Any(uriInfo => uriInfo.HostId == null))
                {
                    throw new InvalidOperationException("The getInterGatewayUris delegate returned invalid data.HostId are all required to be non-null.");
                }
                await StartServerAsync(hostId, interGatewayOptions).ConfigureAwait(false);
                // The client's URI source fetches again on every call and keeps only the peers
                // whose host id sorts ordinally below this host. Example: with hosts "A", "B" and
                // "C", host "B" dials "A" only, and "C" is handled by the wake-up below.
                getUrisAsync = async e =>
                {
                    var urisInfo = await getInterGatewayUris(null).ConfigureAwait(false);
                    return urisInfo.Where(uriInfo => (string.CompareOrdinal(uriInfo.HostId, hostId) < 0));
                };
                await StartClientAsync(hostId, getUrisAsync, interGatewayOptions, interGatewayOptions.WaitForFirstClientRun).ConfigureAwait(false);

                if (uriInfos.Length != 0)
                {
                    // Wake-up candidates are keyed by host id without regard to case, so ids that
                    // differ only in case keep the first entry added. The dictionary is shared
                    // with the background retry, which removes peers as they connect.
                    var wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);

                    // Peers that sort higher are the ones that should dial down to this host.
                    // Waking them prompts each to run its client now instead of waiting.
                    foreach (var uriInfo in uriInfos.Where(uriInfo => (string.CompareOrdinal(uriInfo.HostId, hostId) > 0)))
                    {
                        wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                    }

                    // A true result means some peers did not answer with the expected 409. The
                    // background retry then carries on with the entries left in the same
                    // dictionary, and its count starts at 1 because one attempt has already run.
                    if (await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                    {
                        // The retry runs as a LongRunning task and is not awaited, so
                        // StartInterGatewayAsync returns while retries go on.
                        Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, wakeUpList, 1), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }
                else
                {
                    // No peers were known (an empty list or a failed fetch). The retry therefore
                    // starts with a null list and a count of 0, and builds its list from fresh
                    // fetches.
                    Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, null, 0), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Waits for the next FibonacciTimeSpan delay before every pass, the first included. The
        /// loop stops when the list is empty, when a wake-up round leaves nothing pending, or when
        /// the counter reaches its limit. It also stops on an exception after disposal.
        /// </summary>
        private async Task RetryWakeUpPeersAsync(RpcHubGetUrisToConnectTo getInterGatewayUris, ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList, int retryCount)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync"))
            {
                var nextDelay = new FibonacciTimeSpan();
                for (; ; )
                {
                    await StaticThreadPoolDeferredScheduler.Instance.Delay(nextDelay.GetNext()).ConfigureAwait(false);
                    try
                    {
                        // A null list means the peers were unknown at start, so this pass fetches
                        // again and keeps hosts that sort above HostId. The dictionary is created
                        // only on the first match. If nothing qualifies it stays null, and the
                        // next pass fetches again.
                        if (wakeUpList == null)
                        {
                            foreach (var uriInfo in (await getInterGatewayUris(null).ConfigureAwait(false)).Where(uriInfo => (string.CompareOrdinal(uriInfo.HostId, HostId) > 0)))
                            {
                                if (wakeUpList == null)
                                {
                                    wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                                }
                                wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                            }
                        }
                        else
                        {
                            RpcHubUriInfo removedValue;
                            // A peer whose key already appears in Connections has connected down
                            // to this host and needs no waking. Removing it here is what lets the
                            // list drain, because WakeUpPeersAsync skips connected peers without
                            // removing them.
                            foreach (var keyValuePair in Connections)
                            {
                                wakeUpList.TryRemove(keyValuePair.Key, out removedValue);
                            }
                        }

                        if (wakeUpList != null)
                        {
                            if (wakeUpList.Count == 0)
                            {
                                break;
                            }
                            // A false result means that no entry was left after this round.
                            if (!await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                            {
                                break;
                            }
                        }
                        // The comparison uses the value before the increment. Starting at 1,
                        // passes see the values 1 through 10 and the tenth pass exits. Starting at
                        // 0, eleven passes run. This also bounds the polling while the list stays
                        // null.
                        if (retryCount++ == 10)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // After disposal, failures are expected, so the loop stops without
                        // logging.
                        if (IsDisposed) // expected. ignore
                        {
                            break;
                        }
                        // Exceptions advance the same counter but stop the loop only when it
                        // equals 35, and that final error is logged. Earlier errors are logged as
                        // warnings, and the loop waits and tries again.
                        if (retryCount++ == 35)
                        {
                            Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync - Last attempt {0} failed. Error: {1}", retryCount, ex);
                            break;
                        }
                        Log.Hub.TraceWarning(m_tcms, "RpcHubInterGateway.RetryWakeUpPeersAsync - Attempt {0} failed. Ignoring error: {1}", retryCount, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Works on every entry in parallel and awaits them all. For each peer not yet connected,
        /// it opens a short-lived connection that carries this host's id in the X-RpcHub-HostId
        /// header. Only the expected 409 rejection removes an entry. Other errors, an accepted
        /// connection and a peer that is already connected all leave the entry in place.
        /// </summary>
        private async Task<bool> WakeUpPeersAsync(ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList)
        {
            await Task.WhenAll(wakeUpList.Select(async item =>
            {
                var uriInfo = item.Value;
                Log.Hub.TraceEntry(m_tcms, "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\"", uriInfo.HostId);
                var succeeded = false;
                try
                {
                    RpcConnection rpcConnection = null;

                    try
                    {
                        try
                        {
                            bool alreadyConnected;
                            lock (ThisLock)
                            {
                                // The check runs under ThisLock. A peer that is already connected
                                // is skipped here, and RetryWakeUpPeersAsync removes its entry
                                // later.
                                alreadyConnected = Connections.ContainsKey(uriInfo.HostId);
                            }
                            if (!alreadyConnected)
                            {
                                var connectOptions = new ConnectOptions { Proxy = DefaultWebProxy, TraceExceptions = false }
                                    .SetRequestHeader("X-RpcHub-HostId", HostId);
                                var rpcConnectionTask = Owner.ConnectAsync(uriInfo.Uri, connectOptions, null);
                                rpcConnection = await rpcConnectionTask.ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The expected rejection is recognised only by the whole exception
                            // chain. The outer exception must be a ConnectionRejectedException
                            // with a specific HResult and exactly the rejection description. It
                            // must wrap a WebSocketException with a specific HResult and
                            // WebSocketError.Success, which in turn wraps a WebException whose
                            // message contains "(409)". Any mismatch swallows the error and leaves
                            // the entry pending.
                            var connectionRejectedException = ex as ConnectionRejectedException;
                            if ((connectionRejectedException != null) &&
                                (connectionRejectedException.HResult == unchecked((int)0x80131500)) &&
                                (connectionRejectedException.Message == RpcGatewayServerAcceptConnectionRejectedDescription))
                            {
                                var webSocketException = connectionRejectedException.InnerException as WebSocketException;
                                if ((webSocketException != null) &&
                                    (webSocketException.HResult == unchecked((int)0x80004005)) &&
                                    (webSocketException.WebSocketErrorCode == WebSocketError.Success))
                                {
                                    var webException = webSocketException.InnerException as WebException;
                                    if ((webException != null) &&
                                        (webException.HResult == unchecked((int)0x80131509)) &&
                                        webException.Message.Contains("(409)"))
                                    {
                                        // RPC Client connection request was rejected by RPC Server as expected.  We just need to remove 
                                        // it from the wakeup list and not schedule a retry as a server side wakeup is in effect.
                                        succeeded = true;

                                        {
                                            RpcHubUriInfo removedValue;
                                            wakeUpList.TryRemove(uriInfo.HostId, out removedValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // If the peer accepted the connection instead of rejecting it, the
                        // connection is closed again right away, since it serves only as the
                        // wake-up signal.
                        if (rpcConnection != null)
                        {
                            await rpcConnection.DisconnectAsync(null).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    // Written in a finally block so that every attempt gets an exit trace with its
                    // outcome, even when it throws.
                    Log.Hub.TraceExit(m_tcms, "RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: \"{0}\". Succeeded={1}", uriInfo.HostId, succeeded);
                }
            })).ConfigureAwait(false);
            // All lambdas have finished by this point, so the count includes the removals they
            // made.
            return (wakeUpList.Count > 0);
        }

        /// <summary>
        /// Brings a newly connected gateway client up to date and announces it to the peers. The
        /// client is sent every connection in this gateway's snapshot as Added, with the current
        /// revision. Each peer is then sent the client as one added virtual connection, stamped
        /// with serverConnectionsRevision from the caller.
        /// </summary>
        internal void SendUpdatesForNewGatewayClient(RpcHubConnection newGatewayClientConnection, long serverConnectionsRevision)
        {
            // The array reference is read once, so the empty check, the request and the logs all
            // use the same snapshot.
            var connections = m_connections;
            long connectionsRevision;

            lock (ThisLock)
            {
                // With no peer connections, nothing is sent, either to the new client or to peers.
                if (connections.Length == 0)
                {
                    return;
                }

                connectionsRevision = m_connectionsRevision;
            }

            // Added is a deferred Select over the snapshot array, not a copied list.
            var request = new RpcGatewayClientUpdateConnectionsRequest
            {
                Revision = connectionsRevision,
                Added = connections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.ConnectSequence, c.ConnectTime))
            };

            // The full list of connections is logged only up to 100 entries. Above that, only the
            // count and the revision are logged, which keeps the trace line bounded.
            if (connections.Length <= 100)
            {
                Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}", newGatewayClientConnection, connections.Length, "\n{\n   " + string.Join(",\n   ", connections.Select(c => "[" + c.ToString() + "]")) + "\n}", connectionsRevision);
            }
            else
            {
                Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}", newGatewayClientConnection, connections.Length, connectionsRevision);
            }

            // The new client is addressed on the gateway client service id, while the peers below
            // are addressed on the inter-gateway id.
            var otherGatewayClientConnectionChannel = newGatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId);

            otherGatewayClientConnectionChannel.UpdateConnectionsOneWay(request);

            var serverRequest = new RpcInterGatewayUpdateConnectionsRequest { Revision = serverConnectionsRevision, Added = new[] { new RpcInterGatewayVirtualConnectionInfo(newGatewayClientConnection.HostId, newGatewayClientConnection.ConnectionId, newGatewayClientConnection.ConnectSequence, newGatewayClientConnection.ConnectTime) } };

            // The callback runs for each connection that ForEachConnectionOneWay visits, and the
            // same serverRequest object is sent to each one.
            ForEachConnectionOneWay(
                peerConnection =>
                {
                    Log.Hub.TraceVerbose(m_tcms, "RpcHubServer.SendUpdatesForNewGatewayClient - Updating peer: [{0}] with Added: [{1}], ConnectionsRevision={2}", peerConnection, newGatewayClientConnection, serverConnectionsRevision);
                    peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(serverRequest);
                });
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Override to know when hub client is connecting.
        /// </summary>
        protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
        {
            // This method and the similar overrides that only call the base add nothing but entry
            // and exit tracing around the base behaviour.
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectingAsync"))
            {
                await base.OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Override to know when hub client has failed to connect from the last connection attempt.
        /// </summary>
        protected override async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectingFailedAsync"))
            {
                await base.OnClientConnectingFailedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Override to know when hub client is successfull establishing the WebSocket connection to the server.
        /// </summary>
        protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectionAcceptedAsync"))
            {
                await base.OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Override to know when a hub client has connected.
        /// </summary>
        protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientConnectedAsync"))
            {
                // The base handling finishes before the owner multicasts the new peer as a virtual
                // server. If the base throws, the multicast is skipped.
                await base.OnClientConnectedAsync(eventArgs).ConfigureAwait(false);
                m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
        }

        /// <summary>
        /// Override to know when a hub client has disconnected.
        /// </summary>
        protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnClientDisconnectedAsync"))
            {
                try
                {
                    // The removal is multicast first, and the base runs in finally. The base
                    // disconnect handling therefore still happens if the multicast throws, and the
                    // exception then propagates.
                    m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                finally
                {
                    await base.OnClientDisconnectedAsync(eventArgs).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Override to know when the hub server is accepting a client connection.
        /// </summary>
        /// <remarks>
        /// Events are raised in increasing values of <see cref="RpcHubConnection.Revision">Revision</see> of this connected client.
        /// </remarks>
        protected override async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerAcceptConnectionAsync"))
            {
                // An incoming host id that sorts below ours marks a wake-up probe, because it is
                // our client that dials the lower ids. The connection is rejected with 409 and the
                // exact description that WakeUpPeersAsync matches. The sequenced timer is then
                // scheduled at zero delay, so the client connects now. Example: when "B" calls
                // "C", "C" rejects it and dials "B" at once. A higher-sorting caller, such as "C"
                // calling "B", goes on to the base accept.
                if (string.CompareOrdinal(eventArgs.HostId, HostId) < 0)
                {
                    eventArgs.Reject(409, RpcGatewayServerAcceptConnectionRejectedDescription);
                    Log.Hub.TraceInformation(m_tcms, "RpcHubClient.OnServerAcceptConnectionAsync - Wakeup call received");
                    await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);
                    return;
                }

                await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Override to know when the hub server has accepted a client connection but initialization of it has not started.
        /// </summary>
        protected override async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerConnectingAsync"))
            {
                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Override to know when the hub server has accepted a client connection and that could be initialized.
        /// </summary>
        protected override async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerConnectedAsync"))
            {
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);
                // The same order as on the client side: the base runs first, then the owner
                // announces the peer to its gateway clients.
                m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
        }

        /// <summary>
        /// Override to know when the hub server has disconnected.
        /// </summary>
        protected override async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.OnServerDisconnectedAsync"))
            {
                try
                {
                    // The same as the client-side disconnect: the multicast comes first, and the
                    // base runs in finally whatever the multicast does.
                    m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
                }
                finally
                {
                    await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Creates the internal RPC client used to connect to gateway peers.
        /// </summary>
        protected override RpcClient CreateInternalRpcClient()
        {
            // The client uses the gateway transport, forwards through the owner's connections, and
            // reports unreachable destinations through this gateway.
            return new InterGatewayRpcClient(this, m_rpcOptions);
        }

        /// <summary>
        /// Creates the internal RPC server used to accept gateway peers.
        /// </summary>
        protected override RpcServer CreateInternalRpcServer()
        {
            return new InterGatewayRpcServer(this, m_rpcOptions);
        }

        #endregion

        /// <summary>
        /// Server side of links between gateways. It creates gateway transports, resolves
        /// forwarding targets in the owner hub server's RPC connection dictionary, and reports
        /// unknown destinations back to the sending peer.
        /// </summary>
        internal class InterGatewayRpcServer : InternalRpcServer
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcServer(RpcHubServer rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;
                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                // Each time the owner's RPC server stops, the dictionary reference is read from it
                // again, so lookups follow whatever the owner holds after stopping.
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Tasks.CompletedTask;
                };
                // The handler is subscribed before this first read, and CompareExchange against
                // null assigns only if nothing is set yet. A stop that fires in between is
                // therefore not overwritten by the older reference.
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                RpcConnection localRpcConnection;
                // Keys are the Guid's default string form. A missing id leaves the out value null,
                // and null is returned.
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out localRpcConnection);
                return localRpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                // The Tag is expected to hold the RpcHubConnection for this RPC connection, and
                // the cast throws if it holds anything else.
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        /// <summary>
        /// Client-side counterpart of InterGatewayRpcServer, with the same transport, lookup and
        /// reporting, wired to the same owner dictionary.
        /// </summary>
        private sealed class InterGatewayRpcClient : InternalRpcClient
        {
            private readonly RpcHubInterGateway m_rpcHubInterGateway;
            private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

            public InterGatewayRpcClient(RpcHubClient rpcHubInterGateway, RpcOptions rpcOptions)
                : base(rpcHubInterGateway, rpcOptions)
            {
                m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;
                var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;
                rpcServer.StoppedAsync += e =>
                {
                    Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                    return Tasks.CompletedTask;
                };
                // As on the server side, the stop handler is attached first, and CompareExchange
                // keeps any reference it has already swapped in.
                Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                RpcConnection localRpcConnection;
                m_rpcServerConnections.TryGetValue(connectionId.ToString(), out localRpcConnection);
                return localRpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        /// <summary>
        /// Sends DispatchFailed for connectionId back to the peer on the inter-gateway channel.
        /// Failures are logged, or ignored after disposal, and are never thrown back to the
        /// transport.
        /// </summary>
        internal void PropagateGatewayDestinationNotFound(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit(m_tcms, "RpcHubInterGateway.PropagateGatewayDestinationNotFound - From: [{0}], ConnectionId=\"{1}\"", interGatewayConnection, connectionId))
            {
                try
                {
                    var interGatewayConnectionChannel = interGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId);
                    var request = new RpcGatewayDispatchFailedRequest { ConnectionId = connectionId };
                    interGatewayConnectionChannel.DispatchFailedOneWay(request);
                }
                catch (Exception ex)
                {
                    if (IsDisposed) // expected. ignore
                    {
                        return;
                    }
                    Log.Hub.TraceError(m_tcms, "RpcHubInterGateway.PropagateGatewayDestinationNotFound - Error: {0}", ex);
                }
            }
        }

        /// <summary>
        /// One instance per connection. Whichever Connected callback runs, for the client role or
        /// the server role, records the hub connection from the Tag, and incoming calls then go to
        /// the owner hub server with that connection as their source.
        /// </summary>
        private sealed class RpcInterGatewayTarget : IRpcInterGateway, IRpcClientService, IRpcServerService
        {
            private readonly RpcHubServer m_rpcHubServer;

            private RpcHubConnection m_rpcHubConnection;

            public RpcInterGatewayTarget(RpcHubServer rpcHubServer)
            {
                m_rpcHubServer = rpcHubServer;
            }

            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                if (rpcService == null)
                {
                    throw new ArgumentNullException("rpcService");
                }
                if (eventArgs == null)
                {
                    throw new ArgumentNullException("eventArgs");
                }

                // The Tag is cast to RpcHubConnection, and the cast throws if it holds another
                // type.
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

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

                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request)
            {
                // Passes the owner's own RPC server together with the source connection, so the
                // owner applies the peer's list of connection changes in its context.
                m_rpcHubServer.UpdateVirtualConnections(m_rpcHubServer.m_rpcServer, false, m_rpcHubConnection, request);
            }


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcInterGateway.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            {
                // The failed connection id from the peer is handed to the owner, tagged with the
                // link it arrived on.
                m_rpcHubServer.PropagateGatewayDispatchFailed(m_rpcHubConnection, request.ConnectionId);
            }
        }

        /// <summary>
        /// Gets or sets options for a <see cref="Obrotro.Networking.WebSocket.Hub.RpcHubInterGateway">RpcHubInterGateway</see> object.
        /// </summary>
        protected new RpcHubInterGatewayOptions Options
        {
            get { return m_options; }
            // The assignment expression yields value itself, so m_options holds exactly what was
            // passed to base.Options.
            set { m_options = (RpcHubInterGatewayOptions)(base.Options = value); }
        }
    }
}
