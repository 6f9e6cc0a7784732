/*
 * Manages one RPC connection over a WebSocket transport. Outbound calls, replies and raw byte
 * frames are queued as work items, and a single send worker run by the owner's send thread pool
 * batches, encodes and sends them. Inbound datagrams are parsed, acknowledged and routed to
 * service invokers, pending call handlers, gateway forwarding or byte target streams. The counter
 * m_queueCount coordinates the worker: EnqueueWorkItem schedules it only on the 0 to 1 transition,
 * and the worker subtracts what it sent. Flow control pushes the counter far negative with OneB
 * and TwoB until received acks bring m_pendingAcks back to m_maxPendingAcks. Pending calls live in
 * the owner's shared m_resultHandlers dictionary keyed by message id, and disconnect nulls
 * m_sendQueue and the transport, which most methods test, or trip over, to detect a closed
 * connection.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Implements IDatagramHandler, so the transport delivers received frames, disconnect notices
    /// and sent-byte counts here. There are two send workers, and the constructor picks one for the
    /// connection's whole life.
    /// </summary>
    public sealed class RpcConnection : IDatagramHandler
    {
        #region Constants

        /// <summary>
        /// Added back to m_queueCount when flow control reopens in plain RPC mode. After closing,
        /// the counter sits near minus OneB plus the queued items, so adding OneB restores the real
        /// count. Example: 2 items queued while closed leave -999999998, and an ack turns that into
        /// 2, which launches the worker.
        /// </summary>
        private const int OneB = 1000000000;
        /// <summary>
        /// Subtracted from m_queueCount when flow control closes, driving the counter far negative
        /// so EnqueueWorkItem increments never reach 1 and no worker gets scheduled. The bytes
        /// worker subtracts it in one step and DatagramReceived adds it back on reopen. The plain
        /// worker returns OneB of it itself right after sending.
        /// </summary>
        private const int TwoB = 2000000000;

        #endregion


        #region Constructors, DisconnectedTimeout, Owner, IsClient, ConnectionId, IsClosedOrClosing, IsVirtual
        /// <summary>
        /// Ten seconds; used by the DisconnectAsync overload that takes no timeout.
        /// </summary>
        public static TimeSpan DefaultDisconnectTimeout { get { return TimeSpan.FromSeconds(10); } }

        private readonly RpcClient m_owner;
        private readonly bool m_isClient;
        private readonly string m_connectionId;
        /// <summary>
        /// Set to null by DisconnectAsync and InternalDisconnectedAsync through
        /// Interlocked.Exchange. Many methods read it without a lock, so a null here means the
        /// connection has been torn down.
        /// </summary>
        private IRpcWebSocketTransport m_webSocketTransport;
        /// <summary>
        /// Keyed by ServiceId with ordinal comparison. Built once in the constructor, and set to
        /// null on disconnect after the targets are disposed.
        /// </summary>
        private Dictionary<string, ServiceInvoker> m_serviceInvokers;
        /// <summary>
        /// One cache slot per proxy factory of the owner, indexed by each factory's ServiceIndex.
        /// GetProxy returns a filled slot before asking the factory.
        /// </summary>
        internal object[] m_proxies;

        /// <summary>
        /// The single pool target for this connection's send worker. It is scheduled on the owner's
        /// send thread pool each time m_queueCount rises from 0 to 1, and rescheduled by the worker
        /// itself while work remains.
        /// </summary>
        private readonly IDispatchThreadPoolTarget m_sendWorkItem;
        /// <summary>
        /// Queued work items not yet accounted for by a send worker. A running worker keeps it at 1
        /// or more until it subtracts what it took. While flow control is closed it carries the
        /// large negative offset described at OneB and TwoB.
        /// </summary>
        private int m_queueCount;
        private readonly IRpcBytesReceiver m_bytesReceiver;
        /// <summary>
        /// Non-null only when bytes are enabled, and every bytes-only API throws when it is null.
        /// It is also the lock that makes pending-ack updates and the closing and reopening of
        /// m_queueCount atomic in bytes mode. It holds stream chains whose AckedTcs must wait for
        /// flow control to reopen.
        /// </summary>
        private readonly ConcurrentQueue<SegmentedStream> m_notifyAckedQueue;
        /// <summary>
        /// Round-robin cursor into m_sourceStreams, advanced by GetNextSourceStream.
        /// </summary>
        private int m_sourceStreamSlot;
        /// <summary>
        /// Copy-on-write array: writers replace it while holding the lock on m_connectionId, and
        /// readers take a snapshot without a lock. Null when no source is registered.
        /// </summary>
        private RpcBytesSourceStream[] m_sourceStreams;
        /// <summary>
        /// Indexed by stream id, which equals the channel number carried in received datagrams.
        /// Slots may be null after removal and trailing nulls are trimmed; writers lock on
        /// m_sendQueue.
        /// </summary>
        private RpcBytesTargetStream[] m_targetStreams;
        /// <summary>
        /// Frames sent and not yet acknowledged by the peer. The send workers raise it, and empty
        /// or one-byte ack datagrams lower it.
        /// </summary>
        private int m_pendingAcks;
        /// <summary>
        /// Threshold above which sending stops until acks arrive. A value of -1 disables flow
        /// control, because pendingAcks is then reported as -1 and never exceeds it.
        /// </summary>
        private readonly short m_maxPendingAcks;

        /// <summary>
        /// Picks the send worker and the ack bookkeeping from bytesEnabled and allocates the proxy
        /// cache. It then creates the per-connection service targets and the bytes receiver,
        /// passing the accept data and tag to each factory.
        /// </summary>
        internal RpcConnection(
            RpcClient rpcClient,
            bool isClient,
            string connectionId,
            IRpcWebSocketTransport webSocketTransport,
            object acceptDataThatWillBeSentToClient,
            object acceptTag,
            bool bytesEnabled)
        {
            m_owner = rpcClient;
            m_isClient = isClient;
            m_connectionId = connectionId;
            m_webSocketTransport = webSocketTransport;

            // Virtual transports get -1, which switches off ack counting and flow control for this
            // connection. All others take the owner's configured limit.
            m_maxPendingAcks = m_webSocketTransport.IsVirtual ? (short)-1 : m_owner.m_options.m_maxPendingAcks;

            // bytesEnabled fixes the mode for the connection's life. m_notifyAckedQueue is
            // allocated only here, and its non-null value is what the byte APIs and
            // DatagramReceived check.
            if (bytesEnabled)
            {
                m_notifyAckedQueue = new ConcurrentQueue<SegmentedStream>();
                m_sendWorkItem = new RpcPlusBytesSendTarget(this);
            }
            else
            {
                m_sendWorkItem = new RpcSendTarget(this);
            }

            if (m_owner.m_proxyFactories != null)
            {
                m_proxies = new object[m_owner.m_proxyFactories.Count];
            }

            if (m_owner.m_rpcServices != null)
            {
                // Service targets are created per connection, so each connection gets its own
                // instances unless a service shares another service's target.
                m_serviceInvokers = CreateServiceInvokers(m_owner.m_rpcServices, acceptDataThatWillBeSentToClient, acceptTag);
            }

            // Receiver for raw byte datagrams on channel 0xFFFE. It is handed to BytesWorkItem and
            // notified in OnConnected and OnConnecting.
            m_bytesReceiver = m_owner.m_bytesService.GetTarget(this, acceptDataThatWillBeSentToClient, acceptTag);
        }

        public RpcClient Owner { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_owner; } }

        public bool IsClient { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_isClient; } }

        public string ConnectionId { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_connectionId; } }

        /// <summary>
        /// True once InternalDisconnectedAsync has nulled m_sendQueue, once the transport reference
        /// is gone, or when the transport itself reports closing. The transport is read into a
        /// local so a concurrent null cannot slip in between the check and the call.
        /// </summary>
        public bool IsClosedOrClosing
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (m_sendQueue == null)
                {
                    return true;
                }

                var transport = m_webSocketTransport;
                return transport == null || transport.IsClosedOrClosing;
            }
        }

        /// <summary>
        /// Caller-owned value. DatagramReceived uses it only to format gateway trace messages, and
        /// only when it is an RpcHubConnection.
        /// </summary>
        public object Tag
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return m_tag; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set { m_tag = value; }
        }
        private object m_tag;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> DisconnectAsync(string statusDescription = null)
        {
            return DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, statusDescription);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription = null)
        {
            return DisconnectAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
        }

        /// <summary>
        /// Returns false when nothing was closed: there is no transport, another caller already
        /// took it, or it was already closing. Returns true after awaiting the close. A virtual
        /// transport is never closed here and still reports true.
        /// </summary>
        internal async Task<bool> DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
        {
            if (m_webSocketTransport == null)
            {
                return false;
            }

            if (m_webSocketTransport.IsVirtual)
            {
                return true;
            }

            // Exchange lets only one concurrent caller take ownership of the transport; later
            // callers see null and return false. From this point IsClosedOrClosing reports true,
            // even before the close completes.
            var websocketTransport = Interlocked.Exchange(ref m_webSocketTransport, null);
            if (websocketTransport == null || websocketTransport.IsClosedOrClosing) 
            {
                return false;
            }
            await websocketTransport.CloseAsync(reason, timeout, statusDescription).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Turns a NullReferenceException or ArgumentNullException into ObjectDisposedException
        /// when disconnect has already nulled m_sendQueue or the transport. Those exceptions are
        /// how callers racing a disconnect fail. Otherwise it returns, and the caller rethrows the
        /// original exception.
        /// </summary>
        private void ThrowObjectDisposedExceptionIApplicable(Exception exception)
        {
            if (exception is NullReferenceException || exception is ArgumentNullException)
            {
                if (m_sendQueue == null || m_webSocketTransport == null)
                {
                    throw new ObjectDisposedException(ToString(), "Disconnected");
                }
            }
        }

        public int PendingAcks { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_pendingAcks; } }
        /// <summary>
        /// Reads the transport once into a local, because disconnect can null the field
        /// concurrently.
        /// </summary>
        public bool IsVirtual { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { var transport = m_webSocketTransport; return transport != null && transport.IsVirtual; } }
        internal RpcConnection Gateway { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_webSocketTransport?.Gateway; } }
        #endregion

        #region Proxies
        /// <summary>
        /// Exposes the cache array itself; slots stay null for proxies not yet created.
        /// </summary>
        public IReadOnlyList<object> Proxies { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_proxies; } }
        /// <summary>
        /// Projects the service targets lazily from m_serviceInvokers when the caller enumerates.
        /// </summary>
        public IEnumerable<object> Services { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return m_serviceInvokers.Select(i => i.Value.Target); } }

        /// <summary>
        /// Returns the cached proxy when the factory for serviceId is known and its slot is filled.
        /// Otherwise it asks the owner for the typed factory, which creates the proxy for this
        /// connection. The cast throws InvalidCastException if the cached proxy is not a TContract.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetProxy<TContract>(string serviceId)
        {
            ProxyFactoryAndServiceIndex proxyFactory;
            if (m_owner.m_proxyFactories.TryGetValue(serviceId, out proxyFactory))
            {
                var existingProxy = m_proxies[proxyFactory.ServiceIndex];
                if (existingProxy != null)
                {
                    return (TContract)existingProxy;
                }
            }

            return m_owner.GetProxyFactory<TContract>(serviceId).GetProxy(this);
        }

        /// <summary>
        /// Same lookup, keyed by the contract type's simple Name without namespace, so it matches
        /// only factories registered under that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract GetProxy<TContract>()
        {
            ProxyFactoryAndServiceIndex proxyFactory;
            if (m_owner.m_proxyFactories.TryGetValue(typeof(TContract).Name, out proxyFactory))
            {
                var existingProxy = m_proxies[proxyFactory.ServiceIndex];
                if (existingProxy != null)
                {
                    return (TContract)existingProxy;
                }
            }

            return m_owner.GetProxyFactory<TContract>().GetProxy(this);
        }


        /// <summary>
        /// Dynamic proxies bypass the cache and always come from the factory.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object GetDynamicProxy<TContract>(string serviceId)
        {
            return m_owner.GetProxyFactory<TContract>(serviceId).GetDynamicProxy(this);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public object GetDynamicProxy<TContract>()
        {
            return m_owner.GetProxyFactory<TContract>().GetDynamicProxy(this);
        }
        #endregion

        #region OutboundCalls

        /// <summary>
        /// Lazily filters the owner's shared handler dictionary to calls whose Connection is this
        /// instance, wrapping each in an OutstandingCall. Filtering happens when the caller
        /// iterates, so the result reflects the dictionary at that time.
        /// </summary>
        public IEnumerable<OutstandingCall> EnumerateCalls()
        {
            var resultHandlers = m_owner.m_resultHandlers;

            return
                resultHandlers == null
                ? Enumerable.Empty<OutstandingCall>()
                : resultHandlers.Where(pair => object.ReferenceEquals(pair.Value.Connection, this)).Select((KeyValuePair<string, ResultHandlerBase> pair) => new OutstandingCall(pair.Value));
        }

        /// <summary>
        /// Cancels every pending call of this connection and returns how many TrySetCanceled calls
        /// returned true. Handlers are not removed from the dictionary here.
        /// </summary>
        public int CancelCalls()
        {
            var resultHandlers = m_owner.m_resultHandlers;
            if (resultHandlers == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var resultHandler in resultHandlers)
            {
                if (object.ReferenceEquals(resultHandler.Value.Connection, this) && resultHandler.Value.TrySetCanceled())
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds one raw byte frame. The transport writes its blob header into the pinned first
        /// segment and returns where the payload starts; fillInData appends the payload; Seal fixes
        /// the length. The stream is then queued as a BytesStream work item, and the caller gets no
        /// completion signal.
        /// </summary>
        public unsafe void SendBytesOneWay(Action<Stream> fillInData)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            SendStream sendStream = null;
            try
            {
                sendStream = new SendStream();
                var segments = sendStream.GetSegments();
                // Pinning is needed because InitForBlob writes through a raw pointer into the
                // segment array; the pin lasts only for that call.
                fixed (byte* pinned = &segments[0].Array[segments[0].Offset])
                {
                    sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(pinned));
                }

                // Runs on the caller's thread before anything is queued. If it throws, the stream
                // is cleaned up and nothing is sent.
                fillInData(sendStream);
                sendStream.Seal();

                this.EnqueueWorkItem(new RpcWorkItem { BytesStream = sendStream });
            }
            catch (Exception ex)
            {
                if (sendStream != null)
                {
                    sendStream.Cleanup();
                }
                // A failure caused by a disconnected connection surfaces as
                // ObjectDisposedException; any other exception is rethrown unchanged.
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the frame the same way as SendBytesOneWay, but the returned task completes
        /// through AckedTcs. If flow control is open, the bytes worker sets it right after handing
        /// the chain to the transport. Otherwise RpcPlusBytesFlowControlOpened sets it after an ack
        /// reopens flow control.
        /// </summary>
        public unsafe Task SendBytesAsync(Action<Stream> fillInData)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            SendStream sendStream = null;
            try
            {
                sendStream = new SendStream();
                var segments = sendStream.GetSegments();
                fixed (byte* pinned = &segments[0].Array[segments[0].Offset])
                {
                    sendStream.SetStartingPosition(m_webSocketTransport.InitForBlob(pinned));
                }

                // Must be set before the stream is queued, because the send worker may pick it up
                // at once and checks AckedTcs when completing the chain.
                sendStream.AckedTcs = new TaskCompletionSource<object>();
                fillInData(sendStream);
                sendStream.Seal();

                this.EnqueueWorkItem(new RpcWorkItem { BytesStream = sendStream });

                return sendStream.AckedTcs.Task;
            }
            catch (Exception ex)
            {
                if (sendStream != null)
                {
                    sendStream.Cleanup();
                }
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }
        #endregion

        #region RawBytes
        /// <summary>
        /// Work items waiting for the send worker. InternalDisconnectedAsync swaps it to null,
        /// which is the main sign of disconnection. It is also the lock object for target-stream
        /// changes, so those hit ArgumentNullException after disconnect, and
        /// ThrowObjectDisposedExceptionIApplicable turns that into ObjectDisposedException.
        /// </summary>
        private ConcurrentQueue<RpcWorkItem> m_sendQueue = new ConcurrentQueue<RpcWorkItem>();

        /// <summary>
        /// Wraps the current array in a read-only view. Source arrays are replaced rather than
        /// changed in place, so the view stays a consistent snapshot.
        /// </summary>
        public IReadOnlyList<IRpcBytesSourceStream> GetSourceStreams()
        {
            lock (m_connectionId)
            {
                return Array.AsReadOnly(m_sourceStreams);
            }
        }

        /// <summary>
        /// Registers a stream whose content the bytes worker reads in segment-sized chunks and
        /// sends under channel id. The id is narrowed to a byte, and an id already in use throws
        /// ArgumentException. init runs on the new source, under the lock, before the source is
        /// published.
        /// </summary>
        public IRpcBytesSourceStream AddSourceStream(int id, Stream sourceStream, Action<IRpcBytesSourceStream> init = null)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            lock (m_connectionId)
            {
                RpcBytesSourceStream rpcBytesSourceStream;
                if (m_sourceStreams == null)
                {
                    rpcBytesSourceStream = new RpcBytesSourceStream(this, (byte)id, sourceStream);

                    if (init != null)
                    {
                        init(rpcBytesSourceStream);
                    }

                    // Published with Interlocked.Exchange because GetNextSourceStream and
                    // RpcPlusBytesFlowControlOpened read m_sourceStreams without taking the lock.
                    Interlocked.Exchange(ref m_sourceStreams, new[] { rpcBytesSourceStream });
                }
                else
                {
                    var existingIndex = Array.FindLastIndex(m_sourceStreams, (item) => item.m_id == id);
                    if (existingIndex != -1)
                    {
                        throw new ArgumentException("id is currently in use", "id");
                    }

                    rpcBytesSourceStream = new RpcBytesSourceStream(this, (byte)id, sourceStream);

                    if (init != null)
                    {
                        init(rpcBytesSourceStream);
                    }

                    // Copy-on-write append: a reader holding the old array keeps a consistent view
                    // while a new array, one element longer, replaces it.
                    var oldLength = m_sourceStreams.Length;
                    var newRpcBytesSourceStreams = new RpcBytesSourceStream[oldLength + 1];
                    Array.Copy(m_sourceStreams, newRpcBytesSourceStreams, oldLength);
                    newRpcBytesSourceStreams[oldLength] = rpcBytesSourceStream;
                    Interlocked.Exchange(ref m_sourceStreams, newRpcBytesSourceStreams);
                }


                // An empty work item wakes the bytes worker. The worker counts it as a non-work
                // item, and that makes it read the first chunk from a source stream.
                this.EnqueueWorkItem(new RpcWorkItem());

                return rpcBytesSourceStream;
            }
        }

        /// <summary>
        /// Unregisters the source with the given id and returns it. Returns null when there are no
        /// sources or none has that id. The removed stream is not closed or completed here.
        /// </summary>
        public IRpcBytesSourceStream TryRemoveSourceStream(int id)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            lock (m_connectionId)
            {
                if (m_sourceStreams == null)
                {
                    return null;
                }

                var existingIndex = Array.FindIndex(m_sourceStreams, (item) => item.m_id == id);
                if (existingIndex == -1)
                {
                    return null;
                }

                var result = m_sourceStreams[existingIndex];
                if (m_sourceStreams.Length == 1)
                {
                    // Removing the last source sets the array to null, so the worker stops reading
                    // further streaming chunks.
                    Interlocked.Exchange(ref m_sourceStreams, null);
                }
                else
                {
                    // Copies the elements before existingIndex, skips that one, then shifts the
                    // rest down by one. Example: sources with ids [3, 5, 7], removing 5, give [3,
                    // 7].
                    var newRpcBytesSourceStreams = new RpcBytesSourceStream[m_sourceStreams.Length - 1];
                    int j = 0;
                    while (j < existingIndex)
                    {
                        newRpcBytesSourceStreams[j] = m_sourceStreams[j++];
                    }

                    j++;

                    while (j < m_sourceStreams.Length)
                    {
                        newRpcBytesSourceStreams[existingIndex++] = m_sourceStreams[j++];
                    }
                    Interlocked.Exchange(ref m_sourceStreams, newRpcBytesSourceStreams);
                }

                return result;
            }
        }

        /// <summary>
        /// Read under the m_sendQueue lock. After disconnect that lock throws, and the error is
        /// reported as ObjectDisposedException.
        /// </summary>
        public IReadOnlyList<IRpcBytesTargetStream> GetTargetStreams()
        {
            try
            {
                lock (m_sendQueue)
                {
                    return Array.AsReadOnly(m_targetStreams);
                }
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// Registers a receiver for an inbound channel and returns it. Its id is its array slot,
        /// and the peer's datagrams with that channel number go to its BytesReceived.
        /// </summary>
        public IRpcBytesTargetStream AddTargetStream(Stream targetStream)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            try
            {
                lock (m_sendQueue)
                {
                    RpcBytesTargetStream rpcBytesTargetStream;
                    if (m_targetStreams == null)
                    {
                        rpcBytesTargetStream = new RpcBytesTargetStream(this, 0, targetStream);

                        Interlocked.Exchange(ref m_targetStreams, new[] { rpcBytesTargetStream });
                        return rpcBytesTargetStream;
                    }

                    // Reuses the lowest free slot so ids stay small, and appends only when none is
                    // free. Example: [s0, null, s2] gives the new stream id 1.
                    var newSlotIndex = Array.FindIndex(m_targetStreams, (t) => t == null);
                    if (-1 == newSlotIndex)
                    {
                        newSlotIndex = m_targetStreams.Length;

                        // The slot index becomes the stream id, narrowed to a byte.
                        rpcBytesTargetStream = new RpcBytesTargetStream(this, (byte)newSlotIndex, targetStream);

                        var targetStreams = new RpcBytesTargetStream[newSlotIndex + 1];
                        Array.Copy(m_targetStreams, targetStreams, newSlotIndex);
                        targetStreams[newSlotIndex] = rpcBytesTargetStream;

                        Interlocked.Exchange(ref m_targetStreams, targetStreams);

                        return rpcBytesTargetStream;
                    }
                    else
                    {
                        rpcBytesTargetStream = new RpcBytesTargetStream(this, (byte)newSlotIndex, targetStream);

                        Interlocked.Exchange(ref m_targetStreams[newSlotIndex], rpcBytesTargetStream);

                        return rpcBytesTargetStream;
                    }
                }
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// Clears the slot for id and returns what it held. Returns null when there are no targets
        /// or id is past the end. Trailing empty slots are then trimmed: removing 2 from [s0, null,
        /// s2] leaves [s0], and removing the only stream sets the array to null.
        /// </summary>
        public IRpcBytesTargetStream TryRemoveTargetStream(int id)
        {
            if (m_notifyAckedQueue == null)
            {
                throw new InvalidOperationException("RpcPlusBytes sub-protocol was not configured or negotiated.");
            }

            try
            {
                lock (m_sendQueue)
                {
                    if (m_targetStreams == null)
                    {
                        return null;
                    }

                    if (id >= m_targetStreams.Length)
                    {
                        return null;
                    }

                    // Exchange on the slot lets DispatchDatagram, which reads without a lock, see
                    // either the old stream or null. A reader still holding the old array can hit
                    // that null, and it logs it as an unknown stream id.
                    var existingItem = Interlocked.Exchange(ref m_targetStreams[id], null);

                    var newLength =
                        Array.FindLastIndex(
                            m_targetStreams,
                            (t) => t != null) + 1;

                    if (newLength < m_targetStreams.Length)
                    {
                        if (newLength == 0)
                        {
                            Interlocked.Exchange(ref m_targetStreams, null);
                        }
                        else
                        {
                            RpcBytesTargetStream[] targetStreams = new RpcBytesTargetStream[newLength];
                            Array.Copy(m_targetStreams, targetStreams, newLength);

                            Interlocked.Exchange(ref m_targetStreams, targetStreams);
                        }
                    }

                    return existingItem;
                }
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }
        #endregion

        #region Send
        /// <summary>
        /// Blocking call: registers a ResultHandler under a fresh message id, queues it, and waits
        /// on the handler's monitor for up to sendTimeout. It returns the cast result, rethrows the
        /// handler's exception, or, after a timeout, removes the handler and throws
        /// TimeoutException.
        /// </summary>
        internal TResult Send<TResult>(TimeSpan sendTimeout, string serviceId, string operationId, object[] args)
        {
            // Message ids come from a counter shared by all of the owner's connections and are
            // formatted with invariant culture, so ids do not repeat across those connections.
            string messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

            try
            {
                ResultHandlerBase resultHandlerBase;
                var resultHandler =
                    new ResultHandler(
                        new RpcItem
                        {
                            ServiceId = serviceId,
                            MessageId = messageId,
                            OperationId = operationId,
                            Args = args,
                            Headers = RpcRequestContext.Get()?.OutboundHeaders
                        },
                        this);

                // Outbound headers are taken from the ambient request context and the context is
                // then cleared, so the headers apply to this call only.
                RpcRequestContext.Clear();

                // The lock is held across registration and enqueue. Monitor.Pulse requires the
                // same lock, so a completion on another thread cannot signal before Monitor.Wait
                // releases it, and the wake-up is not lost.
                lock (resultHandler)
                {
                    // Note TryAdd needs to happen before EnqueueWorkItem so
                    // we don't race with an inbound dispatch
                    m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

                    this.EnqueueWorkItem(resultHandler);

                    try
                    {
                        // True means the handler was pulsed before sendTimeout ran out; false
                        // falls through to the timeout path.
                        if (Monitor.Wait(resultHandler, sendTimeout))
                        {
                            if (resultHandler.Exception == null)
                            {
                                return (TResult)resultHandler.Result;
                            }

                            throw resultHandler.Exception;
                        }
                    }
                    catch
                    {
                        // Any exception, including the call's own fault, also removes the handler
                        // so the dictionary does not keep it.
                        m_owner.m_resultHandlers.TryRemove(messageId, out resultHandlerBase);
                        throw;
                    }
                }

                // Reached only on timeout. A late reply then finds no handler, and
                // DispatchDatagram logs it.
                m_owner.m_resultHandlers.TryRemove(messageId, out resultHandlerBase);
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }

            throw new TimeoutException(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "RpcConnection.Send - [MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\"] Timed out!",
                    messageId, serviceId, operationId));
        }


        /// <summary>
        /// Non-blocking variant: registers an AsyncResultHandler, queues it, and schedules
        /// TimeoutAsyncCall to run after sendTimeout. The task completes from DispatchDatagram,
        /// from the timeout, or from a disconnect. The scheduled timeout item is kept on the
        /// handler in WorkItem.
        /// </summary>
        internal Task<TResult> SendAsync<TResult>(
            TimeSpan sendTimeout,
            string serviceId,
            string operationId,
            object[] args)
        {
            try
            {
                string messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);
                var resultHandler =
                    new AsyncResultHandler<TResult>(
                        new RpcItem
                        {
                            ServiceId = serviceId,
                            MessageId = messageId,
                            OperationId = operationId,
                            Args = args,
                            Headers = RpcRequestContext.Get()?.OutboundHeaders
                        },
                        this);

                RpcRequestContext.Clear();

                m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

                this.EnqueueWorkItem(resultHandler);

                resultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, TimeoutAsyncCall, resultHandler);
                return resultHandler.Tcs.Task;
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// APM entry point: the last two args are the AsyncCallback and the state object, and the
        /// rest are the operation arguments. Example: [a, b, callback, state] sends [a, b]. A null
        /// callback gives a plain AsyncResultHandler that carries the state; otherwise an
        /// ApmResultHandler is used. The returned task serves as the IAsyncResult.
        /// </summary>
        internal IAsyncResult BeginSend<TResult>(
            TimeSpan sendTimeout,
            string serviceId,
            string operationId,
            object[] args)
        {
            try
            {
                // args needs at least two elements; with fewer the index goes negative and the
                // array access throws.
                var apmArgCount = args.Length;
                var state = args[--apmArgCount];
                var asyncCallback = (AsyncCallback)args[--apmArgCount];

                var opeartionArgs = new object[apmArgCount];
                while (--apmArgCount >= 0)
                {
                    opeartionArgs[apmArgCount] = args[apmArgCount];
                }

                string messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

                RpcItem rpcRequest =
                    new RpcItem
                    {
                        ServiceId = serviceId,
                        MessageId = messageId,
                        OperationId = operationId,
                        Args = opeartionArgs,
                        Headers = RpcRequestContext.Get()?.OutboundHeaders

                    };

                AsyncResultHandler<TResult> resultHandler =
                    asyncCallback == null
                    ? new AsyncResultHandler<TResult>(rpcRequest, this, state)
                    : new ApmResultHandler<TResult>(rpcRequest, this, asyncCallback, state);

                RpcRequestContext.Clear();

                m_owner.m_resultHandlers.TryAdd(messageId, resultHandler);

                this.EnqueueWorkItem(resultHandler);

                resultHandler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(sendTimeout, TimeoutAsyncCall, resultHandler);
                return resultHandler.Tcs.Task;
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// Fires after sendTimeout. It faults the call with a TimeoutException naming the message,
        /// service and operation, then removes the handler. Errors are only logged, because this
        /// runs on a scheduler thread.
        /// </summary>
        private void TimeoutAsyncCall(object state)
        {
            try
            {
                var tcsContext = (ResultHandlerBase)state;
                string message =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "RpcConnection.TimeoutAsyncCall - [MessageId={0}, ServiceId=\"{1}\", OperationId=\"{2}\"] Timed out!",
                        tcsContext.Request.MessageId, tcsContext.Request.ServiceId, tcsContext.Request.OperationId);

                tcsContext.TrySetException(null, new TimeoutException(message));

                // Only this handler is removed: ids start again after a restart, and the
                // dictionary is null while stopped.
                var resultHandlers = (ICollection<KeyValuePair<string, ResultHandlerBase>>)m_owner.m_resultHandlers;
                // ICollection's key-value Remove deletes the entry only if the id still maps to
                // this same handler.
                resultHandlers?.Remove(new KeyValuePair<string, ResultHandlerBase>(tcsContext.Request.MessageId, tcsContext));
            }
            catch (Exception e)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.TimeoutAsyncCall - Error: {0}", e);
            }
        }

        /// <summary>
        /// Fire-and-forget: the ResultHandlerBase is queued but never registered in
        /// m_resultHandlers, so no reply is matched and no timeout applies. It still uses a value
        /// from the shared message id counter.
        /// </summary>
        internal void SendOneWay(string serviceId, string operationId, object[] args)
        {
            try
            {
                string messageId = Interlocked.Increment(ref m_owner.m_messageId).ToString(CultureInfo.InvariantCulture);

                this.EnqueueWorkItem(
                    new ResultHandlerBase(
                        new RpcItem
                        {
                            ServiceId = serviceId,
                            MessageId = messageId,
                            OperationId = operationId,
                            Args = args,
                            Headers = RpcRequestContext.Get()?.OutboundHeaders
                        }));

                RpcRequestContext.Clear();
            }
            catch (Exception ex)
            {
                ThrowObjectDisposedExceptionIApplicable(ex);
                throw;
            }
        }

        /// <summary>
        /// Queues first and counts second, so a worker that sees the count can dequeue the item.
        /// Only the caller that moves m_queueCount from 0 to 1 schedules the worker. While a worker
        /// runs, or flow control holds the counter negative, callers just queue.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal void EnqueueWorkItem(RpcWorkItem rpcWorkItem)
        {
            m_sendQueue.Enqueue(rpcWorkItem);

            if (Interlocked.Increment(ref m_queueCount) == 1)
            {
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            }
        }

        /// <summary>
        /// Pool target that runs the plain RPC send worker.
        /// </summary>
        private sealed class RpcSendTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;

            public RpcSendTarget(RpcConnection connection)
            {
                m_connection = connection;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcSendWorker();
            }
        }

        /// <summary>
        /// Pool target for bytes mode. A null state makes the worker drain m_sendQueue.
        /// </summary>
        private sealed class RpcPlusBytesSendTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;

            public RpcPlusBytesSendTarget(RpcConnection connection)
            {
                m_connection = connection;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcPlusBytesSendWorker(null);
            }
        }

        /// <summary>
        /// Carries one chunk already read from a source to the bytes worker on the streaming thread
        /// pool, so streaming continues without a new queue entry.
        /// </summary>
        private sealed class RpcPlusBytesStreamingTarget : IDispatchThreadPoolTarget
        {
            private readonly RpcConnection m_connection;
            private readonly SegmentedStream m_state;

            public RpcPlusBytesStreamingTarget(RpcConnection connection, SegmentedStream state)
            {
                m_connection = connection;
                m_state = state;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                m_connection.RpcPlusBytesSendWorker(m_state);
            }
        }

        /// <summary>
        /// Drains up to m_maxBatchSize requests and replies into one RpcPacket, encodes it, and
        /// hands it to the transport. It then subtracts the items it took from m_queueCount and
        /// reschedules itself if more arrived. If the send pushes m_pendingAcks past
        /// m_maxPendingAcks, it closes flow control instead, leaving the counter negative until
        /// RpcOpenFlowControl adds OneB back.
        /// </summary>
        private void RpcSendWorker()
        {
            List<RpcItem> rpcItems = null;
            SendStream sendStream = null;
            try
            {
                int requestCount = 0, replyCount = 0, maxBatch = this.m_owner.m_options.m_maxBatchSize;
                RpcWorkItem rpcWorkItem;
                if (m_sendQueue.TryDequeue(out rpcWorkItem))
                {
                    // Capacity hint only; the queue can change while it is being drained.
                    rpcItems = new List<RpcItem>(m_sendQueue.Count);

                    do
                    {
                        if (rpcWorkItem.Reply != null)
                        {
                            replyCount++;
                            rpcItems.Add(rpcWorkItem.Reply);
                            // Time from request arrival to the reply leaving the queue. It travels
                            // on the reply so the caller can work out server-side dispatch time.
                            rpcWorkItem.Reply.DispatchTime = rpcWorkItem.ReplyStopwatch.Elapsed;
                        }
                        else if (rpcWorkItem.Request != null)
                        {
                            requestCount++;
                            rpcItems.Add(rpcWorkItem.Request);
                            // Time the request spent queued before sending, used later in the
                            // caller's round-trip breakdown.
                            rpcWorkItem.SendTime = rpcWorkItem.SendStopwatch.Elapsed;
                        }

                        if (rpcItems.Count >= maxBatch)
                        {
                            // Batch now
                            break;
                        }
                    }
                    while (m_sendQueue.TryDequeue(out rpcWorkItem));
                }
                else
                {
                    // Woken with an empty queue: the counter is left as it is, and the worker
                    // retries after a millisecond as long as the transport exists. After a
                    // disconnect it just stops.
                    if (m_webSocketTransport != null)
                    {
                        Thread.Sleep(1);
                        if (m_webSocketTransport != null)
                        {
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        }
                    }
                    return;
                }

                int count = rpcItems.Count;

                sendStream = new SendStream();

                var packet =
                    new RpcPacket
                    {
                        Items = rpcItems
                    };

                try
                {
                    m_owner.m_encoder.Encode(sendStream, packet);
                }
                catch (Exception ex)
                {
                    // The partly written stream is discarded, and the items are re-encoded one by
                    // one into a fresh stream.
                    sendStream.Cleanup();

                    sendStream = new SendStream();

                    // Take special action on the effected requests and responses (respectively)
                    HandleEncodeException(sendStream, packet, ex);

                    // Nothing encodable remained, so the batch is counted as done and waiting
                    // items can proceed.
                    if (packet.Items == null)
                    {
                        sendStream.Cleanup();

                        int pendingWorkItems;
                        if ((pendingWorkItems = Interlocked.Add(ref m_queueCount, -count)) > 0)
                        {
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        }
                        return;
                    }
                }

                sendStream.Seal();

                // A send that leaves pendingAcks above the limit still goes out, but it is the
                // last one until acks arrive. With flow control off, -1 never exceeds -1.
                int pendingAcks = m_maxPendingAcks >= 0 ? Interlocked.Increment(ref m_pendingAcks) : -1;
                // Closing happens in two steps. Example with 3 items taken and none new: -TwoB
                // gives -1999999997, then OneB - count gives -1000000000, so there is no
                // reschedule, and RpcOpenFlowControl's +OneB later gives 0. If an ack lands
                // between the steps, its +OneB leaves -999999997, and the second step gives 0 or
                // the number of new items, so whichever side finishes last sees the true count.
                if (pendingAcks > m_maxPendingAcks)
                {
                    // This is short circuiting the default processing state of the sender (1 -> 0)
                    Interlocked.Add(ref m_queueCount, -TwoB);

                    m_webSocketTransport.EnqueueStream(sendStream);

                    var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);

                    PrettyPrintRequestsAndReplies(sb, requestCount, replyCount, sendStream.Length, pendingAcks);

                    // Recovers the number of items still waiting, for the trace, whether or not an
                    // ack already added OneB between the two steps.
                    var pendingWorkItems = (m_queueCount + OneB) - count;
                    if (pendingWorkItems < 0)
                    {
                        pendingWorkItems = pendingWorkItems + OneB;
                    }

                    sb.Append("  Close (with ").Append(pendingWorkItems.ToString(CultureInfo.InvariantCulture)).Append(')');
                    Tracing.Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));

                    // Positive only if an ack already reopened flow control and new items arrived;
                    // in that case this worker schedules the next run.
                    if (Interlocked.Add(ref m_queueCount, OneB - count) > 0)
                    {
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                    }
                }
                else
                {
                    m_webSocketTransport.EnqueueStream(sendStream);

                    var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcSendWorker - Out: ", 512);

                    PrettyPrintRequestsAndReplies(sb, requestCount, replyCount, sendStream.Length, pendingAcks);

                    Tracing.Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));

                    int pendingWorkItems;
                    // Open path: subtract what was sent. Anything left means items arrived in the
                    // meantime, and the worker runs again.
                    if ((pendingWorkItems = Interlocked.Add(ref m_queueCount, -count)) > 0)
                    {
                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (sendStream != null)
                    {
                        sendStream.Cleanup();
                    }

                    // Null fields mean a disconnect caused the failure. Callers then get a
                    // CommunicationException instead of the raw error, and nothing is logged.
                    if (m_sendQueue == null || m_webSocketTransport == null) // CancelAsync
                    {
                        ex = new CommunicationException("The remote endpoint has closed the connection.");
                    }
                    else
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceError("RpcConnection.RpcSendWorker - Error: {0}", ex);
                        }
                        catch
                        {
                        }
                    }

                    var resultHandlers = m_owner.m_resultHandlers;
                    if (resultHandlers != null)
                    {
                        // One shared empty reply item is passed with the exception to every failed
                        // handler in this batch. Only requests are faulted; replies in the batch
                        // are dropped.
                        var faultResult = new RpcItem { ItemType = RpcItemType.Reply };
                        if (rpcItems != null)
                        {
                            var count = rpcItems.Count;
                            for (int i = 0; i < count; i++)
                            {
                                var rpcItem = rpcItems[i];
                                ResultHandlerBase resultHandlerBase;
                                if (rpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(rpcItem.MessageId, out resultHandlerBase))
                                {
                                    resultHandlerBase.TrySetException(faultResult, ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Tracing.Log.Rpc.TraceError("RpcConnection.RpcSendWorker - Error: {0}", ex2);
                }
                finally
                {
                    // If this was not a deliberate shutdown ...
                    if (m_sendQueue != null && m_webSocketTransport != null)
                    {
                        // Restart on another thread to avoid thread affinity and lock reentrance issues.
                        try
                        {
                            Tracing.Log.Rpc.TraceWarning("RpcConnection.RpcSendWorker - Restarting owner to recover from a fatal condition...");
                        }
                        catch
                        {
                        }
                        // RestartOwner checks for disconnection again before it calls the owner.
                        ThreadPool.UnsafeQueueUserWorkItem(RestartOwner, null);
                    }
                }
            }
        }

        /// <summary>
        /// Bytes-mode worker with two entry modes. With a null state it drains m_sendQueue: RPC
        /// requests and replies go into one packet, byte streams into a chain linked by Next, and
        /// empty work items become requests for a source-stream chunk. With a state it sends that
        /// one streaming chunk. senderK is added to m_pendingAcks, and count, the number of queue
        /// entries consumed, is subtracted from m_queueCount.
        /// </summary>
        private void RpcPlusBytesSendWorker(SegmentedStream state)
        {
            int count, queueValue;
            List<RpcItem> rpcItems = null;
            SegmentedStream sendStream = null;
            try
            {
                int requestCount = 0, replyCount = 0, maxBatch = this.m_owner.m_options.m_maxBatchSize;
                int senderK;
                int pendingAcks;
                SegmentedStream firstStateStream = null;
                if (state == null)
                {
                    RpcWorkItem rpcWorkItem;

                    rpcItems = new List<RpcItem>(m_sendQueue.Count);

                    SegmentedStream lastStateStream = null;

                    int bytesStreamCount = 0, nonWorkItemCount = 0;
                    while (m_sendQueue.TryDequeue(out rpcWorkItem))
                    {
                        if (rpcWorkItem.Reply != null)
                        {
                            replyCount++;
                            rpcItems.Add(rpcWorkItem.Reply);
                            rpcWorkItem.Reply.DispatchTime = rpcWorkItem.ReplyStopwatch.Elapsed;
                            // maxBatch limits RPC items and byte streams separately, through
                            // separate counters, so one run can take up to maxBatch of each.
                            if (rpcItems.Count == maxBatch)
                            {
                                break;
                            }
                        }
                        else if (rpcWorkItem.Request != null)
                        {
                            requestCount++;
                            rpcItems.Add(rpcWorkItem.Request);
                            rpcWorkItem.SendTime = rpcWorkItem.SendStopwatch.Elapsed;
                            if (rpcItems.Count == maxBatch)
                            {
                                break;
                            }
                        }
                        else if (rpcWorkItem.BytesStream != null)
                        {
                            // Byte streams are chained in queue order, with firstStateStream as
                            // the head and lastStateStream as the tail.
                            if (firstStateStream == null)
                            {
                                lastStateStream = firstStateStream = rpcWorkItem.BytesStream;
                            }
                            else
                            {
                                lastStateStream.Next = rpcWorkItem.BytesStream;
                                lastStateStream = lastStateStream.Next;
                            }

                            bytesStreamCount++;

                            if (bytesStreamCount == maxBatch)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // Empty work items, such as those from AddSourceStream and
                            // RpcPlusBytesFlowControlOpened, ask for streaming, but at most one
                            // chunk is read per run.
                            nonWorkItemCount++;
                        }
                    }

                    count = rpcItems.Count;

                    if (count > 0)
                    {
                        var packet =
                            new RpcPacket
                            {
                                Items = rpcItems
                            };

                        // A chunk that is read stands in for one empty item in the count, and
                        // bytesStreamCount adds it back below. With R RPC items, N empty items and
                        // B byte streams, count ends as R + N + B in every case.
                        if (nonWorkItemCount > 0)
                        {
                            var streamSource = GetNextSourceStream();
                            if (streamSource != null)
                            {
                                if (firstStateStream == null)
                                {
                                    firstStateStream = lastStateStream = streamSource;
                                }
                                else
                                {
                                    lastStateStream.Next = streamSource;
                                }

                                bytesStreamCount++;
                                count += nonWorkItemCount - 1;
                            }
                            else
                            {
                                count += nonWorkItemCount;
                            }
                        }

                        var rpcStream = new SendStream();
                        sendStream = rpcStream;

                        var segments = rpcStream.GetSegments();
                        unsafe
                        {
                            // The transport writes the RPC packet header into the pinned first
                            // segment and returns where the payload starts.
                            fixed (byte* pinned = &segments[0].Array[segments[0].Offset])
                            {
                                rpcStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(pinned));
                            }
                        }

                        // The byte chain follows the RPC frame, so a single EnqueueStream sends
                        // them all in order.
                        if (firstStateStream != null)
                        {
                            count += bytesStreamCount;
                            rpcStream.Next = firstStateStream;
                        }

                        // senderK adds one pending ack for the RPC frame and one for each chained
                        // byte stream.
                        senderK = bytesStreamCount + 1;
                        try
                        {
                            m_owner.m_encoder.Encode(rpcStream, packet);
                        }
                        catch (Exception ex)
                        {
                            // Re-encoding starts on a fresh stream with a new header, and the byte
                            // chain is attached again.
                            rpcStream.Cleanup();

                            rpcStream = new SendStream();
                            sendStream = rpcStream;
                            segments = rpcStream.GetSegments();

                            unsafe
                            {
                                // This pins the first segment of the new rpcStream.
                                fixed (byte* pinned = &segments[0].Array[segments[0].Offset])
                                {
                                    rpcStream.SetStartingPosition(m_webSocketTransport.InitForRpcPacket(pinned));
                                }
                            }

                            if (firstStateStream != null)
                            {
                                rpcStream.Next = firstStateStream;
                            }

                            // Take special action on the effected requests and responses (respectively)
                            HandleEncodeException(rpcStream, packet, ex);

                            // No RPC item survived. Without byte streams the run ends after
                            // accounting for count. With byte streams the chain is still sent, and
                            // senderK drops by one.
                            if (packet.Items == null)
                            {
                                if (firstStateStream == null)
                                {
                                    rpcStream.Cleanup();

                                    if ((queueValue = Interlocked.Add(ref m_queueCount, -count)) > 0)
                                    {
                                        m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                                    }
                                    return;
                                }

                                senderK -= 1;
                            }
                        }

                        rpcStream.Seal();
                    }
                    else if (firstStateStream != null)
                    {
                        // Only byte streams, possibly with empty items: the chain head itself is
                        // sent, with no RPC frame.
                        count = bytesStreamCount;

                        if(nonWorkItemCount > 0)
                        {
                            var streamSource = GetNextSourceStream();
                            if (streamSource != null)
                            {
                                lastStateStream.Next = streamSource;

                                bytesStreamCount++;
                            }

                            count += nonWorkItemCount;
                        }

                        sendStream = firstStateStream;
                        senderK = bytesStreamCount;
                    }
                    else if (nonWorkItemCount > 0)
                    {
                        // Only empty items: one source chunk is sent alone. With no source, the
                        // empty items are just subtracted from the counter.
                        sendStream = GetNextSourceStream();
                        if (sendStream == null)
                        {
                            if ((queueValue = Interlocked.Add(ref m_queueCount, -nonWorkItemCount)) > 0)
                            {
                                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                            }
                            return;
                        }

                        count = nonWorkItemCount;
                        senderK = 1;
                    }
                    else
                    {
                        // Queue empty: retry after a millisecond without touching the counter,
                        // unless disconnected.
                        if (m_webSocketTransport != null)
                        {
                            Thread.Sleep(1);
                            if (m_webSocketTransport != null)
                            {
                                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                            }
                        }
                        return;
                    }
                }
                else
                {
                    // A streaming chunk stands for the single unit the previous run kept in
                    // m_queueCount.
                    count = 1;

                    sendStream = state;
                    senderK = 1;
                }

                var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.RpcPlusBytesSendWorker - Out: ", 512);

                bool lockTaken = false;
                try
                {
                    // The lock makes raising m_pendingAcks and closing the counter atomic with
                    // respect to DatagramReceived, which lowers the acks and reopens the counter
                    // under the same lock.
                    Monitor.Enter(m_notifyAckedQueue, ref lockTaken);

                    if (m_maxPendingAcks >= 0)
                    {
                        // Example: limit 8 with 7 pending; an RPC frame plus two byte streams adds
                        // 3, giving 10, so this send closes flow control.
                        pendingAcks = m_pendingAcks += senderK;
                    }
                    else
                    {
                        pendingAcks = -1;
                    }

                    // throttle the sends here, not on the receive side, so that the pending ACKs never grow without bounds
                    // on a target that stopped reading.
                    if (pendingAcks > m_maxPendingAcks)
                    {
                        // Enqueue the byte streams so they are completed once an ACK opens the flow control
                        if (firstStateStream != null)
                        {
                            // The chain's AckedTcs values are completed later by
                            // RpcPlusBytesFlowControlOpened instead of now.
                            m_notifyAckedQueue.Enqueue(firstStateStream);
                        }

                        // Closing in one step removes this run's count and TwoB together, and
                        // statusK recovers the value before that for the trace. DatagramReceived
                        // adds TwoB back once acks return to the limit, leaving only the items
                        // queued in the meantime.
                        int status = Interlocked.Add(ref m_queueCount, -(TwoB + count)),
                            statusK = (status + TwoB + count);

                        // The lock is released before sending and tracing, so the transport call
                        // happens outside it.
                        Monitor.Exit(m_notifyAckedQueue);
                        lockTaken = false;

                        m_webSocketTransport.EnqueueStream(sendStream);

                        PrettyPrintRequestsAndReplies(sb, requestCount, replyCount, sendStream.Length, pendingAcks);
                        sb.Append("  Close (with ").Append(statusK.ToString(CultureInfo.InvariantCulture)).Append(')');
                        Tracing.Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
                        return;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(m_notifyAckedQueue);
                    }
                }

                m_webSocketTransport.EnqueueStream(sendStream);

                PrettyPrintRequestsAndReplies(sb, requestCount, replyCount, sendStream.Length, pendingAcks);
                Tracing.Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));

                // Flow control is still open, so byte-stream senders are released as soon as the
                // transport has accepted the chain.
                if (firstStateStream != null)
                {
                    SegmentedStream nextStateStream;
                    do
                    {
                        if (firstStateStream.AckedTcs != null)
                        {
                            firstStateStream.AckedTcs.SetResult(null);
                        }

                        nextStateStream = firstStateStream.Next;
                        firstStateStream = nextStateStream;
                    }
                    while (nextStateStream != null);
                }

                // Subtracts what was consumed but keeps 1, so this run still owns the running
                // state. Example: counter 5 and count 3 give 3, meaning items arrived, so the kept
                // unit is dropped and the worker is rescheduled. Counter 3 and count 3 give 1.
                int status2 = Interlocked.Add(ref m_queueCount, (1 - count));
                // New tasks added prior to the ack processing will observe a status greater than 1.
                // This thread can participate in the streaming.  The added tasks will only enqueue
                // the wake-up once the status returns to 1.
                if (status2 > 1)
                {
                    // Another thread added work, let it make the call to the thread pool
                    Interlocked.Decrement(ref m_queueCount);

                    m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                }
                else
                {
                    // Choose a source stream slot
                    sendStream = GetNextSourceStream();
                    if (sendStream != null)
                    {
                        // The kept unit passes to the streaming target, whose run consumes it with
                        // count 1. Streaming thus continues chunk by chunk while sources remain
                        // and flow control stays open.
                        m_owner.m_streamingQueueThreadPool.Enqueue(new RpcPlusBytesStreamingTarget(this, sendStream));
                    }
                    else
                    {
                        // Status 1 -> 0 (ok even if source stream added)
                        if (Interlocked.Decrement(ref m_queueCount) > 0)
                        {
                            // New items arrived around the decrement, so the worker is scheduled
                            // for them.
                            m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Cleans up every stream in the chain, starting from whatever sendStream
                    // holds.
                    while(sendStream != null)
                    {
                        sendStream.Cleanup();

                        sendStream = sendStream.Next;
                    }

                    // Besides null fields, a transport that is closing also counts as a disconnect
                    // here.
                    if (m_sendQueue == null || m_webSocketTransport == null || m_webSocketTransport.IsClosedOrClosing) // CancelAsync
                    {
                        ex = new CommunicationException("The remote endpoint has closed the connection.");
                    }
                    else
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceError("RpcConnection.RpcPlusBytesSendWorker - Error: {0}", ex);
                        }
                        catch
                        {
                        }
                    }

                    var resultHandlers = m_owner.m_resultHandlers;
                    if (resultHandlers != null)
                    {
                        var faultResult = new RpcItem { ItemType = RpcItemType.Reply };
                        if (rpcItems != null)
                        {
                            var count2 = rpcItems.Count;
                            for (int i = 0; i < count2; i++)
                            {
                                var rpcItem = rpcItems[i];
                                ResultHandlerBase resultHandlerBase;
                                if (rpcItem.ItemType == RpcItemType.Request && resultHandlers.TryRemove(rpcItem.MessageId, out resultHandlerBase))
                                {
                                    resultHandlerBase.TrySetException(faultResult, ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Tracing.Log.Rpc.TraceError("RpcConnection.RpcPlusBytesSendWorker - Error: {0}", ex2);
                }
                finally
                {
                    // If this was not a deliberate shutdown ...
                    if (m_sendQueue != null && m_webSocketTransport != null && !m_webSocketTransport.IsClosedOrClosing)
                    {
                        try
                        {
                            Tracing.Log.Rpc.TraceWarning("RpcConnection.RpcPlusBytesSendWorker - Restarting owner to recover from a fatal condition...");
                        }
                        catch
                        {
                        }
                        ThreadPool.UnsafeQueueUserWorkItem(RestartOwner, null);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one chunk from the next source, in round-robin order, into a fresh SendStream. The
        /// transport writes a streaming header for the source id, then up to the rest of one
        /// segment is read. Example: three sources and slot 7 pick index 1. Returns null when there
        /// are no sources or after a read error, which is logged.
        /// </summary>
        SendStream GetNextSourceStream()
        {
            // Snapshot of the copy-on-write array, so a concurrent removal cannot change it during
            // the read.
            var sourceStreams = m_sourceStreams;
            if (sourceStreams == null)
            {
                return null;
            }
            else
            {
                var sourceStream = sourceStreams[(m_sourceStreamSlot++) % sourceStreams.Length];

                var sendStream = new SendStream();
                try
                {
                    var segments = sendStream.GetSegments();

                    var remaining = segments[0].Array;
                    var offset = segments[0].Offset;

                    int payloadOffset;
                    unsafe
                    {
                        fixed (byte* pinned = &remaining[offset])
                        {
                            payloadOffset = m_webSocketTransport.InitForStreaming(pinned, sourceStream.m_id);
                        }
                    }

                    // A single Read call; a short read just makes a smaller frame.
                    var bytesRead = sourceStream.m_stream.Read(remaining, offset + payloadOffset, ArraySegmentPool.SegmentByteSize - payloadOffset);

                    sendStream.Seal(payloadOffset + bytesRead);

                    // End of the source: the source's completion is set, yet the header-only frame
                    // is still returned and sent. The source stays registered until it is removed.
                    if (bytesRead == 0)
                    {
                        sourceStream.TrySetResult(null);
                    }

                    return sendStream;
                }
                catch (Exception ex)
                {
                    sendStream.Cleanup();

                    Tracing.Log.Rpc.TraceError("RpcConnection.GetNextSourceStream - Error: {0}", ex);
                }

                return null;
            }
        }

        /// <summary>
        /// Runs on a pool thread. It skips the restart if the connection was disposed or started
        /// closing in the meantime; otherwise it blocks on the owner's RestartAsync and logs any
        /// failure.
        /// </summary>
        private void RestartOwner(object state)
        {
            using (Tracing.Log.Rpc.TraceEntryExit("RpcConnection.ReStartOwner"))
            {
                if (m_sendQueue == null || m_webSocketTransport == null || m_webSocketTransport.IsClosedOrClosing)
                {
                    Tracing.Log.Rpc.TraceWarning("RpcConnection.ReStartOwner - Connection disposed. ReStartOwner cancelled.");
                }
                else
                {
                    try
                    {
                        m_owner.RestartAsync().Wait();
                    }
                    catch (Exception ex)
                    {
                        Tracing.Log.Rpc.TraceError("RpcConnection.ReStartOwner - Error: {0}", ex);
                    }
                }
            }
        }


        /// <summary>
        /// Reopens flow control in plain RPC mode by adding OneB back. A result between 1 and OneB
        /// - 1 means items waited while closed, so the worker is launched. 0 or OneB means nothing
        /// is waiting. A negative result means the worker's second closing step has not run yet,
        /// and that step then sees the true count. Other values are only traced.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void RpcOpenFlowControl(int pendingAcks)
        {
            int status = Interlocked.Add(ref m_queueCount, OneB);
            if (status > 0 && status < OneB)
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Launch (with {1})", pendingAcks, status);
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            }
            else if (status == 0 || status == OneB)
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with 0)", pendingAcks);
            }
            else if (status > OneB)
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, status - OneB);
            }
            else if (status >= -OneB)
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, status >= -OneB);
            }
            else  // RST
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcOpenFlowControl - In: Ack [PA={0}] Open (with {1})", pendingAcks, status >= -TwoB);
            }
        }

        /// <summary>
        /// Called after DatagramReceived added TwoB back, with the resulting counter. Items that
        /// waited launch the worker. Otherwise, if sources are registered, an empty work item
        /// restarts streaming through EnqueueWorkItem. Every chain parked by the worker then has
        /// its AckedTcs completed.
        /// </summary>
        private void RpcPlusBytesFlowControlOpened(int pendingAcks, int queueCount)
        {
            if (queueCount > 0)
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Launch (with {1})", pendingAcks, queueCount);
                m_owner.m_sendQueueThreadPool.Enqueue(m_sendWorkItem);
            }
            else if (m_sourceStreams != null)
            {
                // active stream sources.
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Open (with Streaming)", pendingAcks);
                // schedule an empty work item
                this.EnqueueWorkItem(new RpcWorkItem());
            }
            else
            {
                Tracing.Log.Core.TraceInformation("RpcConnection.RpcPlusBytesFlowControlOpened - In: Ack [PA={0}] Open (with 0)", pendingAcks);
            }

            if (m_notifyAckedQueue != null)
            {
                SegmentedStream state;
                while (m_notifyAckedQueue.TryDequeue(out state))
                {
                    do
                    {
                        if (state.AckedTcs != null)
                        {
                            state.AckedTcs.SetResult(null);
                        }

                        var nextState = state.Next;
                        state = nextState;
                    }
                    while (state != null);
                }
            }
        }

        #endregion

        #region RpcDispatch
        /// <summary>
        /// Entry point for every received frame. With flow control on, empty and one-byte frames
        /// are acks and are consumed here, and every larger frame is acknowledged back first. The
        /// frame then goes to DispatchDatagram with a channel number: 0xFFFF for an RPC packet,
        /// 0xFFFE for raw bytes, anything else a target stream id. In bytes mode the channel
        /// follows a leading short of 0; a non-zero short means a gateway header follows, and the
        /// frame is forwarded or dispatched on another connection.
        /// </summary>
        unsafe void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
        {
            try
            {
                var length = receiveStream.GetLength();

                int secondShort;

                if (m_maxPendingAcks >= 0)
                {
                    if (length == 0)
                    {
                        int pendingAcks;
                        if (m_notifyAckedQueue != null)
                        {
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(m_notifyAckedQueue, ref lockTaken);

                                // Example: limit 4 with 5 pending; this ack brings it to 4.
                                // Reaching exactly the limit by one decrement means it dropped
                                // from limit + 1, so flow control reopens.
                                pendingAcks = --m_pendingAcks;
                                if(pendingAcks == m_maxPendingAcks)
                                {
                                    // Adding TwoB under the lock undoes the worker's closing
                                    // subtraction. The lock is released before the callback does
                                    // its scheduling.
                                    var sendQueueStatus = Interlocked.Add(ref m_queueCount, TwoB);

                                    Monitor.Exit(m_notifyAckedQueue);
                                    lockTaken = false;

                                    RpcPlusBytesFlowControlOpened(pendingAcks, sendQueueStatus);
                                }
                                else
                                {
                                    Tracing.Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: Ack [PA={0}]", pendingAcks);
                                }
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(m_notifyAckedQueue);
                                }
                            }
                        }
                        else
                        {
                            pendingAcks = Interlocked.Decrement(ref m_pendingAcks);
                            if (pendingAcks == m_maxPendingAcks)
                            {
                                RpcOpenFlowControl(pendingAcks);
                            }
                            else
                            {
                                Tracing.Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: Ack [PA={0}]", pendingAcks);
                            }
                        }
                        return;
                    }
                    else if (length == 1)
                    {
                        // A one-byte frame carries an ack count from 0 to 255.
                        var ackCount = receiveStream.PeekFirstByte();

                        int pendingAcks;
                        if (m_notifyAckedQueue != null)
                        {
                            bool lockTaken = false;
                            try
                            {
                                Monitor.Enter(m_notifyAckedQueue, ref lockTaken);
                                var pendingAcksBefore = m_pendingAcks;
                                pendingAcks = m_pendingAcks -= ackCount;
                                // Reopens only when the count crosses the limit. Example: limit 4,
                                // 6 before and 3 acks gives 3, which crosses; 3 before and 1 ack
                                // does not.
                                if (pendingAcks <= m_maxPendingAcks && pendingAcksBefore > m_maxPendingAcks)
                                {
                                    var sendQueueStatus = Interlocked.Add(ref m_queueCount, TwoB);

                                    Monitor.Exit(m_notifyAckedQueue);
                                    lockTaken = false;

                                    RpcPlusBytesFlowControlOpened(pendingAcks, sendQueueStatus);
                                }
                                else
                                {
                                    Tracing.Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: {0} ACKS [PA={1}]", ackCount, pendingAcks);
                                }
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(m_notifyAckedQueue);
                                }
                            }
                        }
                        else
                        {
                            pendingAcks = Interlocked.Add(ref m_pendingAcks, -ackCount);
                            // Rebuilds the value from before the subtraction for the same crossing
                            // test.
                            var pendingAcksBefore = pendingAcks + ackCount;
                            if (pendingAcks <= m_maxPendingAcks && pendingAcksBefore > m_maxPendingAcks)
                            {
                                RpcOpenFlowControl(pendingAcks);
                            }
                            else
                            {
                                Tracing.Log.Core.TraceInformation("RpcConnection.DatagramReceived - In: {0} ACKS [PA={1}]", ackCount, pendingAcks);
                            }
                        }

                        // Only the single count byte is added to received bytes; bare empty acks
                        // add nothing.
                        Interlocked.Add(ref m_owner.m_transportBytesReceived, 1);

                        return;
                    }
                    else
                    {
                        try
                        {
                            // Each data frame is acknowledged to the peer before it is processed.
                            m_webSocketTransport.SendAck();
                        }
                        catch (NullReferenceException)
                        {
                            // A null transport means a disconnect raced this frame, which is
                            // dropped without logging.
                            if (m_webSocketTransport != null)
                            {
                                throw;
                            }
                            return;
                        }
                    }
                }

                Interlocked.Add(ref m_owner.m_transportBytesReceived, length);

                if (m_notifyAckedQueue == null)
                {
                    // Without the bytes sub-protocol, every data frame is an RPC packet.
                    secondShort = 0xFFFF;
                }
                else
                {
                    var segments = receiveStream.GetSegments();
                    // Fast path when the first segment holds both leading shorts and a full
                    // gateway header. Otherwise the bytes are read one at a time further below.
                    if (segments[0].Count >= 2 + sizeof(GatewayHeader) + 2)
                    {
                        var firstArray = segments[0].Array;
                        var offset = segments[0].Offset;

                        // Big-endian short: the first byte is the high byte.
                        var firstShort = (((firstArray[offset + 0] & 0xFF) << 8) | (firstArray[offset + 1] & 0xFF));

                        if (firstShort == 0)
                        {
                            secondShort = (((firstArray[offset + 2] & 0xFF) << 8) | (firstArray[offset + 3] & 0xFF));

                            receiveStream.PositionAfterTwoShorts();
                        }
                        else
                        {
                            unsafe
                            {
                                fixed (byte* pinned = &firstArray[offset + 2])
                                {
                                    GatewayHeader* gatewayHeader = (GatewayHeader*)pinned;

                                    // Flags 0 means this connection acts as a gateway and forwards
                                    // the frame to the connection named by Subject. A non-zero
                                    // value means the frame already passed a gateway and is
                                    // dispatched locally on the connection named by Subject.
                                    if (gatewayHeader->Flags == 0)
                                    {
                                        var gatewayConnection = m_owner.LookupConnectionForForwarding(gatewayHeader->Subject);
                                        if (gatewayConnection == null)
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway server connection: [{0}] unable to forward payload to: [{1}]", hubConnection.ToShortString(), gatewayHeader->Subject);
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway server connection: [{0}] unable to forward payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            // The owner is told when the forwarding target is
                                            // unknown, and the frame is dropped.
                                            m_owner.HandleInterGatewayNotFound(this, gatewayHeader->Subject.ToString());
                                        }
                                        else
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway server connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(gatewayConnection).ToShortString());
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway server connection: [{0}] forwarding payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            // The header is rewritten in place, and the received
                                            // buffers are reused as the outgoing stream, queued as
                                            // a byte stream on the target connection.
                                            m_webSocketTransport.OverwriteHeader(gatewayHeader);
                                            receiveStream.ReuseForSend();

                                            gatewayConnection.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                                        }
                                    }
                                    else
                                    {
                                        var gatewayConnection = m_owner.LookupConnectionForForwarding(gatewayHeader->Subject);
                                        if (gatewayConnection == null)
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] unable to dispatch forwarded payload to: [{1}]", hubConnection.ToShortString(), gatewayHeader->Subject);
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] unable to dispatch forwarded payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            m_owner.HandleGatewayDestinationNotFound(this, gatewayHeader->Subject.ToString());
                                        }
                                        else
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] dispatching forwarded payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(gatewayConnection).ToShortString());
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] dispatching forwarded payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            // The channel short that follows the gateway header,
                                            // read big-endian.
                                            secondShort = (((pinned[sizeof(GatewayHeader) + 0] & 0xFF) << 8) | (((pinned + sizeof(GatewayHeader))[1]) & 0xFF));

                                            receiveStream.PositionAfterGatewayHeader();

                                            gatewayConnection.DispatchDatagram(secondShort, receiveStream);
                                        }
                                    }
                                }
                            }

                            // Gateway frames are fully handled above and never reach this
                            // connection's own dispatch.
                            return;
                        }
                    }
                    else
                    {
                        // Slow path for a small first segment: the same parsing done through
                        // ReadByte and ReadGatewayHeader.
                        var firstShort = (((receiveStream.ReadByte() & 0xFF) << 8) | (receiveStream.ReadByte() & 0xFF));

                        if (firstShort == 0)
                        {
                            secondShort = (((receiveStream.ReadByte() & 0xFF) << 8) | (receiveStream.ReadByte() & 0xFF));
                        }
                        else
                        {
                            var gatewayHeaderBytes = receiveStream.ReadGatewayHeader();

                            unsafe
                            {
                                fixed (byte* pinned = gatewayHeaderBytes)
                                {
                                    GatewayHeader* gatewayHeader = (GatewayHeader*)pinned;

                                    if (gatewayHeader->Flags == 0)
                                    {
                                        var gatewayConnection = m_owner.LookupConnectionForForwarding(gatewayHeader->Subject);
                                        if (gatewayConnection == null)
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway server connection: [{0}] unable to forward payload to: [{1}]", hubConnection.ToShortString(), gatewayHeader->Subject);
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway server connection: [{0}] unable to forward payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            m_owner.HandleInterGatewayNotFound(this, gatewayHeader->Subject.ToString());
                                        }
                                        else
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway server connection: [{0}] forwarding payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(gatewayConnection).ToShortString());
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway server connection: [{0}] forwarding payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            m_webSocketTransport.OverwriteHeader(gatewayHeader);
                                            // The header bytes read out of the stream are written
                                            // back in rewritten form before the buffers are reused
                                            // for sending.
                                            receiveStream.WriteGatewayHeaderAndReuseForSend(gatewayHeaderBytes);

                                            gatewayConnection.EnqueueWorkItem(new RpcWorkItem { BytesStream = receiveStream });
                                        }
                                    }
                                    else
                                    {
                                        var gatewayConnection = m_owner.LookupConnectionForForwarding(gatewayHeader->Subject);
                                        if (gatewayConnection == null)
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] unable to dispatch forwarded payload to: [{1}]", hubConnection.ToShortString(), gatewayHeader->Subject);
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] unable to dispatch forwarded payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            m_owner.HandleGatewayDestinationNotFound(this, gatewayHeader->Subject.ToString());
                                        }
                                        else
                                        {
                                            var hubConnection = Tag as RpcHubConnection;
                                            if (hubConnection != null)
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] dispatching forwarded payload to: [{1}]", hubConnection.ToShortString(), RpcHubConnection.FromRpc(gatewayConnection).ToShortString());
                                            }
                                            else
                                            {
                                                Tracing.Log.Rpc.TraceVerbose("RpcConnection.DatagramReceived - Gateway peer connection: [{0}] dispatching forwarded payload to: [{1}]", ConnectionId, gatewayHeader->Subject);
                                            }

                                            var secondShortHi = receiveStream.ReadByte();
                                            var secondShortLo = receiveStream.ReadByte();

                                            secondShort = ((secondShortHi & 0xFF) << 8) | (secondShortLo & 0xFF);

                                            gatewayConnection.DispatchDatagram(secondShort, receiveStream);
                                        }
                                    }
                                }
                            }

                            return;
                        }
                    }
                }

                DispatchDatagram(secondShort, receiveStream);
            }
            catch (Exception ex)
            {
                // NullReferenceExceptions during teardown, when m_sendQueue or m_serviceInvokers
                // is null, are not logged, and nothing is logged once the transport is gone.
                if (!(ex is NullReferenceException) || m_sendQueue != null && m_serviceInvokers != null)
                {
                    if (m_webSocketTransport != null)
                    {
                        Tracing.Log.Rpc.TraceError("RpcConnection.DatagramReceived - Error: {0}", ex);
                    }
                }
            }
        }

        private void DispatchDatagram(int secondShort, ReceiveStream receiveStream)
        {
            if (secondShort == 0xFFFF)
            {
                var position = receiveStream.GetPosition();

                RpcPacket receivedPacket;
                try
                {
                    receivedPacket = m_owner.m_decoder.Decode<RpcPacket>(receiveStream);
                }
                catch (Exception exception)
                {
                    // The position is restored so a recovering decoder can rescan from the start
                    // of the packet.
                    receiveStream.Position = position;

                    // HandleDecodeException answers or faults what it can recover and returns
                    // null, so the packet is then dropped.
                    receivedPacket = HandleDecodeException(receiveStream, exception);
                    if (receivedPacket == null)
                    {
                        return;
                    }
                }

                // One stopwatch per packet, started at the first request and shared by every
                // request in it. Replies measure their dispatch time from it.
                Stopwatch receiveStopwatch = null;
                int requestCount = 0, replyCount = 0;
                foreach (var rpcItem in receivedPacket.Items)
                {
                    if (rpcItem.ItemType == RpcItemType.Request)
                    {
                        requestCount++;
                        if (receiveStopwatch == null)
                        {
                            receiveStopwatch = Stopwatch.StartNew();
                        }

                        ServiceInvoker serviceInvoker;
                        // An unknown service gets a fault reply queued right here instead of a
                        // dispatch.
                        if (!m_serviceInvokers.TryGetValue(rpcItem.ServiceId, out serviceInvoker))
                        {
                            string faultMessage =
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Invalid ServiceId: \"{0}\".",
                                    rpcItem.ServiceId);

                            Tracing.Log.Rpc.TraceError("RpcConnection.DispatchDatagram - Error: {0}", faultMessage);

                            var rpcWorkItem =
                                new RpcWorkItem
                                {
                                    Connection = this,
                                    Request = rpcItem,
                                    ReplyStopwatch = receiveStopwatch,
                                    Reply =
                                        new RpcItem
                                        {
                                            MessageId = rpcItem.MessageId,
                                            ItemType = RpcItemType.Fault,
                                            Result =
                                                new RpcFault
                                                {
                                                    Code = RpcFaultCode.InvalidServiceId,
                                                    Message = faultMessage
                                                }
                                        }
                                };

                            // Note: ->EnqueueWorkItem() instead of ->Send(rpcWorkItem) so we skip Gateway forwarding
                            EnqueueWorkItem(rpcWorkItem);
                        }
                        else
                        {
                            OperationInvoker operationInvoker;

                            if (!serviceInvoker.OperationInvokers.TryGetValue(rpcItem.OperationId, out operationInvoker))
                            {
                                string faultMessage =
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Invalid OperationId: \"{0}\".",
                                        rpcItem.OperationId);

                                Tracing.Log.Rpc.TraceError("RpcConnection.DispatchDatagram - Error: {0}", faultMessage);

                                var rpcWorkItem =
                                    new RpcWorkItem
                                    {
                                        Connection = this,
                                        Request = rpcItem,
                                        ReplyStopwatch = receiveStopwatch,
                                        Reply =
                                            new RpcItem
                                            {
                                                MessageId = rpcItem.MessageId,
                                                ItemType = RpcItemType.Fault,
                                                Result =
                                                    new RpcFault
                                                    {
                                                        Code = RpcFaultCode.InvalidOperationId,
                                                        Message = faultMessage
                                                    }
                                            }
                                    };

                                // Note: ->EnqueueWorkItem() instead of ->Send(rpcWorkItem) so we skip Gateway forwarding
                                EnqueueWorkItem(rpcWorkItem);
                            }
                            else if (operationInvoker.ContinuationFunction == null)
                            {
                                // One-way operations are dispatched separately so they are unable to block
                                // processing of synchronous operations.  This means, however, that the 
                                // relative order of synchronous versus one-way operations is not guaranteed.

                                if (operationInvoker.IsOneWay)
                                {
                                    m_owner.m_oneWaydispatchThreadPool.Enqueue(
                                        new OneWayReceiveWorkItem
                                        {
                                            Connection = this,
                                            Request = rpcItem,
                                            ReplyStopwatch = receiveStopwatch,
                                            Invoker = operationInvoker,
                                            Target = serviceInvoker.Target
                                        });
                                }
                                else
                                {
                                    m_owner.m_dispatchThreadPool.Enqueue(
                                        new SynchronousReceiveWorkItem
                                        {
                                            Connection = this,
                                            Request = rpcItem,
                                            ReplyStopwatch = receiveStopwatch,
                                            Invoker = operationInvoker,
                                            Target = serviceInvoker.Target
                                        });
                                }
                            }
                            else
                            {
                                // Operations with a continuation function return tasks and go to
                                // the async pool. Their reply is queued when the task completes.
                                m_owner.m_asyncDispatchThreadPool.Enqueue(
                                    new AsyncReceiveWorkItem
                                    {
                                        Connection = this,
                                        Request = rpcItem,
                                        ReplyStopwatch = receiveStopwatch,
                                        Invoker = operationInvoker,
                                        Target = serviceInvoker.Target
                                    });
                            }
                        }
                    }
                    else
                    {
                        replyCount++;
                        ResultHandlerBase resultHandler;
                        // Removing the handler makes the first completion win. A reply for a
                        // timed-out or unknown id is only logged.
                        if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                        {
                            if (rpcItem.ItemType == RpcItemType.Fault)
                            {
                                if (!resultHandler.TrySetException(rpcItem, ConvertResultToException(rpcItem.Result)))
                                {
                                    Tracing.Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - TrySetException returned false for [MessageId={0}]", rpcItem.MessageId);
                                }
                            }
                            else
                            {
                                if (!resultHandler.TrySetResult(rpcItem))
                                {
                                    Tracing.Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - TrySetResult returned false for [MessageId={0}]", rpcItem.MessageId);
                                }
                            }

                            // Round-trip breakdown. Example: rtt 50 ms, MethodTime 10,
                            // DispatchTime 15 and SendTime 2 give proxyRTT 40, timeToDispatch 5
                            // and timeToTransit 40 - (5 + 2) = 33 ms.
                            var rtt = resultHandler.SendStopwatch.Elapsed;
                            var proxyRTT = rtt - rpcItem.MethodTime;
                            var timeToDispatch = rpcItem.DispatchTime - rpcItem.MethodTime;
                            var timeToTransit = proxyRTT - (timeToDispatch + resultHandler.SendTime);

                            m_owner.OnRpcRoundtrip(this, rpcItem.MessageId, resultHandler.Request.ServiceId, resultHandler.Request.OperationId, rtt, rpcItem.MethodTime, resultHandler.SendTime, timeToTransit, timeToDispatch, proxyRTT);
                        }
                        else
                        {
                            Tracing.Log.Rpc.TraceError("RpcConnection.DispatchDatagram - TryRemove returned false for [MessageId={0}]", rpcItem.MessageId);
                        }
                    }
                }

                var sb = ThreadStaticStringBuilder.Acquire("RpcConnection.DispatchDatagram - In: ", 512);

                PrettyPrintRequestsAndReplies(sb, requestCount, replyCount, receiveStream.Length, m_pendingAcks);
                Tracing.Log.Rpc.TraceVerbose(ThreadStaticStringBuilder.ReleaseToString(sb));
            }
            else if (secondShort == 0xFFFE)
            {
                // The work item takes ownership of the buffers, and BytesWorkItem cleans them up
                // after the receiver returns.
                receiveStream.IsSegmentsOwner = true;
                m_owner.m_bytesDispatchThreadPool.Enqueue(new BytesWorkItem { Connection = this, Bytes = receiveStream });
            }
            else
            {
                var targetStreams = m_targetStreams;
                if (targetStreams != null)
                {
                    try
                    {
                        // No lock here, so the snapshot may be stale. A removed stream shows up as
                        // a null slot or as an index past the end.
                        var targetStream = targetStreams[secondShort];

                        receiveStream.IsSegmentsOwner = true;

                        targetStream.BytesReceived(receiveStream);
                    }
                    catch (NullReferenceException)
                    {
                        // Rethrows only if the slot is filled now, meaning the exception came from
                        // inside BytesReceived rather than from a removed stream.
                        if (targetStreams[secondShort] != null) // Audit for race condition
                        {
                            throw;
                        }
                        Tracing.Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - Streaming id not found: {0}", secondShort);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        if (secondShort < targetStreams.Length) // Audit for race condition
                        {
                            throw;
                        }
                        Tracing.Log.Rpc.TraceWarning("RpcConnection.DispatchDatagram - Streaming idnot found: {0}", secondShort);
                    }
                }
            }
        }
        #endregion

        #region Disconnect
        /// <summary>
        /// Transport callback on disconnect. The owner's OnDisconnectingAsync runs first, with any
        /// failure logged, and then the shared teardown runs.
        /// </summary>
        async Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            try
            {
                await m_owner.OnDisconnectingAsync(this, reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", ex);
            }

            await InternalDisconnectedAsync(reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
        }

        /// <summary>
        /// Tears the connection down once: whoever swaps m_sendQueue to null does the work, and
        /// later calls return at once. This connection's pending calls are cancelled, or faulted
        /// with RpcDisconnectedException when an exception is given. Targets marked for disposal
        /// are disposed, a non-virtual transport is closed and the owner is notified. With reason
        /// OwnerStop, pending calls are left alone.
        /// </summary>
        internal async Task InternalDisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            if (exceptionCaught == null)
            {
                Tracing.Log.Rpc.TraceEntry("RpcConnection.InternalDisconnectedAsync - Reason: {0}", reason);
            }
            else
            {
                Tracing.Log.Rpc.TraceEntry("RpcConnection.InternalDisconnectedAsync - Reason: {0}, Caused by: {1}", reason, exceptionCaught.GetBaseException().Message);
            }

            try
            {
                // After this swap IsClosedOrClosing reports true. EnqueueWorkItem then throws
                // NullReferenceException, which the public senders report as
                // ObjectDisposedException.
                var sendQueue = m_sendQueue != null ? Interlocked.Exchange(ref m_sendQueue, null) : null;
                if (sendQueue == null)
                {
                    return;
                }

                RpcDisconnectedException disconnectedException = null;
                var resultHandlers = reason != DisconnectedReason.OwnerStop ? m_owner.m_resultHandlers : null;
                if (resultHandlers != null)
                {
                    if (exceptionCaught == null)
                    {
                        CancellAllCalls(resultHandlers);
                    }
                    else
                    {
                        disconnectedException = new RpcDisconnectedException("Disconnected.", reason, exceptionCaught);
                        FaultAllCalls(resultHandlers, disconnectedException);
                    }
                }

                try
                {
                    if (m_serviceInvokers != null)
                    {
                        foreach (var serviceInvoker in m_serviceInvokers.Values)
                        {
                            if (serviceInvoker.DisposeTarget)
                            {
                                var disposable = serviceInvoker.Target as IDisposable;
                                if (disposable != null)
                                {
                                    try
                                    {
                                        disposable.Dispose();
                                    }
                                    catch (Exception ex)
                                    {
                                        Tracing.Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - Disposing ServiceId: \"{0}\", Type: \"{1}\" failed.  Error: {2}", serviceInvoker.RpcService.ServiceId, serviceInvoker.Target.GetType().FullName, ex);
                                    }
                                }
                            }
                        }

                        // Set to null afterwards, so requests decoded after this fail instead of
                        // being dispatched.
                        m_serviceInvokers = null;
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - Error disposing service invokers: {0}", ex);
                }

                bool isVirtual = false;
                var transport = m_webSocketTransport;
                if (transport != null)
                {
                    isVirtual = transport.IsVirtual;
                    if (!isVirtual)
                    {
                        // Virtual transports are left open and in place. Only a real transport is
                        // taken with Exchange and closed.
                        transport = Interlocked.Exchange(ref m_webSocketTransport, null);
                        if (transport != null)
                        {
                            try
                            {
                                await transport.CloseAsync(reason, null).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                Tracing.Log.Rpc.TraceError("RpcConnection.InternalDisconnectedAsync - WebSocketTransport.CloseAsync failed. Error: {0}", ex);
                            }
                        }
                    }
                }

                if (!isVirtual)
                {
                    try
                    {
                        await m_owner.OnDisconnectedAsync(this, reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Tracing.Log.Rpc.TraceError("RpcConnection.Disconnected - OnDisconnected failed. Error: {0}", ex);
                    }
                }

                // A second pass catches calls registered while the close and the notification were
                // being awaited.
                if (resultHandlers != null)
                {
                    if (disconnectedException == null)
                    {
                        CancellAllCalls(resultHandlers);
                    }
                    else
                    {
                        FaultAllCalls(resultHandlers, disconnectedException);
                    }
                }
            }
            finally
            {
                Tracing.Log.Rpc.TraceExit("RpcConnection.InternalDisconnectedAsync");
            }
        }

        /// <summary>
        /// Adds the transport's sent byte count to the owner's total.
        /// </summary>
        void IDatagramHandler.AddBytesSent(long count)
        {
            Interlocked.Add(ref m_owner.m_transportBytesSent, count);
        }

        /// <summary>
        /// Cancels this connection's calls by filtering the owner-wide dictionary on Connection;
        /// handlers stay in the dictionary. Errors are only logged.
        /// </summary>
        private void CancellAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers)
        {
            try
            {
                foreach (var resultHandler in resultHandlers)
                {
                    if (object.ReferenceEquals(resultHandler.Value.Connection, this))
                    {
                        resultHandler.Value.TrySetCanceled();
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.CancellAllCalls - Error: {0}", ex);
            }
        }

        /// <summary>
        /// Same filter as CancellAllCalls, but each call is faulted with the given disconnect
        /// exception.
        /// </summary>
        private void FaultAllCalls(ConcurrentDictionary<string, ResultHandlerBase> resultHandlers, RpcDisconnectedException disconnectedException)
        {
            try
            {
                foreach (var resultHandler in resultHandlers)
                {
                    if (object.ReferenceEquals(resultHandler.Value.Connection, this))
                    {
                        resultHandler.Value.TrySetException(null, disconnectedException);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.FaultAllCalls - Error: {0}", ex);
            }
        }
        #endregion

        #region Connect Notifications
        /// <summary>
        /// Client-side connect notification. Each service target that implements IRpcClientService
        /// is told, and so is the bytes receiver if it implements IRpcClientBytesService. A failing
        /// callback is logged and does not stop the rest.
        /// </summary>
        internal void OnConnected(RpcClientConnectedEventArgs eventArgs)
        {
            try
            {
                if (m_serviceInvokers != null)
                {
                    foreach (var serviceInvoker in m_serviceInvokers.Values)
                    {
                        var clientService = serviceInvoker.Target as IRpcClientService;
                        if (clientService != null)
                        {
                            try
                            {
                                clientService.Connected(serviceInvoker.RpcService, eventArgs);
                            }
                            catch (Exception ex)
                            {
                                Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
                            }
                        }
                    }
                }

                if (m_bytesReceiver != null)
                {
                    var clientBytesService = m_bytesReceiver as IRpcClientBytesService;
                    if (clientBytesService != null)
                    {
                        try
                        {
                            clientBytesService.Connected(eventArgs);
                        }
                        catch (Exception ex)
                        {
                            Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
            }
        }

        /// <summary>
        /// Server-side counterpart, using IRpcServerService and IRpcServerBytesService.
        /// </summary>
        internal void OnConnecting(RpcServerConnectedEventArgs eventArgs)
        {
            try
            {
                if (m_serviceInvokers != null)
                {
                    foreach (var serviceInvoker in m_serviceInvokers.Values)
                    {
                        var serverService = serviceInvoker.Target as IRpcServerService;
                        if (serverService != null)
                        {
                            try
                            {
                                serverService.Connected(serviceInvoker.RpcService, eventArgs);
                            }
                            catch (Exception ex)
                            {
                                Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
                            }
                        }
                    }
                }

                if (m_bytesReceiver != null)
                {
                    var serverBytesService = m_bytesReceiver as IRpcServerBytesService;
                    if (serverBytesService != null)
                    {
                        try
                        {
                            serverBytesService.Connected(eventArgs);
                        }
                        catch (Exception ex)
                        {
                            Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.OnConnected - Error: {0}", ex);
            }
        }
        #endregion

        #region Dispatch Sub-Strategy
        /// <summary>
        /// Work item for one-way requests, run on the owner's one-way pool.
        /// </summary>
        private sealed class OneWayReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.OneWayDispatch(this);
            }
        }

        /// <summary>
        /// Runs the operation with the request as the ambient context. There is no reply, so
        /// failures are only logged.
        /// </summary>
        private void OneWayDispatch(RpcWorkItem rpcWorkItem)
        {
            RpcRequestContext.Set(rpcWorkItem);

            try
            {
                rpcWorkItem.Invoker.MethodInvoker(rpcWorkItem.Target, rpcWorkItem.Request.Args);

                RpcRequestContext.Clear();
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.OneWayDispatch - Error: {0}", ex);
            }
        }


        private sealed class SynchronousReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.SynchronousDispatch(this);
            }
        }

        /// <summary>
        /// Invokes the operation on a pool thread, turns its result or exception into a reply or a
        /// fault, and queues it for the send worker. MethodTime is the stopwatch difference around
        /// the call. Example: 12 ms elapsed before and 20 after give a MethodTime of 8 ms.
        /// </summary>
        private void SynchronousDispatch(RpcWorkItem rpcWorkItem)
        {
            var rpcRequest = rpcWorkItem.Request;

            RpcRequestContext.Set(rpcWorkItem);

            var elapsed = rpcWorkItem.ReplyStopwatch.Elapsed;

            try
            {
                rpcWorkItem.Reply =
                    new RpcItem
                    {
                        Result = rpcWorkItem.Invoker.MethodInvoker(rpcWorkItem.Target, rpcRequest.Args),
                        MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - elapsed,
                        MessageId = rpcRequest.MessageId,
                        ItemType = RpcItemType.Reply
                    };

                RpcRequestContext.Clear();
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.SynchronousDispatch - Error: {0}", ex);

                rpcWorkItem.Reply =
                    new RpcItem
                    {
                        MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - elapsed,
                        MessageId = rpcRequest.MessageId,
                        ItemType = RpcItemType.Fault,
                        Result = ConvertExceptionToResult(ex)
                    };

                RpcRequestContext.Clear();
            }

            // Note: ->EnqueueWorkItem() instead of ->Send(rpcWorkItem) so we skip Gateway forwarding
            EnqueueWorkItem(rpcWorkItem);
        }


        private sealed class AsyncReceiveWorkItem : RpcWorkItem, IDispatchThreadPoolTarget
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IDispatchThreadPoolTarget.Dispatch()
            {
                Connection.AsyncDispatch(this);
            }
        }

        /// <summary>
        /// The operation returns a Task. ContinuationFunction converts it to Task&lt;object&gt;,
        /// and a second continuation builds the reply; both run on the send pool's scheduler with
        /// ExecuteSynchronously. If the invoke itself throws, a fault reply is queued at once.
        /// MethodTime runs from the invoke until the task completed.
        /// </summary>
        private void AsyncDispatch(RpcWorkItem rpcWorkItem)
        {
            var rpcRequest = rpcWorkItem.Request;
            RpcRequestContext.Set(rpcWorkItem);

            var beginInvokeTime = rpcWorkItem.ReplyStopwatch.Elapsed;
            try
            {
                var operationInvoker = rpcWorkItem.Invoker;

                // The cast throws if the invoker returns something other than a Task, and the
                // catch below then sends a fault reply.
                var returnTask = (Task)operationInvoker.MethodInvoker(rpcWorkItem.Target, rpcRequest.Args);

                var taskScheduler = m_owner.m_sendQueueThreadPool.TaskScheduler;
                returnTask.ContinueWith(
                    operationInvoker.ContinuationFunction,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    taskScheduler).ContinueWith(
                        (Task<object> task) =>
                        {
                            RpcItem rpcReply = new RpcItem { MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime };
                            rpcReply.MessageId = rpcRequest.MessageId;

                            if (task.IsFaulted)
                            {
                                Tracing.Log.Rpc.TraceError("RpcConnection.AsyncDispatch - Error: {0}", task.Exception);
                                rpcReply.ItemType = RpcItemType.Fault;
                                // GetBaseException unwraps the AggregateException, so a
                                // FaultException<T> thrown by the operation keeps its detail.
                                rpcReply.Result = ConvertExceptionToResult(task.Exception.GetBaseException());
                            }
                            else
                            {
                                rpcReply.ItemType = RpcItemType.Reply;
                                rpcReply.Result = task.Result;
                            }

                            RpcRequestContext.Clear();

                            rpcWorkItem.Reply = rpcReply;

                            // Note: ->EnqueueWorkItem() instead of ->Publish(operationResult) so we skip Gateway forwarding
                            EnqueueWorkItem(rpcWorkItem);
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        taskScheduler);
            }
            catch (Exception ex)
            {
                Tracing.Log.Rpc.TraceError("RpcConnection.AsyncDispatch - Error: {0}", ex);
                rpcWorkItem.Reply = new RpcItem
                {
                    MethodTime = rpcWorkItem.ReplyStopwatch.Elapsed - beginInvokeTime,
                    MessageId = rpcRequest.MessageId,
                    ItemType = RpcItemType.Fault,
                    Result = ConvertExceptionToResult(ex)
                };

                RpcRequestContext.Clear();

                // Note: ->EnqueueWorkItem() instead of ->Send(rpcWorkItem) so we skip Gateway forwarding
                EnqueueWorkItem(rpcWorkItem);
            }
        }


        /// <summary>
        /// Delivers one raw byte frame to the connection's bytes receiver on the bytes pool, and
        /// always cleans up the buffers afterwards, since DispatchDatagram handed it ownership.
        /// </summary>
        internal sealed class BytesWorkItem : IDispatchThreadPoolTarget
        {
            public RpcConnection Connection;
            public ReceiveStream Bytes;
            public void Dispatch()
            {
                try
                {
                    Connection.m_bytesReceiver.BytesReceived(Connection, Bytes);
                }
                catch (Exception ex)
                {
                    Tracing.Log.Rpc.TraceError("BytesWorkItem.Dispatch - Error: {0}", ex);
                }
                finally
                {
                    Bytes.Cleanup();
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first, from the last service to the first, creates a target for
        /// each service without a shared target and records it by position. The second maps each
        /// sharing service to the target already created for the service its m_sharedTargetService
        /// names, through that service's m_serviceIndex. A duplicate ServiceId makes Dictionary.Add
        /// throw.
        /// </summary>
        private Dictionary<string, ServiceInvoker> CreateServiceInvokers(RpcService[] rpcServices, object acceptData, object acceptTag)
        {
            var invokers = new Dictionary<string, ServiceInvoker>(rpcServices.Length, StringComparer.Ordinal);
            var targets = new object[rpcServices.Length];

            for (int i = rpcServices.Length - 1; i >= 0; i--)
            {
                RpcService rpcService = rpcServices[i];

                if (rpcService.m_sharedTargetService == null)
                {
                    object target;
                    targets[i] = target = rpcService.GetTarget(this, acceptData, acceptTag);

                    invokers.Add(rpcService.ServiceId, new ServiceInvoker(rpcService, target, rpcService.DisposeTarget));
                }
            }

            // The second pass runs only when the first pass skipped some services, which are the
            // ones sharing a target.
            if (invokers.Count < rpcServices.Length)
            {
                for (int i = rpcServices.Length - 1; i >= 0; i--)
                {
                    RpcService rpcService = rpcServices[i];

                    if (rpcService.m_sharedTargetService != null)
                    {
                        object target = targets[rpcService.m_sharedTargetService.m_serviceIndex];

                        invokers.Add(rpcService.ServiceId, new ServiceInvoker(rpcService, target, rpcService.DisposeTarget));
                    }
                }
            }

            return invokers;
        }

        // Encode failures are correlated back to individual items: requests fail their pending call,
        // replies are replaced by a fault carrying the encode exception.
        private void HandleEncodeException(SendStream sendStream, RpcPacket rpcPacket, Exception exception)
        {
            using (Tracing.Log.Rpc.TraceEntryExit("RpcConnection.HandleEncodeException - Error: {0}", exception))
            {
                // A reusable one-item packet: each item is encoded alone into sendStream to find
                // which ones fail.
                var onlyItem = new RpcPacket { Items = new List<RpcItem> { null } };

                var validatedItems = new List<RpcItem>(rpcPacket.Items.Count);

                foreach (var rpcItem in rpcPacket.Items)
                {
                    try
                    {
                        onlyItem.Items[0] = rpcItem;

                        m_owner.m_encoder.Encode(sendStream, onlyItem);

                        validatedItems.Add(rpcItem);
                    }
                    catch (Exception ex)
                    {
                        // A failing request is removed from the pending calls, faulted with the
                        // encode error, and dropped from the batch.
                        if (rpcItem.ItemType == RpcItemType.Request)
                        {
                            ResultHandlerBase resultHandler;
                            if (m_owner.m_resultHandlers.TryRemove(rpcItem.MessageId, out resultHandler))
                            {
                                resultHandler.TrySetException(rpcItem, ex);
                            }
                        }
                        else
                        {
                            // A failing reply keeps its place but now carries an RpcFault of code
                            // Other with the exception text.
                            rpcItem.Result = new RpcFault { Code = RpcFaultCode.Other, Message = ex.ToString() };
                            validatedItems.Add(rpcItem);
                        }
                    }
                }

                // Items becomes null when nothing passed, and the send workers use that null to
                // skip the RPC frame.
                rpcPacket.Items = validatedItems.Count > 0 ? rpcPacket.Items : null;
            }
        }

        /// <summary>
        /// Salvages a packet that failed to decode, when the decoder implements
        /// IRpcDecoderRecovery. Each recovered item with no ItemType gets a fault reply queued back
        /// to the sender. For any other item, the local pending call with that MessageId is faulted
        /// with the decode exception. It always returns null, so the caller drops the packet.
        /// </summary>
        private RpcPacket HandleDecodeException(ReceiveStream receiveStream, Exception exception)
        {
            using (Tracing.Log.Rpc.TraceEntryExit("RpcConnection.HandleDecodeException - Error: {0}", exception))
            {
                IRpcDecoderRecovery recoverableDecoder;
                if ((recoverableDecoder = m_owner.m_decoder as IRpcDecoderRecovery) != null)
                {
                    IEnumerable<RpcDecoderRecoveryItem> recoveryResults;
                    try
                    {
                        recoveryResults = recoverableDecoder.Recover(receiveStream);
                    }
                    catch
                    {
                        recoveryResults = null;
                    }

                    if (recoveryResults != null)
                    {
                        // The same fault result object is shared by every reply sent during this
                        // recovery.
                        var faultResult = ConvertExceptionToResult(exception);
                        foreach (var item in recoveryResults)
                        {
                            var rpcRequest =
                                new RpcItem
                                {
                                    ItemType = RpcItemType.Request,
                                    MessageId = item.MessageId,
                                    ServiceId = item.ServiceId,
                                    OperationId = item.OperationId
                                };

                            if (item.ItemType == null)
                            {
                                var rpcWorkItem =
                                    new RpcWorkItem
                                    {
                                        Connection = this,
                                        Request = rpcRequest,
                                        ReplyStopwatch = Stopwatch.StartNew(),
                                        Reply =
                                            new RpcItem
                                            {
                                                MessageId = item.MessageId,
                                                ItemType = RpcItemType.Fault,
                                                Result = faultResult
                                            }
                                    };

                                // Note: ->EnqueueWorkItem() instead of ->Send(rpcWorkItem) so we skip Gateway forwarding
                                EnqueueWorkItem(rpcWorkItem);
                            }
                            else
                            {
                                ResultHandlerBase resultHandler;
                                if (m_owner.m_resultHandlers.TryRemove(item.MessageId, out resultHandler))
                                {
                                    resultHandler.TrySetException(rpcRequest, exception);
                                }
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Appends a summary such as "2 REQUESTS, 1 Reply (345 bytes)  [InCall=5, PA=3]", followed
        /// by the owner's thread-pool state. PA is left out when pendingAcks is negative, which is
        /// the case with flow control off.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void PrettyPrintRequestsAndReplies(StringBuilder sb, int requests, int replies, long bytes, int pendingAcks)
        {
            if (requests > 0)
            {
                if (requests == 1)
                {
                    sb.Append("1 Request");
                }
                else
                {
                    sb.Append(requests.ToString(CultureInfo.InvariantCulture));
                    sb.Append(" REQUESTS");
                }
            }

            if (replies > 0)
            {
                if (requests != 0)
                {
                    sb.Append(", ");
                }

                if (replies == 1)
                {
                    sb.Append("1 Reply");
                }
                else
                {
                    sb.Append(replies.ToString(CultureInfo.InvariantCulture));
                    sb.Append(" REPLIES");
                }
            }

            sb
            .Append(" (")
            .Append(bytes.ToString(CultureInfo.InvariantCulture))
            .Append(" bytes)  [InCall=")
            .Append(m_owner.m_resultHandlers.Count.ToString(CultureInfo.InvariantCulture));

            if (pendingAcks >= 0)
            {
                sb
                .Append(", PA=")
                .Append(pendingAcks.ToString(CultureInfo.InvariantCulture));
            }

            sb.Append("]");

            m_owner.PrettyPrintThreadPools(sb);
        }

        /// <summary>
        /// Maps an exception to a reply Result. A FaultException&lt;T&gt; sends its Detail object
        /// itself, any other FaultException becomes an ApplicationFault with its message, and
        /// everything else becomes an RpcFault of code Other with the full exception text.
        /// </summary>
        private static object ConvertExceptionToResult(Exception exception)
        {
            var faultException = exception as FaultException;
            if (faultException == null)
            {
                return
                    new RpcFault
                    {
                        Code = RpcFaultCode.Other,
                        Message = exception.ToString()
                    };
            }

            try
            {
                var faultType = faultException.GetType();
                if (faultType.IsGenericType && faultType.GetGenericTypeDefinition() == typeof(FaultException<>))
                {
                    // Detail is read through reflection because T is not known at compile time. If
                    // this fails, the plain ApplicationFault below is used.
                    return faultType.GetMethod(@"get_Detail", BindingFlags.Instance | BindingFlags.Public).Invoke(faultException, null);
                }
            }
            catch
            {
            }

            return
                new RpcFault
                {
                    Code = RpcFaultCode.ApplicationFault,
                    Message = faultException.Message
                };
        }

        /// <summary>
        /// Inverse of ConvertExceptionToResult on the calling side. A non-RpcFault result is
        /// rebuilt as a FaultException&lt;T&gt; of its own type, and the two invalid-id codes
        /// become their specific exceptions. ApplicationFault becomes a FaultException with a
        /// Sender code. Any other code, or a null result, becomes an RpcForwardedException.
        /// </summary>
        private static Exception ConvertResultToException(object result)
        {
            if (result == null)
            {
                return new RpcForwardedException("Null fault received.");
            }

            var rpcFault = result as RpcFault;
            if (rpcFault == null)
            {
                try
                {
                    return (Exception)Activator.CreateInstance(typeof(FaultException<>).MakeGenericType(result.GetType()), new object[] { result });
                }
                catch
                {
                    return new RpcForwardedException("Unable to recreate the application fault received.");
                }
            }

            if (rpcFault.Code == RpcFaultCode.InvalidOperationId)
            {
                return new RpcOperationIdNotFoundException(rpcFault.Message != null ? rpcFault.Message : RpcFaultCode.InvalidOperationId.ToString());
            }

            if (rpcFault.Code == RpcFaultCode.InvalidServiceId)
            {
                return new RpcServiceIdNotFoundException(rpcFault.Message != null ? rpcFault.Message : RpcFaultCode.InvalidServiceId.ToString());
            }

            if (rpcFault.Code == RpcFaultCode.ApplicationFault)
            {
                return
                        new FaultException(
                            new FaultReason(string.IsNullOrWhiteSpace(rpcFault.Message) ? "Fault reply of type FaultResultType.ApplicationFault has no message." : rpcFault.Message),
                            new FaultCode("Sender"),
                            null);
            }

            return new RpcForwardedException(rpcFault.Message);
        }
        #endregion
    }
}
