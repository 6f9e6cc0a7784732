namespace Obrotro.Networking.WebSocket.Hub
{
   using System;
   using System.Collections.Concurrent;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.Globalization;
   using System.Linq;
   using System.Net;
   using System.Net.NetworkInformation;
   using System.Runtime.CompilerServices;
   using System.Threading;
   using System.Threading.Tasks;
   using Obrotro.Networking.WebSocket.Core;
   using Obrotro.Networking.WebSocket.Rpc;
   using Obrotro.Networking.WebSocket.Tracing;
   using Obrotro.Diagnostics.Tracing;

   /// <summary>
   /// Client side of the Hub. One RpcClient carries the websocket connections to hub servers, keyed
   /// by the remote HostId. A SequencedTimer drives every connect and reconnect run. Connection
   /// events, network changes and server notices only schedule that timer. Instances are shared per
   /// type and instance name through a weak registry and are reference counted.
   /// </summary>
   public class RpcHubClient : IDisposable
   {
      /// <summary>
      /// Snapshot array of the values in m_connectionsByHostId. It is rebuilt and swapped in with
      /// Interlocked.Exchange after every change, so readers can index it without a lock. Readers
      /// must copy the field to a local once and use only that copy, because the field may point at
      /// a new array between two reads.
      /// </summary>
      internal RpcHubConnection[] m_connections = new RpcHubConnection[0];
      /// <summary>
      /// Keyed by HostId with ordinal comparison, so host IDs that differ only in case are separate
      /// entries. Writers lock on this dictionary itself, so that a change and the rebuild of
      /// m_connections happen as one step.
      /// </summary>
      internal readonly ConcurrentDictionary<string, RpcHubConnection> m_connectionsByHostId;
      /// <summary>
      /// Bumped inside the m_connectionsByHostId lock on each add or remove of a physical
      /// connection. It is handed to the connected and disconnected events so handlers can order
      /// notifications.
      /// </summary>
      internal long m_connectionsRevision;
      /// <summary>
      /// Shared round-robin counter. It is allowed to overflow, because readers cast it to uint
      /// before taking the modulo.
      /// </summary>
      private int m_slot;
      private readonly string m_instanceName;
      /// <summary>
      /// Starts at 1 for the reference held by whoever created the instance. GetInstance adds one
      /// for each further caller, and Dispose tears down only when the count reaches zero.
      /// </summary>
      private int m_refCount = 1;
      protected readonly string m_tcms;
      internal RpcOptions m_rpcOptions;
      protected const string HostIdHeaderKey = "X-RpcHub-HostId";
      protected const string GatewayClientHeaderKey = "X-RpcHub-GatewayClient";
      protected const string ConnectSequenceHeaderKey = "X-RpcHub-ConnectSequence";
      protected const string ConnectTimeHeaderKey = "X-RpcHub-ConnectTime";
      internal const string RpcHubClientServiceId = "*IRpcHubClient";
      internal const string RpcHubServerServiceId = "*IRpcHubServer";
      internal const string RpcInterGatewayServiceId = "*IRpcInterGateway";
      internal const string RpcGatewayClientServiceId = "*IRpcGatewayClient";
      internal const string RpcGatewayServerServiceId = "*IRpcGatewayServer";
      internal const string GatewayClientPropertyName = "*GatewayClient";
      internal SequencedTimer m_sequencedTimer;
      private bool m_lastRunHadFailures;
      /// <summary>
      /// Keyed by the assembly-qualified type name, then ", InstanceName=", then the name, compared
      /// case-insensitively. Weak references let an unreferenced instance be collected. Every
      /// access takes a lock on this dictionary.
      /// </summary>
      private static Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.OrdinalIgnoreCase);
      internal RpcClient m_rpcClient;
      protected RpcHubGetUrisToConnectTo m_getUrisToConnectToAsync;
      private IReadOnlyDictionary<string, Uri> m_serversList;
      /// <summary>
      /// Revision of m_serversList currently held. 0 means none, which is also the value sent to
      /// ask a server for a full list.
      /// </summary>
      private long m_serversListRevisionNumber;
      /// <summary>
      /// Highest revision known to exist, learned from server notices or received lists. While
      /// m_serversListRevisionNumber is below it, timer runs check the existing connections to
      /// fetch the list.
      /// </summary>
      private long m_serversListRevisionNumberToFetch;
      private bool m_isGatewayClient;
      private IWebProxy m_defaultWebProxy;
      private RpcHubClientOptions m_options;
      internal readonly object ThisLock = new object();
      internal readonly TimeSpan TimeSpanOneSecond = TimeSpan.FromSeconds(1);
      internal readonly TimeSpan TimeSpanTenSecond = TimeSpan.FromSeconds(10);
      /// <summary>
      /// -1 so that the first IncrementConnectSequence returns 0. IncomingConnectionIsNewer treats
      /// 0 as the first connection after a restart.
      /// </summary>
      private int m_connectSequence = -1;

      // All the Rpc interfaces in Hub are implemented on this object
      private sealed class RpcHubClientTarget : IRpcClientService, IRpcHubClient, IRpcHub, IRpcGatewayClient
      {
         /// <summary>
         /// Filled by Connected before any call on this target is dispatched. The operations below
         /// dereference both fields without checks.
         /// </summary>
         private RpcHubClient m_rpcHubOwner;
         private RpcHubConnection m_rpcHubConnection;

         /// <summary>
         /// Owner.Tag is the RpcHubClient set in StartClientAsync. Connection.Tag is the
         /// RpcHubConnection set in RpcClient_ClientConnectingAsync, or in UpdateVirtualConnections
         /// for virtual ones. Both tags must be set before this runs.
         /// </summary>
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

            m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
         {
            // Always returns Ok... The owning RpcClient will capture Reset cases
            return Task.FromResult(new RpcHubCheckConnectionReply() { Status = RpcHubCheckConnectionStatus.Ok });
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties)
         {
            // The continuation reads t.Result, so a faulted handler reaches the remote caller as
            // an AggregateException. With no handler attached the result is null, and the reply
            // carries a null dictionary.
            return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (Obrotro.Networking.WebSocket.Core.DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith<Properties>((t)=>
            {
               return new Properties() { Dictionary = (Dictionary<string, object>)t.Result };
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties)
         {
            return m_rpcHubOwner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, (Obrotro.Networking.WebSocket.Core.DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith<Properties>((t) =>
            {
               return new Properties() { Dictionary = (Dictionary<string, object>)t.Result };
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcHub.SendPropertiesOneWay(Properties properties)
         {
            // Runs the handlers on the thread pool so they do not hold the dispatch thread. Nobody
            // observes this task, so errors are logged inside OnPropertiesReceivedOneWayAsync.
            Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (Obrotro.Networking.WebSocket.Core.DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget));
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcHub.MulticastPropertiesOneWay(Properties properties)
         {
            Task.Run(() => m_rpcHubOwner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, (Obrotro.Networking.WebSocket.Core.DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast));
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task<RpcHubRefreshServersListReply> IRpcHubClient.RefreshServersListAsync(RpcHubRefreshServersListRequest request)
         {
            // The reply carries the revision this client holds at that moment, not the new one.
            // The fetch itself happens later, on a timer run.
            return m_rpcHubOwner.OnRefreshServersListAsync(m_rpcHubConnection, request.NewRevisionNumber, request.Delay).ContinueWith<RpcHubRefreshServersListReply>((t) =>
            {
               return new RpcHubRefreshServersListReply() { CurrentRevisionNumber = t.Result };
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         Task IRpcHubClient.PreDisconnectAsync(Properties properties)
         {
            return m_rpcHubOwner.OnClientPreDisconnectAsync(m_rpcHubConnection, (Obrotro.Networking.WebSocket.Core.DynamicProperties)properties.Dictionary);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request)
         {
            // Always passes the client's own RpcClient with isClient true, so virtual connections
            // on this side are built as client connections.
            m_rpcHubOwner.UpdateVirtualConnections(m_rpcHubOwner.m_rpcClient, isClient: true, gatewayHubConnection: m_rpcHubConnection, request: request);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request)
         {
            m_rpcHubOwner.GatewayForwardFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
         }

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcGatewayClient.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
         {
            m_rpcHubOwner.GatewayDispatchFailed(m_rpcHubOwner.m_rpcClient, m_rpcHubConnection, request);
         }
      }

      /// <summary>
      /// Routes raw bytes messages to OnBytesReceived. Its tags are captured in Connected, the same
      /// way as in RpcHubClientTarget.
      /// </summary>
      private sealed class RpcHubBytesTarget : IRpcBytesReceiver, IRpcClientBytesService
      {
         private RpcHubClient m_rpcHubOwner;
         private RpcHubConnection m_rpcHubConnection;

         void IRpcClientBytesService.Connected(RpcClientConnectedEventArgs eventArgs)
         {
            if (eventArgs == null)
            {
               throw new ArgumentNullException("eventArgs");
            }

            m_rpcHubOwner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }


         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, System.IO.Stream stream)
         {
            m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
         }
      }

      // Partial implementation of the Rpc owner for use by the client
      internal class InternalRpcClient : RpcClient
      {
         /// <summary>
         /// Forwards the RpcClient lifecycle callbacks to the owning RpcHubClient.
         /// </summary>
         protected RpcHubClient m_rpcHubClient;

         public InternalRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions)
            : base(rpcOptions)
         {
            m_rpcHubClient = rpcHubClient;
         }

         /// <summary>
         /// The wrapped args are stored in AcceptTag so RpcClient_ClientConnectingAsync can pass
         /// the same object on to the connected event. That object includes any changes made by
         /// ClientConnectionAcceptedAsync handlers.
         /// </summary>
         protected override Task OnClientConnectionAcceptedAsync(RpcClientConnectionAcceptedEventArgs eventArgs)
         {
            RpcHubClientConnectionAcceptedEventArgs realEventArgs = new RpcHubClientConnectionAcceptedEventArgs(eventArgs);
            eventArgs.AcceptTag = realEventArgs;
            return m_rpcHubClient.OnClientConnectionAcceptedAsync(realEventArgs);
         }

         protected override Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
         {
            return m_rpcHubClient.RpcClient_ClientConnectingAsync(eventArgs);
         }

         protected override Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
         {
            return m_rpcHubClient.RpcClient_ClientDisconnectedAsync(eventArgs);
         }

         protected internal override void OnRpcRoundtrip(RpcConnection rpcConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
         {
            m_rpcHubClient.OnRpcRoundtrip((RpcHubConnection)rpcConnection.Tag, messageId, serviceId, operationId, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
         }
      }

      private sealed class GatewayRpcClient : InternalRpcClient
      {
         public GatewayRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions) : base(rpcHubClient, rpcOptions)
         {
         }
      }

      /// <summary>
      /// Gets the instance name of the Hub instance.
      /// </summary>
      public string InstanceName
      {
         get
         {
            return m_instanceName;
         }
      }

      /// <summary>
      /// Gets the options for this Hub instance.
      /// </summary>
      public RpcOptions RpcOptions
      {
         get
         {
            return m_rpcOptions;
         }
      }

      /// <summary>
      /// Gets or sets an object associated with this instance.
      /// </summary>
      public object Tag { get; set; }

      /// <summary>
      /// Gets the available connections.
      /// </summary>
      public IReadOnlyDictionary<string, RpcHubConnection> Connections { get; private set; }

      /// <summary>
      /// Raised when bytes are received on any connection.
      /// </summary>
      public event EventHandler<RpcHubBytesReceivedEventArgs> BytesReceived;

      /// <summary>
      /// Raised before connecting to a Hub server.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientConnectingEventArgs> ClientConnectingAsync;

      /// <summary>
      /// Raised when connecting to a Hub server fails.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientConnectingFailedEventArgs> ClientConnectingFailedAsync;

      /// <summary>
      /// Raised when the connection to the the Hub server is established (websocket handshake complete) but before calling Connected RPC call.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;

      /// <summary>
      /// Raised when connected to a Hub server.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientConnectedEventArgs> ClientConnectedAsync;

      /// <summary>
      /// Raised when a connection is lost.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientDisconnectedEventArgs> ClientDisconnectedAsync;

      /// <summary>
      /// Raised when properties are received.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs> ClientPropertiesReceivedAsync;

      /// <summary>
      /// Raised when this client receives notification that the server is about to disconnect.
      /// </summary>
      public event AsyncEventHandler<RpcHubClientPreDisconnectEventArgs> ClientPreDisconnectAsync;

      /// <summary>
      /// Raised when a new list of known servers is received.
      /// Applies only to Hub clients (ignored on Hub servers)
      /// </summary>
      public event AsyncEventHandler<RpcHubServersListReceivedEventArgs> ServersListReceivedAsync;

      /// <summary>
      /// Gets the host ID for this host.
      /// </summary>
      public string HostId { get; internal set; }

      /// <summary>
      /// Gets whether this client is intended to be a Hub Gateway client.
      /// </summary>
      public bool IsGatewayClient
      {
         get
         {
            return m_isGatewayClient;
         }
      }

      /// <summary>
      /// Raised when virtual connections are added as a result of this gateway connecting to a gateway server.
      /// </summary>
      public event EventHandler<RpcHubVirtualConnectionsAddedEventArgs> VirtualConnectionsAdded;

      /// <summary>
      /// Raised when virtual connections are removed as a result of this gateway connecting to a gateway server or the client being disconnected from the gateway server.
      /// </summary>
      public event EventHandler<RpcHubVirtualConnectionsRemovedEventArgs> VirtualConnectionsRemoved;

      /// <summary>
      /// Gets the proxy to be used by default.
      /// </summary>
      public IWebProxy DefaultWebProxy
      {
         get
         {
            return m_defaultWebProxy;
         }
      }

      /// <summary>
      /// Fed by CheckExistingConnectionsAsync with the ConnectedClients count of each reply. It
      /// keeps the last 10 samples.
      /// </summary>
      private MovingAverage m_connectedClients = new MovingAverage(maxSize: 10);
      public int AverageConnectedClients { get { return m_connectedClients.Average; } }

      /// <summary>
      /// MovingAverage class. Maintains numbers recorded in a circular buffer and keeps a sum
      /// off all the recorded numbers.
      /// </summary>
      private struct MovingAverage
      {
         /// <summary>
         /// Mutable struct. It must stay in a non-readonly field and be called in place; a copy
         /// would make Record change the copy only.
         /// </summary>
         private readonly int[] m_data;
         private int m_tail;
         private int m_size;
         private int m_total;

         /// <summary>
         /// Constructor takes a maximum buffer size.
         /// </summary>
         /// <param name="maxSize">The maximum size of the buffer to maintain, must be positive.</param>
         public MovingAverage(int maxSize)
         {
            // m_size starts at 1 rather than 0, so before any sample Average divides by 1 and
            // returns 0. m_tail at -1 marks that nothing has been recorded yet.
            m_data = new int[maxSize];
            m_tail = -1;
            m_size = 1;
            m_total = 0;
         }

         /// <summary>
         /// Record a new number.
         /// </summary>
         /// <param name="value">The value to add to the series.</param>
         public void Record(int value)
         {
            lock (m_data)
            {
               // Fill phase. The first sample only moves m_tail to 0, because m_size already
               // counts it; later samples also grow m_size. Example with maxSize 10: after
               // recording 4, 6 and 8, m_size is 3, m_tail is 2 and m_total is 18, so Average is
               // 6.
               if (m_size < m_data.Length)
               {
                  if (m_tail >= 0)
                  {
                     m_size++;
                  }
                  m_tail++;
               }
               else
               {
                  // Full buffer. m_tail steps onto the oldest sample, whose value leaves the
                  // running total before the new value overwrites it. Example: 10 samples summing
                  // 100, with 10 as the oldest; recording 30 gives a total of 120 and an Average
                  // of 12.
                  m_tail = (m_tail + 1) % m_size;
                  m_total -= m_data[m_tail];
               }
               m_total += value;
               m_data[m_tail] = value;
            }
         }

         /// <summary>
         /// Gets the current moving average.
         /// </summary>
         public int Average 
         { 
            get
            {
               lock (m_data)
               {
                  // Integer division truncates, e.g. a total of 7 over 2 samples gives 3.
                  return m_total / m_size;
               }
            }
         }
      }


      /// <summary>
      /// Gets a shared instance of RpcHubClient or creates one if it doesn't already exists.
      /// </summary>
      /// <param name="instanceName">An optional instance name to avoid shared instance sharing. Use Name and InstanceName to access the instance factory.</param>
      /// <returns>An instance of RpcHubClient</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static RpcHubClient GetClientInstance(string instanceName = "")
      {
         // An empty name is a valid instance name. Each call that returns an existing instance
         // adds a reference, so every call must be paired with one Dispose.
         return GetInstance(instanceName, () => new RpcHubClient(instanceName));
      }

      /// <summary>
      /// Protected so that instances come from GetInstance and get registered.
      /// </summary>
      protected RpcHubClient(string instanceName)
      {
         m_instanceName = instanceName;
         // Trace context prefix passed to every log entry of this instance.
         m_tcms = "InstanceName=\"" + instanceName + "\"";

         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 194, ".ctor", @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Ctor"))
         {
            m_rpcOptions = new RpcOptions();

            // Connections wraps this same dictionary, so it reflects changes live rather than
            // being a snapshot.
            m_connectionsByHostId = new ConcurrentDictionary<string, RpcHubConnection>(StringComparer.Ordinal);

            // expose the connections as a read-only collection
            Connections = new ReadOnlyDictionary<string, RpcHubConnection>(m_connectionsByHostId);

            // Add services for this client and for servers
            AddProxies(new RpcProxy<IRpcHubServer>() { m_serviceId = RpcHubServerServiceId });
            // Only the generic client and server services are registered here.
            // StartGatewayClientAsync adds the gateway service before StartClientAsync creates the
            // RpcClient from m_rpcOptions.
            AddServices(new RpcService<IRpcHubClient, RpcHubClientTarget>() { m_serviceId = RpcHubClientServiceId });

            // For handling Bytes messages from peers
            m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
         }
      }

      public override string ToString()
      {
         return ThreadStaticStringBuilder.Acquire().
            Append("InstanceName=\"").
            Append(m_instanceName).
            Append("\", RefCount=").Append(m_refCount.ToString(CultureInfo.InvariantCulture)).
            Append(", Connections=").Append(m_connections.Length).
            ReleaseToString();
      }

      /// <summary>
      /// Setup this client for a Hub client.
      /// </summary>
      /// <param name="hostId">The host ID string for this host. All hosts that want to communicate using Hub must have a unique ID.</param>
      /// <param name="getUrisToConnectToAsync">A delegate called to collect a list of one or more in the form of "Host:Port" to connect to.</param>
      /// <param name="options">The options to use when connecting.</param>
      /// <param name="waitForFirstRun">Whether to wait for the first run before returning.</param>
      /// <returns>An awaitable task.</returns>
      public Task StartClientAsync(string hostId, Func<Task<IEnumerable<Uri>>> getUrisToConnectToAsync, RpcHubClientOptions options, bool waitForFirstRun = true)
      {
         // Adapts a plain URI list. Each URI becomes an RpcHubUriInfo with no HostId and no
         // properties, so the timer matches connected hosts by Uri.Host. The timer args given to
         // the delegate are ignored. A faulted source task rethrows from t.Result inside the
         // continuation.
         return StartClientAsync(hostId,
            (e) => getUrisToConnectToAsync.Invoke().ContinueWith(t => t.Result.Select(uri => new RpcHubUriInfo() { Uri = uri }), TaskScheduler.Default),
            options, waitForFirstRun);
      }

      /// <summary>
      /// Setup this client for a Hub client.
      /// </summary>
      /// <param name="hostId">The host ID string for this host. All hosts that want to communicate using Hub must have a unique ID.</param>
      /// <param name="getUrisToConnectToAsync">A delegate called to collect a list of one or more in the form of "Host:Port" to connect to.</param>
      /// <param name="options">The options to use when connecting.</param>
      /// <param name="waitForFirstRun">Whether to wait for the first run before returning.</param>
      /// <returns>An awaitable task.</returns>
      public virtual async Task StartClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options, bool waitForFirstRun = true)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 271, nameof(StartClientAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.StartClientAsync"))
         {
            if (hostId == null)
            {
               throw new ArgumentNullException(nameof(hostId));
            }
            if (getUrisToConnectToAsync == null)
            {
               throw new ArgumentNullException(nameof(getUrisToConnectToAsync));
            }
            if (options == null)
            {
               throw new ArgumentNullException(nameof(options));
            }

            // HostId and Options may be set only once. Repeating the call with the same host ID
            // and the same options object passes these checks; any other value throws.
            lock (ThisLock)
            {
               if ((HostId != null) && (HostId != hostId))
               {
                  throw new InvalidOperationException("Already started.");
               }

               HostId = hostId;

               if ((Options != null) && (Options != options))
               {
                  throw new InvalidOperationException("Already started.");
               }
               Options = options;
            }

            m_getUrisToConnectToAsync = getUrisToConnectToAsync;

            // A WebProxy with no address sends requests directly, bypassing the system default
            // proxy. When UseDefaultWebProxy is set, the field stays null and ConnectOptions.Proxy
            // receives null.
            if (!m_options.UseDefaultWebProxy)
            {
               m_defaultWebProxy = new WebProxy();
            }

            // Must follow the Options assignment, because CreateInternalRpcClient and the settings
            // below read m_options and m_isGatewayClient. Tag = this is what
            // RpcHubClientTarget.Connected reads back as Owner.Tag.
            m_rpcClient = CreateInternalRpcClient();
            m_rpcClient.SendTimeout = m_options.SendTimeout;
            m_rpcClient.Tag = this;
            m_rpcClient.KeepAliveInterval = m_options.KeepAliveInterval;
            m_rpcClient.RestartedAsync += RpcClient_RestartedAsync;

            // BeforeStartAsync finalises m_rpcOptions (thread pools, encoders). It must finish
            // before the first connect, which the timer below triggers.
            await BeforeStartAsync().ConfigureAwait(false);

            // Created only after m_rpcClient exists, because its dispatch connects through
            // m_rpcClient. Without a configured sequencer, a FibonacciIntervalSequencer supplies
            // the intervals.
            m_sequencedTimer = new SequencedTimer(m_options.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
            m_sequencedTimer.DispatchAsync += SequencedTimer_DispatchAsync;
            Log.Hub.TraceInformation(new TC(m_tcms, 307, nameof(StartClientAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.StartClientAsync - Scheduling timer run...");
            // Schedules an immediate first run. The returned task completes when that run is done.
            Task firstRun = m_sequencedTimer.ScheduleInAsync(waitForInitialRun: true, delay: TimeSpan.Zero, run: true);

            // Only cancellation is swallowed here; any other exception from awaiting the first run
            // propagates to the caller.
            if (waitForFirstRun)
            {
               try
               {
                  await firstRun.ConfigureAwait(false);
               }
               catch (TaskCanceledException)
               { }
            }

            // Removed again in Dispose(bool); a static event subscription would otherwise keep
            // this instance reachable.
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
         }
      }

      public virtual async Task StartGatewayClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectToAsync, RpcHubClientOptions options)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 336, nameof(StartGatewayClientAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.StartGatewayClientAsync"))
         {
            // Must be set before StartClientAsync, so CreateInternalRpcClient builds a
            // GatewayRpcClient and every connect sends the gateway header.
            m_isGatewayClient = true;
            // These changes are made on the caller's options object, so the caller still sees them
            // afterwards.
            if (!options.BytesEnabled)
            {
               options.BytesEnabled = true;
               Log.Hub.TraceWarning(new TC(m_tcms, 343, nameof(StartGatewayClientAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.StartGatewayClientAsync - Coerced BytesEnabled = True because it's for Gateway client functionality.");
            }

            // With exactly 1, the timer takes the serial path and stops after the first successful
            // connect. The servers-list refresh rules that require 0 then do not apply.
            if (options.MaxBaseUrisToConnectTo != 1)
            {
               Log.Hub.TraceWarning(new TC(m_tcms, 348, nameof(StartGatewayClientAsync), @"Library\Hub\RpcHubClient.cs"), "Changing m_options.MaxBaseUrisToConnectTo to 1");
               options.MaxBaseUrisToConnectTo = 1;
            }

            // Registered before StartClientAsync so the gateway client service is in m_rpcOptions
            // when the RpcClient is created from it.
            AddServices(new RpcService<IRpcGatewayClient>(RpcHubClientServiceId) { m_serviceId = RpcGatewayClientServiceId, });
            await StartClientAsync(hostId, getUrisToConnectToAsync, options, waitForFirstRun: true).ConfigureAwait(false);
         }
      }

      public void AddServices(params RpcService[] services)
      {
         m_rpcOptions.AddServices(services);
      }

      public void AddProxies(params RpcProxy[] proxies)
      {
         m_rpcOptions.AddProxies(proxies);
      }

      public void AddEncoderKnownTypes(params Type[] knownTypes)
      {
         m_rpcOptions.AddEncoderKnownTypes(knownTypes);
      }

      public void AddDecoderKnownTypes(params Type[] knownTypes)
      {
         m_rpcOptions.AddDecoderKnownTypes(knownTypes);
      }

      /// <summary>
      /// Gets all the channels for this generic proxy service id on every connection.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel on every connection.</typeparam>
      /// <returns>An IEnumerable of channels for TContract on every connection to this host.</returns>
      public IEnumerable<TContract> GetAllChannels<TContract>() where TContract : class
      {
         // m_connections is read when this method is called. Enumerating the result later still
         // walks that snapshot, not the current connections.
         return m_connections.Select((connection) => connection.GetChannel<TContract>());
      }

      /// <summary>
      /// Gets all the channels for ServiceId on every connection.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel on every connection.</param>
      /// <returns>An IEnumerable of channels for ServiceId on every connection to this host.</returns>
      public IEnumerable<TContract> GetAllChannels<TContract>(string serviceId) where TContract : class
      {
         return m_connections.Select((connection) => connection.GetChannel<TContract>(serviceId));
      }


      /// <summary>
      /// Gets all the channels for this generic proxy service id on every connection.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel on every connection.</typeparam>
      /// <returns>An IEnumerable of channels for TContract on every connection to this host.</returns>
      public IEnumerable<Tuple<TContract, RpcHubConnection>> GetAllChannelsEx<TContract>() where TContract : class
      {
         return m_connections.Select((connection) => new Tuple<TContract, RpcHubConnection>(connection.GetChannel<TContract>(), connection));
      }

      /// <summary>
      /// Gets all the channels for ServiceId on every connection.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel on every connection.</param>
      /// <returns>An IEnumerable of channels for ServiceId on every connection to this host.</returns>
      public IEnumerable<Tuple<TContract, RpcHubConnection>> GetAllChannelsEx<TContract>(string serviceId) where TContract : class
      {
         return m_connections.Select((connection) => new Tuple<TContract, RpcHubConnection>(connection.GetChannel<TContract>(serviceId), connection));
      }


      /// <summary>
      /// Gets a channel corresponding to the host ID for this generic proxy service id.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <returns>A channel for TContract on the specified host</returns>
      /// <exception cref="KeyNotFoundException">Thrown when there's no connection with a host ID corresponding to <paramref name="hostId"/></exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string hostId) where TContract : class
      {
         RpcHubConnection rpcHubConnection;
         // A null hostId makes ConcurrentDictionary.TryGetValue throw ArgumentNullException. The
         // TryGet variants below behave the same way.
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }

         throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for HostId: \"{0}\".", hostId));
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for ServiceId
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <returns>A channel for ServiceId on the specified host</returns>
      /// <exception cref="KeyNotFoundException">Thrown when there's no connection with a host ID corresponding to <paramref name="hostId"/></exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
      {
         RpcHubConnection rpcHubConnection;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }

         throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for ServiceId: \"{0}\", HostId: \"{1}\".", serviceId, hostId));
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for this generic proxy service id.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for TContract on the specified host</returns>
      /// <exception cref="KeyNotFoundException">Thrown when there's no connection with a host ID corresponding to <paramref name="hostId"/></exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection rpcHubConnectionLocal;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnectionLocal))
         {
            rpcHubConnection = rpcHubConnectionLocal;
            return rpcHubConnectionLocal.Connection.GetProxy<TContract>();
         }

         rpcHubConnection = null;
         throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for HostId: \"{0}\".", hostId));
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for ServiceId
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for ServiceId on the specified host</returns>
      /// <exception cref="KeyNotFoundException">Thrown when there's no connection with a host ID corresponding to <paramref name="hostId"/></exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection rpcHubConnectionLocal;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnectionLocal))
         {
            rpcHubConnection = rpcHubConnectionLocal;
            return rpcHubConnectionLocal.Connection.GetProxy<TContract>(serviceId);
         }

         rpcHubConnection = null;
         throw new KeyNotFoundException(String.Format(CultureInfo.CurrentCulture, "No channel available for ServiceId: \"{0}\", HostId: \"{1}\".", serviceId, hostId));
      }

      /// <summary>
      /// Gets a channel corresponding to this generic proxy service id in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <returns>A channel for TContract on a connection to this host.</returns>
      /// <exception cref="InvalidOperationException">Thrown when there are no connections to this host.</exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>() where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            throw new InvalidOperationException("There are no connections available.");
         }
         // The cast to uint keeps the index non-negative after the counter wraps. Example: once
         // m_slot passes int.MaxValue it reads int.MinValue, which as uint is 2147483648; with 3
         // connections that gives slot 2. The length comes from the local copy, so the index
         // always lies within the array it reads.
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot].Connection.GetProxy<TContract>();
      }

      /// <summary>
      /// Gets a channel corresponding to ServiceId in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <returns>A channel for ServiceId on a connection to this host.</returns>
      /// <exception cref="InvalidOperationException">Thrown when there are no connections to this host.</exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>(string serviceId) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            throw new InvalidOperationException("There are no connections available.");
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot].Connection.GetProxy<TContract>(serviceId);
      }

      /// <summary>
      /// Gets a channel corresponding to this generic proxy service id in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="rpcHubConnection">The connection that is being used to reach this client</param>
      /// <returns>A channel for TContract on a connection to this host.</returns>
      /// <exception cref="InvalidOperationException">Thrown when there are no available channels.</exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            rpcHubConnection = null;
            if (connections.Length == 0)
            {
               throw new InvalidOperationException("There are no connections available.");
            }
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         rpcHubConnection = connections[slot];
         return connections[slot].Connection.GetProxy<TContract>();
      }

      /// <summary>
      /// Gets a channel corresponding to ServiceId in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="rpcHubConnection">The connection that is being used to reach this client</param>
      /// <returns>A channel for ServiceId on a connection to this host.</returns>
      /// <exception cref="InvalidOperationException">Thrown when there are no available channels.</exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract GetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            rpcHubConnection = null;
            if (connections.Length == 0)
            {
               throw new InvalidOperationException("There are no connections available.");
            }
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         rpcHubConnection = connections[slot];
         return connections[slot].Connection.GetProxy<TContract>(serviceId);
      }

      /// <summary>
      /// Gets a connection object corresponding to this generic proxy service id in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <returns>A connection object for this host.</returns>
      /// <exception cref="InvalidOperationException">Thrown when there are no connections to this host.</exception>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public RpcHubConnection GetConnectionRoundRobin()
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            throw new InvalidOperationException("There are no connections available.");
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot];
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for this generic proxy service id.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <returns>A channel for TContract on the specified host</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string hostId) where TContract : class
      {
         RpcHubConnection rpcHubConnection;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>();
         }

         return default(TContract);
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for ServiceId
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <returns>A channel for ServiceId on the specified host</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId) where TContract : class
      {
         RpcHubConnection rpcHubConnection;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            return rpcHubConnection.Connection.GetProxy<TContract>(serviceId);
         }

         return default(TContract);
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for this generic proxy service id.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for TContract on the specified host</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection rpcHubConnectionLocal;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnectionLocal))
         {
            rpcHubConnection = rpcHubConnectionLocal;
            return rpcHubConnectionLocal.Connection.GetProxy<TContract>();
         }

         rpcHubConnection = null;
         return default(TContract);
      }

      /// <summary>
      /// Gets a channel corresponding to the host ID for ServiceId
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="hostId">The host ID associated with the channel.</param>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for ServiceId on the specified host</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelByHostId<TContract>(string serviceId, string hostId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection rpcHubConnectionLocal;
         if (m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnectionLocal))
         {
            rpcHubConnection = rpcHubConnectionLocal;
            return rpcHubConnectionLocal.Connection.GetProxy<TContract>(serviceId);
         }

         rpcHubConnection = null;
         return default(TContract);
      }

      /// <summary>
      /// Gets a channel corresponding to this generic proxy service id in an IRoundRobin fashion over all available channels to this host.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <returns>A channel for TContract on a connection to this host, or null if none are available.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>() where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            return default(TContract);
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot].Connection.GetProxy<TContract>();
      }

      /// <summary>
      /// Gets a channel corresponding to ServiceId in an IRoundRobin fashion over all available channels to this host.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <returns>A channel for ServiceId on a connection to this host.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>(string serviceId) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            return default(TContract);
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot].Connection.GetProxy<TContract>(serviceId);
      }

      /// <summary>
      /// Gets a channel corresponding to this generic proxy service id in an IRoundRobin fashion over all available channels to this host.
      /// </summary>
      /// <typeparam name="TContract">The generic proxy service id for which to get a channel.</typeparam>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for TContract on a connection to this host, or null if none are available.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>(out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            rpcHubConnection = null;
            return default(TContract);
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         rpcHubConnection = connections[slot];
         return connections[slot].Connection.GetProxy<TContract>();
      }

      /// <summary>
      /// Gets a channel corresponding to ServiceId in an IRoundRobin fashion over all available channels to this host.
      /// </summary>
      /// <typeparam name="TContract">The type of the proxy associated with ServiceId</typeparam>
      /// <param name="serviceId">The ServiceId for which to get a channel.</param>
      /// <param name="rpcHubConnection">The host ID associated with the channel.</param>
      /// <returns>A channel for ServiceId on a connection to this host.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public TContract TryGetChannelRoundRobin<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            rpcHubConnection = null;
            return default(TContract);
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         rpcHubConnection = connections[slot];
         return connections[slot].Connection.GetProxy<TContract>(serviceId);
      }

      /// <summary>
      /// Gets a connection object in an IRoundRobin fashion over all available connections to this host.
      /// </summary>
      /// <returns>A connection object for this host, or null if none are available.</returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public RpcHubConnection TryGetConnectionRoundRobin()
      {
         RpcHubConnection[] connections = m_connections;
         if (connections.Length == 0)
         {
            return null;
         }
         int slot = (int)((uint)Interlocked.Increment(ref m_slot) % connections.Length);
         return connections[slot];
      }

      /// <summary>
      /// Performs an action for each connection.
      /// </summary>
      /// <param name="call">The action to call for each channel.</param>
      /// <returns>An awaitable task containing a dictionary keyed by the HostId of each called connection. The value for each entry will be an exception, or the non-void result of <paramref name="call"/> parameter.</returns>
      public async Task<IDictionary<RpcHubConnection, object>> ForEachConnectionAsync<TResult>(Func<RpcHubConnection, Task<TResult>> call, int maxDegreeOfParallelism = 0)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 981, nameof(ForEachConnectionAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ForEachConnectionAsync"))
         {
            // 0 or a negative value selects ProcessorCount * 8 concurrent calls, e.g. 32 on a
            // 4-core machine.
            if (maxDegreeOfParallelism <= 0)
               maxDegreeOfParallelism = Environment.ProcessorCount * 8;

            // Every connection in the snapshot ends with one entry: the call result on success, or
            // the exception on failure. Failures are never rethrown, so callers must inspect the
            // values.
            var results = new ConcurrentDictionary<RpcHubConnection, object>();
            using (SemaphoreSlim semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
            {
               // The semaphore is disposed only after WhenAll completes, by which point every
               // Release has already happened.
               await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
               {
                  await semaphore.WaitAsync().ConfigureAwait(false);
                  try
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 995, nameof(ForEachConnectionAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                     using (Log.Hub.TracePerformance(new TC(m_tcms, 996, nameof(ForEachConnectionAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Took: {{Elapsed}}",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                     {
                        results.TryAdd(rpcHubConnection, await call.Invoke(rpcHubConnection).ConfigureAwait(false));
                     }
                  }
                  catch (Exception e)
                  {
                     results.TryAdd(rpcHubConnection, e);
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms, 1007, nameof(ForEachConnectionAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ForEachConnectionAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}",
                           rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
                  finally
                  {
                     semaphore.Release();
                  }
               })).ConfigureAwait(false);
            }
            return results;
         }
      }

      /// <summary>
      /// Performs an action for each connection.
      /// </summary>
      /// <param name="call">The action to call for each channel.</param>
      public void ForEachConnectionOneWay(Action<RpcHubConnection> call)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1038, nameof(ForEachConnectionOneWay), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ForEachConnectionOneWay"))
         {
            // Runs synchronously on the caller's thread over the current snapshot. An exception
            // from call stops the loop and propagates.
            foreach (RpcHubConnection rpcHubConnection in m_connections)
            {
               call.Invoke(rpcHubConnection);
            }
         }
      }

      /// <summary>
      /// Exchanges properties with a host, using any available connection.
      /// </summary>
      /// <param name="properties">Properties to send</param>
      /// <returns></returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public async Task<DynamicProperties> ExchangePropertiesAsync(DynamicProperties properties)
      {
         RpcHubConnection hubConnection = GetConnectionRoundRobin();
         if (hubConnection == null)
         {
            throw new InvalidOperationException("No channels are aavailable.");
         }
         return (DynamicProperties)(await this.GetChannelRoundRobin<IRpcHub>(hubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).ExchangePropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false)).Dictionary;
      }

      /// <summary>
      /// Exchanges properties with a host, using the connection to the specified host ID.
      /// </summary>
      /// <param name="hostId">HostId to receive</param>
      /// <param name="properties">Properties to send</param>
      /// <returns></returns>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public async Task<DynamicProperties> ExchangePropertiesAsync(string hostId, DynamicProperties properties)
      {
         // Unlike GetChannelByHostId, an unknown host ID raises InvalidOperationException here.
         RpcHubConnection rpcHubConnection;
         if (!m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId \"{0}\" not found", hostId));
         }
         return (DynamicProperties)(await rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).ExchangePropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false)).Dictionary;
      }

      /// <summary>
      /// Sends properties to a host, using any available connection.
      /// </summary>
      /// <param name="properties">Properties to send</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SendPropertiesOneWay(DynamicProperties properties)
      {
         RpcHubConnection hubConnection = GetConnectionRoundRobin();
         if (hubConnection == null)
         {
            throw new InvalidOperationException("No channels are aavailable.");
         }
         this.GetChannelRoundRobin<IRpcHub>(hubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).SendPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
      }

      /// <summary>
      /// Sends properties to a host, using the connection to the specified host ID.
      /// </summary>
      /// <param name="hostId">HostId to receive</param>
      /// <param name="properties">Properties to send</param>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SendPropertiesOneWay(string hostId, DynamicProperties properties)
      {
         RpcHubConnection rpcHubConnection;
         if (!m_connectionsByHostId.TryGetValue(hostId, out rpcHubConnection))
         {
            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "HostId \"{0}\" not found", hostId));
         }
         rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId).SendPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
      }

      /// <summary>
      /// Sends properties to every connected host.
      /// </summary>
      /// <param name="properties">Properties to send</param>
      public async Task<IDictionary<RpcHubConnection, object>> MulticastPropertiesAsync(Obrotro.Networking.WebSocket.Core.DynamicProperties properties, bool oneWay = true, int maxDegreeOfParallelism = 0)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1149, nameof(MulticastPropertiesAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.MulticastPropertiesAsync"))
         {
            if (maxDegreeOfParallelism <= 0)
               maxDegreeOfParallelism = Environment.ProcessorCount * 8;

            var results = new ConcurrentDictionary<RpcHubConnection, object>();
            using (SemaphoreSlim semaphore = new SemaphoreSlim(maxDegreeOfParallelism))
            {
               // With oneWay, sends are fire-and-forget, so the returned dictionary holds only
               // connections whose send threw. With oneWay false, it also holds each reply
               // dictionary.
               await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
               {
                  await semaphore.WaitAsync().ConfigureAwait(false);
                  try
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 1163, nameof(MulticastPropertiesAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Sending...",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                     using (Log.Hub.TracePerformance(new TC(m_tcms, 1164, nameof(MulticastPropertiesAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Took: {{Elapsed}}",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
                     {
                        // IsClient picks the service on the remote side. A connection this client
                        // opened targets the server service; otherwise the call targets the peer's
                        // client service.
                        IRpcHub rpcHub = rpcHubConnection.Connection.GetProxy<IRpcHub>(rpcHubConnection.Connection.IsClient ? RpcHubServerServiceId : RpcHubClientServiceId);
                        if (oneWay)
                        {
                           rpcHub.MulticastPropertiesOneWay(new Properties() { Dictionary = (Dictionary<string, object>)properties });
                        }
                        else
                        {
                           results.TryAdd(rpcHubConnection, (await rpcHub.MulticastPropertiesAsync(new Properties() { Dictionary = (Dictionary<string, object>)properties }).ConfigureAwait(false)).Dictionary);
                        }
                     }
                  }
                  catch (Exception e)
                  {
                     results.TryAdd(rpcHubConnection, e);
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms, 1184, nameof(MulticastPropertiesAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.MulticastPropertiesAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}",
                           rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
                  finally
                  {
                     semaphore.Release();
                  }
               })).ConfigureAwait(false);
            }

            return results;
         }
      }

      /// <summary>
      /// Called when a connection to a server is being established but before connecting.
      /// </summary>
      /// <param name="eventArgs">Event information</param>
      protected virtual async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
      {
         // Handler exceptions are logged and swallowed, so a faulty subscriber cannot abort a
         // connect run. Handlers may set Skip or change Uri and ConnectOptions, and the timer
         // reads those values after this returns.
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1212, nameof(OnClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectingAsync"))
         {
            AsyncEventHandler<RpcHubClientConnectingEventArgs> eh = ClientConnectingAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms, 1226, nameof(OnClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectingAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Called when a connection to a server fails.
      /// </summary>
      /// <param name="eventArgs">Event information</param>
      protected virtual async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
      {
         // Handlers may set ResetDelay. The caller copies a positive value onto the timer's event
         // args.
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1243, nameof(OnClientConnectingFailedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectingFailedAsync"))
         {
            AsyncEventHandler<RpcHubClientConnectingFailedEventArgs> eh = ClientConnectingFailedAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError(new TC(m_tcms, 1257, nameof(OnClientConnectingFailedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectingFailedAsync - Error: {0}", e);
                 }
               }
            }
         }
      }

      /// <summary>
      /// Called when a connection to the Hub server is established (websocket handshake completed) but before calling the Connected RPC method.
      /// </summary>
      /// <param name="eventArgs">Event information</param>
      protected virtual async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1275, nameof(OnClientConnectionAcceptedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectionAcceptedAsync"))
         {
            AsyncEventHandler<RpcHubClientConnectionAcceptedEventArgs> eh = ClientConnectionAcceptedAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError(new TC(m_tcms, 1289, nameof(OnClientConnectionAcceptedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectionAcceptedAsync - Error: {0}", e);
                 }
               }
            }
         }
      }

      /// <summary>
      /// Called when connection to a Hub server occurs.
      /// </summary>
      /// <param name="eventArgs">Event information</param>
      protected virtual async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1306, nameof(OnClientConnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectedAsync"))
         {
            // The full connection list is logged only up to 100 connections, to bound the size of
            // one trace entry.
            if (m_connections.Length <= 100)
            {
               Log.Hub.TraceVerbose(new TC(m_tcms, 1310, nameof(OnClientConnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {1}\nConnectionsRevision={2}",
            m_connections.Length,
            (m_connections.Length > 0) ? ("\n{\n   " + string.Join(",\n   ", m_connections.Select((c) => "[" + c.ToString() + "]")) + "\n}") : ("{ }"),
                  eventArgs.ConnectionsRevision);
            }
            else
            {
               Log.Hub.TraceVerbose(new TC(m_tcms, 1317, nameof(OnClientConnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}",
                     m_connections.Length,
                     eventArgs.ConnectionsRevision);
            }

            AsyncEventHandler<RpcHubClientConnectedEventArgs> eh = ClientConnectedAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError(new TC(m_tcms, 1334, nameof(OnClientConnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientConnectedAsync - Error: {0}", e);
                 }
               }
            }
         }
      }

      /// <summary>
      /// Called when a connection has been lost.
      /// </summary>
      /// <param name="eventArgs">Event information</param>
      protected virtual async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1351, nameof(OnClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientDisconnectedAsync"))
         {
            if (m_connections.Length <= 100)
            {
               Log.Hub.TraceVerbose(new TC(m_tcms, 1355, nameof(OnClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnDisconnected - {0} Connection(s): {1}\nConnectionsRevision={2}",
            m_connections.Length,
            (m_connections.Length > 0) ? ("\n{\n   " + string.Join(",\n   ", m_connections.Select((c) => "[" + c.ToString() + "]")) + "\n}") : ("{ }"),
                  eventArgs.ConnectionsRevision);
            }
            else
            {
               Log.Hub.TraceVerbose(new TC(m_tcms, 1362, nameof(OnClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnDisconnected - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}",
                     m_connections.Length,
                     eventArgs.ConnectionsRevision);
            }

            AsyncEventHandler<RpcHubClientDisconnectedEventArgs> eh = ClientDisconnectedAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError(new TC(m_tcms, 1379, nameof(OnClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientDisconnectedAsync - Error: {0}", e);
                 }
               }
            }
         }
      }

      /// <summary>
      /// Called when properties are received.
      /// </summary>
      /// <param name="from">The connection from which the properties were sent.</param>
      /// <param name="properties">The properties that were sent.</param>
      /// <returns>An awaitable Task that contains the reply properties.</returns>
      protected virtual async Task<DynamicProperties> OnClientPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
      {
         // Unlike the other handlers, exceptions are not caught here. They fault the returned task
         // and reach the remote caller of ExchangePropertiesAsync or MulticastPropertiesAsync.
         // Without a handler the reply is null.
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1401, nameof(OnClientPropertiesReceivedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientPropertiesReceivedAsync"))
         {
            AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs> eh = ClientPropertiesReceivedAsync;
            if (eh != null)
            {
               var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, false);
               // Response is read only after InvokeAsync completes.
               await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               return eventArgs.Response;
            }

            return null;
         }
      }

      protected virtual async Task OnPropertiesReceivedOneWayAsync(RpcHubConnection from, Obrotro.Networking.WebSocket.Core.DynamicProperties properties, PropertiesReceivedScenario scenario)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1425, nameof(OnPropertiesReceivedOneWayAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnPropertiesReceivedOneWayAsync"))
         {
            AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs> eh = ClientPropertiesReceivedAsync;
            if (eh != null)
            {
               try
               {
                  // Same event as the two-way path, but the response is discarded and errors are
                  // only logged, since one-way callers can receive neither.
                  var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, false);
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
                  return;
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     Log.Hub.TraceError(new TC(m_tcms, 1440, nameof(OnPropertiesReceivedOneWayAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnPropertiesReceivedOneWayAsync - Error: {0}", e);
                  }
               }
            }
         }
      }

      protected virtual async Task OnServersListReceivedAsync(RpcHubServersListReceivedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1456, nameof(OnServersListReceivedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnServersListReceivedAsync"))
         {
            AsyncEventHandler<RpcHubServersListReceivedEventArgs> eh = ServersListReceivedAsync;
            if (eh != null)
            {
               try
               {
                  await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
               catch (Exception e)
               {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError(new TC(m_tcms, 1470, nameof(OnServersListReceivedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnServersListReceivedAsync - Error: {0}", e);
                 }
               }
            }
         }
      }

      protected virtual async Task OnClientPreDisconnectAsync(RpcHubConnection from, DynamicProperties properties)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1490, nameof(OnClientPreDisconnectAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnClientPreDisconnectAsync"))
         {
            AsyncEventHandler<RpcHubClientPreDisconnectEventArgs> eh = ClientPreDisconnectAsync;
            if (eh != null)
            {
               // No try/catch here, so handler exceptions fault the task returned to the
               // PreDisconnectAsync call.
               var eventArgs = new RpcHubClientPreDisconnectEventArgs(from, properties);
               await eh.InvokeAsync(eventArgs).ConfigureAwait(false);
            }
         }
      }

      /// <summary>
      /// Gets the RpcClient owner.
      /// </summary>
      /// <returns>An Rpc Owner object.</returns>
      protected virtual RpcClient Owner
      {
         get
         {
            return m_rpcClient;
         }
      }

      protected internal virtual void OnRpcRoundtrip(RpcHubConnection rpcHubConnection, string messageId, string serviceId, string operationId, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
      {
         Log.Rpc.TraceInformation(new TC(m_tcms, 1540, nameof(OnRpcRoundtrip), @"Library\Hub\RpcHubClient.cs"),
            "RpcHubClient.OnRpcRoundtrip - [MessageId=\"{0}\", ServiceId=\"{1}\", OperationId=\"{2}\", Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId=\"{9}\"]",
            messageId, serviceId, operationId,
            localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds, sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds, dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds,
            rpcHubConnection.HostId);
      }

      /// <summary>
      /// Creates the backing RpcClient object.
      /// </summary>
      /// <returns>An instance of RpcClient.</returns>
      protected virtual RpcClient CreateInternalRpcClient()
      {
         if (m_isGatewayClient)
         {
            return new GatewayRpcClient(this, m_rpcOptions);
         }

         return new InternalRpcClient(this, m_rpcOptions);
      }

      /// <summary>
      /// Called when virtual connections are added as a result of this gateway connecting to a gateway server.
      /// </summary>
      /// <param name="eventArgs"></param>
      protected virtual void OnVirtualConnectionsAdded(RpcHubVirtualConnectionsAddedEventArgs eventArgs)
      {
         VirtualConnectionsAdded?.Invoke(this, eventArgs);
      }

      /// <summary>
      /// Called when virtual connections are removed as a result of this gateway connecting to a gateway server or the client being disconnected from the gateway server.
      /// </summary>
      /// <param name="eventArgs"></param>
      protected virtual void OnVirtualConnectionsRemoved(RpcHubVirtualConnectionsRemovedEventArgs eventArgs)
      {
         VirtualConnectionsRemoved?.Invoke(this, eventArgs);
      }

      /// <summary>
      /// This method is called right before starting to accept and connect. It can be used to run initializations, such as serializeres, right before Accepting.
      /// </summary>
      /// <returns>Can return an awaitable</returns>
      protected virtual Task BeforeStartAsync()
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1603, nameof(BeforeStartAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.BeforeStartAsync"))
         {
            // Copies the Hub options onto the RpcOptions shared with the RpcClient. This runs once
            // per start, before the first connect.
            m_rpcOptions.BytesEnabled = m_options.BytesEnabled;
            m_rpcOptions.MaxBatchSize = m_options.MaxBatchSize;
            m_rpcOptions.MaxPendingAcks = m_options.MaxPendingAcks;
            m_rpcOptions.SendMultipleAcks = m_options.SendMultipleAcks;
            m_rpcOptions.DumpSerialization = m_options.DumpSerialization;
            // Create a dispatch threadpool if there isn't one in the options already
            if (m_rpcOptions.DispatchThreadPool == null)
            {
               // -1 selects StaticClrDispatchThreadPool and 0 an unbounded pool. A positive value
               // bounds dispatch to that many concurrent workers, e.g. 4 allows four inbound calls
               // at once. A pool already set in m_rpcOptions is kept as is.
               if (m_options.MaxDispatchConcurrency == -1) // Unbonded threadpool (use Default Clr dispatch threadpool).
               {
                  m_rpcOptions.DispatchThreadPool = StaticClrDispatchThreadPool.Instance;
               }
               else if (m_options.MaxDispatchConcurrency == 0) // an unbonded threadpool
               {
                  m_rpcOptions.DispatchThreadPool = DefaultUnbondedDispatchThreadPool.GetInstance();
               }
               else // a pool of <m_options.MaxDispatchConcurrency> instances
               {
                  m_rpcOptions.DispatchThreadPool = DefaultBondedDispatchThreadPool.GetInstance(m_options.MaxDispatchConcurrency, m_options.MaxDispatchThreadIdleTime);
               }
            }

            if (m_options.FavorSynchronousOutbound)
            {
               // Use the same dispatch thread pool as the one configured for inbound dispatching to deliver Tasks if it can be safely used
               if ((m_options.MaxDispatchConcurrency >= 0) || (m_rpcOptions.DispatchThreadPool != null))
               {
                  // Skipped when all three slots already hold the same pool, so repeating this
                  // does not add the references again.
                  if ((m_rpcOptions.StreamingQueueThreadPool != m_rpcOptions.SendQueueThreadPool) || (m_rpcOptions.SendQueueThreadPool != m_rpcOptions.DispatchThreadPool))
                  {
                     m_rpcOptions.SendQueueThreadPool = m_rpcOptions.DispatchThreadPool;
                     m_rpcOptions.StreamingQueueThreadPool = m_rpcOptions.DispatchThreadPool;

                     {
                        IRefCountedDisposable x;
                        // Two AddRef calls, one for each of the two extra slots that now hold the
                        // dispatch pool.
                        if ((x = m_rpcOptions.DispatchThreadPool as IRefCountedDisposable) != null)
                        {
                           x.AddRef();
                           x.AddRef();
                        }
                     }
                  }
               }
            }

            // A caller-supplied encoders factory is left untouched. The default factory follows
            // UseJsonEncoding and CompressionLevel.
            if (m_rpcOptions.EncodersFactory == null)
            {
               m_rpcOptions.CreateDefaultEncodersFactory(m_options.UseJsonEncoding, m_options.CompressionLevel);
            }

            return Tasks.CompletedTask;
         }
      }
      /// <summary>
      /// Fires the BytesReceived event
      /// </summary>
      /// <param name="rpcHubConnection">The connection on which the bytes were received.</param>
      /// <param name="stream">The Data stream.</param>
      protected internal virtual void OnBytesReceived(RpcHubConnection rpcHubConnection, System.IO.Stream stream)
      {
         // Invoked synchronously on the thread that delivered the message. Handler exceptions are
         // logged and swallowed.
         EventHandler<RpcHubBytesReceivedEventArgs> eh = BytesReceived;
         if (eh != null)
         {
            try
            {
               eh(this, new RpcHubBytesReceivedEventArgs(rpcHubConnection, stream));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 1672, nameof(OnBytesReceived), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnBytesReceived - Error: {0}", e);
               }
            }
         }
      }

      private async Task RpcClient_ClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1686, nameof(RpcClient_ClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientConnectingAsync"))
         {
            try
            {
               // AcceptData is cast to RpcHubAcceptData, so the accepting side must supply that
               // type. Any other shape throws, and the connect fails through the rethrow at the
               // end.
               var serverAcceptData = (RpcHubAcceptData)eventArgs.AcceptData;

               var eventArgsLocal = (RpcHubClientConnectingEventArgs)eventArgs.ConnectTag;
               // ConnectTag is the RpcHubClientConnectingEventArgs passed as the third argument of
               // ConnectAsync. It carries the sequence and time that were sent in the request
               // headers.
               var rpcHubConnection = new RpcHubConnection(this, eventArgs.Connection, serverAcceptData.HostId, eventArgs.RequestUri, (DynamicProperties)serverAcceptData.ConnectionProperties, eventArgsLocal.ConnectSequence, eventArgsLocal.ConnectTime);
               // Set before the connection enters the dictionary, so the targets' Connected
               // callbacks and the disconnected handler can reach the hub connection through Tag.
               eventArgs.Connection.Tag = rpcHubConnection;
               Log.Hub.TraceInformation(new TC(m_tcms, 1704, nameof(RpcClient_ClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientConnectingAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Uri=\"{2}\"]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, rpcHubConnection.RequestUri);

               long connectionsRevision;
               string replacedConnectionId;
               RpcHubClientConnectionAcceptedEventArgs acceptedEventArgs;
               Uri updatedUri;
               // The remove, add, array rebuilds and revision bumps all run under this lock as one
               // step, so two connects for the same HostId cannot both stay in the dictionary.
               lock (m_connectionsByHostId)
               {
                  RpcHubConnection existingRpcHubConnection;
                  // Only one connection per HostId is kept, and the latest connect wins regardless
                  // of its sequence. The virtual connection path instead consults
                  // IncomingConnectionIsNewer.
                  if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out existingRpcHubConnection))
                  {
                     RpcHubConnection removedConnection;
                     m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedConnection);
                     // The array is republished right after the removal and again after the add,
                     // and the revision is bumped both times. Example: at revision 7, the replaced
                     // connection is marked with 8 and the new one is announced with 9.
                     Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                     connectionsRevision = ++m_connectionsRevision;
                     // The old connection is marked before it is closed. When its disconnect
                     // arrives, RpcClient_ClientDisconnectedAsync sees GetReplacedBy() and leaves
                     // the new entry for that HostId in place.
                     existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, connectionsRevision);
                     replacedConnectionId = existingRpcHubConnection.ConnectionId;
                     Log.Hub.TraceWarning(new TC(m_tcms, 1723, nameof(RpcClient_ClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientConnectingAsync - Existing connection found for HostId \"{0}\": [ConnectionId=\"{1}\"] being replaced by: [ConnectionId=\"{2}\"] ConnectionsRevision={3}",
                        rpcHubConnection.HostId, replacedConnectionId, rpcHubConnection.ConnectionId, connectionsRevision);

                     // Closed on the thread pool and not awaited, so the lock is not held across
                     // the network close. A failure is only logged.
                     Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_options.SendTimeout, null)).
                        ContinueWith((task) =>
                        {
                           try
                           {
                              task.Wait();
                           }
                           catch (Exception e)
                           {
                             if (!IsDisposed)
                             {
                                Log.Hub.TraceError(new TC(m_tcms, 1740, nameof(RpcClient_ClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientConnectingAsync - Error attempting to disconnect [{0}]:{1}{2}",
                                   existingRpcHubConnection, Environment.NewLine, e);
                             }
                           }
                        }, TaskScheduler.Default);
                  }
                  else
                  {
                     replacedConnectionId = null;
                  }

                  m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                  Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                  connectionsRevision = ++m_connectionsRevision;
               }

               // Started on the thread pool and not awaited, so these handlers can run before,
               // during or after the ClientConnectedAsync handlers below.
               if (serverAcceptData.Properties != null)
               {
                  // Only dispatch Properties out of Connect, if any were sent by the accepting side.
                  Task.Run(() => OnPropertiesReceivedOneWayAsync(rpcHubConnection, (DynamicProperties)serverAcceptData.Properties, PropertiesReceivedScenario.OnConnected));
               }

               // The same object that InternalRpcClient stored in AcceptTag when the handshake
               // completed.
               acceptedEventArgs = (RpcHubClientConnectionAcceptedEventArgs)eventArgs.AcceptTag;

               // Update the removed connection only if the provided updated uri is still relevant to the incoming connection.
               if (m_serversList != null && m_serversList.TryGetValue(rpcHubConnection.HostId, out updatedUri))
               {
                  // When the current servers list has an entry for this HostId, that URI replaces
                  // the one used to connect. The host comparison in later timer runs then uses the
                  // listed address.
                  rpcHubConnection.RequestUri = updatedUri;
               }

               await OnClientConnectedAsync(new RpcHubClientConnectedEventArgs(rpcHubConnection, acceptedEventArgs, connectionsRevision, replacedConnectionId)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 1780, nameof(RpcClient_ClientConnectingAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientConnectingAsync - Error: {0}", e);
               }
               // Rethrown so the RpcClient sees the connect as failed.
               throw;
            }
         }
      }

      private async Task RpcClient_ClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1792, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"]",
            eventArgs.Connection.ConnectionId))
         {
            try
            {
               var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
               long connectionsRevision;
               // A replaced connection leaves the dictionary alone, because its HostId now maps to
               // the replacement. It reports the revision recorded when it was marked.
               if (rpcHubConnection.GetReplacedBy() == null)
               {
                  RpcHubConnection[] previousConnections;
                  lock (m_connectionsByHostId)
                  {
                     RpcHubConnection removedConnection;
                     m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedConnection);
                     // previousConnections is the array from before the removal. It still holds
                     // the virtual connections relayed through this gateway connection.
                     previousConnections = Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                     connectionsRevision = ++m_connectionsRevision;
                  }

                  if (m_isGatewayClient && rpcHubConnection.IsGatewayClient)
                  {
                     // Virtual connections point back to their gateway through Connection.Gateway.
                     // All of them are removed as if the gateway had reported them gone.
                     var clientConnections = previousConnections.Where(c => c.Connection.Gateway == eventArgs.Connection).ToArray();
                     if (clientConnections.Length > 0)
                     {
                        RpcGatewayClientUpdateConnectionsRequest request = new RpcGatewayClientUpdateConnectionsRequest()
                        {
                           Removed = clientConnections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.ConnectSequence, c.ConnectTime)),
                        };
                        if (clientConnections.Length <= 100)
                        {
                           Log.Hub.TraceVerbose(new TC(m_tcms, 1822, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubServer.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Updating self: [{1}] with Removed: {2} Connection(s): {3},\nConnectionsRevision={4}",
                              rpcHubConnection.ConnectionId, this, clientConnections.Length, "\n{\n   " + string.Join(",\n   ", clientConnections.Select((c) => "[" + c.ToString() + "]")) + "\n}",
                              connectionsRevision);
                        }
                        else
                        {
                           Log.Hub.TraceVerbose(new TC(m_tcms, 1833, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubServer.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Updating self: [{1}] with Removed: {2} Connection(s), ConnectionsRevision={3}",
                              rpcHubConnection.ConnectionId, this, clientConnections.Length,
                              connectionsRevision);
                        }

                        // Passing m_rpcClient also drops them from the RpcClient's own connection
                        // table.
                        UpdateVirtualConnections(m_rpcClient, true, rpcHubConnection, request);
                     }
                  }
               }
               else
               {
                  connectionsRevision = rpcHubConnection.GetConnectionsRevision();
               }

               Log.Hub.TraceInformation(new TC(m_tcms, 1851, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\", HostId=\"{1}\", Uri=\"{2}\"], ConnectionsRevision={3}{4}",
                  rpcHubConnection.ConnectionId, rpcHubConnection.HostId, rpcHubConnection.RequestUri,
                  connectionsRevision, (eventArgs.ExceptionCaught != null) ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty);

               var reconnectEventArgs = new RpcHubClientDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.CloseStatusDescription, eventArgs.ExceptionCaught);

               // Reconnect delay is what remains of MinReconnectInterval since this connection
               // came up, with a floor of 1 second after an error and 10 seconds after a clean
               // close. Examples with MinReconnectInterval 30 s: up 5 s gives 25 s. Up 25 s gives
               // 5 s after an error, 10 s after a clean close. Up 40 s gives 1 s after an error,
               // 10 s after a clean close.
               TimeSpan elapsed = DateTime.UtcNow - rpcHubConnection.ConnectedAt;
               reconnectEventArgs.ScheduleReconnectIn = m_options.MinReconnectInterval - elapsed;
               if (reconnectEventArgs.ScheduleReconnectIn < TimeSpanOneSecond)
               {
                  // We need a delay of at least one second on the reconnect... 
                  // If there was no exception, wait 10 seconds, otherwise wait for only 1 second
                  reconnectEventArgs.ScheduleReconnectIn = (eventArgs.ExceptionCaught == null) ? TimeSpanTenSecond : TimeSpanOneSecond;
               }
               else if ((eventArgs.ExceptionCaught == null) && (reconnectEventArgs.ScheduleReconnectIn < TimeSpanTenSecond))
               {
                  // Normal disconnect where this connection has only been up for a very short timespan. We should wait at least 10 seconds to reconnect
                  reconnectEventArgs.ScheduleReconnectIn = TimeSpanTenSecond;
               }

               // Handlers may change ScheduleReconnectIn. The value is floored at one second again
               // after they run.
               await OnClientDisconnectedAsync(reconnectEventArgs).ConfigureAwait(false);

               // The user can't schedule too soon here, but we want to make sure we scheudle the reconnect at least at TimeSpanOneSecond
               if (reconnectEventArgs.ScheduleReconnectIn < TimeSpanOneSecond)
               {
                  reconnectEventArgs.ScheduleReconnectIn = TimeSpanOneSecond;
               }

               // m_sequencedTimer is null after Dispose or while a restart is pending. In that
               // case no reconnect is scheduled here.
               lock (ThisLock)
               {
                  if (m_sequencedTimer != null) // this may happen if the OnDisconnected occurs after dispose
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 1889, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId=\"{0}\"] Scheduling timer run in {1} seconds...", rpcHubConnection.ConnectionId, reconnectEventArgs.ScheduleReconnectIn.TotalSeconds);
                     Task.Run(() => m_sequencedTimer.ScheduleInAsync(reconnectEventArgs.ScheduleReconnectIn, true, true));
                  }
               }
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 1905, nameof(RpcClient_ClientDisconnectedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - Error: {0}", e);
               }
            }
         }
      }

      // The purpose of this timer is to constantly try to (re)connect to servers that go down
      private async Task SequencedTimer_DispatchAsync(SequencedTimerEventArgs e)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 1917, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync"))
         {
            // One run checks existing connections for a reset or a servers list, then reconnects
            // to URIs from m_getUrisToConnectToAsync when needed, then connects to listed servers
            // without a connection. Exceptions are logged and never rethrown. The counters are
            // updated with Interlocked in the parallel paths and feed the summary log and
            // m_lastRunHadFailures.
            int connectedCount = 0;
            int failedCount = 0;
            int uriCount = 0;
            bool checkConnectionCalled = false;

            try
            {
               // Check existing connection (and or part of shared connection) to collect ServersList
               RpcHubCheckConnectionRequest rpcHubCheckConnectionRequest = new RpcHubCheckConnectionRequest()
               {
                  ServersListRevisionNumber = m_serversListRevisionNumber,
                  NextCallIn = e.MaxTimeToNextLongIntervalRun,
               };
               // Existing connections are checked only on long intervals or while a newer servers
               // list is pending, so short-interval runs make no check round trips.
               if ((m_connections.Length > 0) && (e.IsLongInterval || (m_serversListRevisionNumber < m_serversListRevisionNumberToFetch)))
               {
                  // True means a server asked for a reset, or an expected servers list never
                  // arrived. The run ends, and the finally block disposes the timer and restarts
                  // the RpcClient 10 seconds later.
                  checkConnectionCalled = await CheckExistingConnectionsAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);
                  if (checkConnectionCalled)
                  {
                     // on Reset, short circuit
                     return;
                  }
               }

               // Get all the new uris to connect to and try connecting, when the servers list must be refreshed
               bool hadNoConnections = m_connections.Length == 0;
               // With no connections at all, the URI source is always consulted, whatever
               // MaxBaseUrisToConnectTo says.
               bool mustRefreshServersList = hadNoConnections;

               // Only in connect-to-all mode (0) do a failed previous run, or a long interval with
               // no servers list, also force a fresh URI list.
               if (m_options.MaxBaseUrisToConnectTo == 0)
               {
                  // If we had failures during the last run, try to get an update server list
                  if (m_lastRunHadFailures)
                  {
                     mustRefreshServersList = true;
                  }

                  // If this is a long interval and we have no servers list, try to get it
                  if ((m_serversList == null) && e.IsLongInterval)
                  {
                     mustRefreshServersList = true;
                  }
               }

               if (mustRefreshServersList)
               {
                  lock (ThisLock)
                  {
                     // Resetting the revision to 0 makes the next check request ask for the
                     // complete servers list.
                     m_serversListRevisionNumber = 0;
                     m_serversList = null;
                     rpcHubCheckConnectionRequest.ServersListRevisionNumber = 0;
                  }

                  IEnumerable<RpcHubUriInfo> uris = null;
                  RpcHubUriInfo[] allUris = null;
                  try
                  {
                     // The delegate receives this timer's event args. If it throws, the run is
                     // marked failed so the next run refreshes again; the finally block still
                     // runs.
                     uris = await m_getUrisToConnectToAsync(e).ConfigureAwait(false);
                     allUris = uris.ToArray();
                  }
                  catch (Exception ex)
                  {
                     m_lastRunHadFailures = true;
                     if (!IsDisposed)
                     {
                        Log.Hub.TraceError(new TC(m_tcms, 1972, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Error getting uris to connect to: {0}", ex);
                     }
                     return;
                  }

                  // A null or empty result ends the run without counting a failure.
                  if ((allUris == null) || (allUris.Length == 0))
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 1978, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - No uris to connect to");
                     return;
                  }

                  // Next step: cull out the URI hosts that are already connected or are being connected to
                  bool hasHostIds = allUris.Any((i) => i.HostId == null);
                  if (allUris.Length > 1)
                  {
                     if (m_options.ShuffleBaseUris)
                     {
                        allUris = Shuffle(allUris);
                     }
                  }

                  Log.Hub.TraceVerbose(new TC(m_tcms, 1994, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - {0} uri(s): {{" + Environment.NewLine + "   {1}" + Environment.NewLine + "}}", allUris.Length,
                     string.Join("," + Environment.NewLine + "   ", allUris.Select(uri => "\"" + uri.ToString() + "\"")));

                  // hasHostIds is true when at least one entry has no HostId. Connected hosts and
                  // candidates are then compared by Uri.Host, otherwise by HostId. Both
                  // comparisons ignore case.
                  Dictionary<string, Uri> uriHostsConnectedTo = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
                  foreach (var connection in m_connections)
                  {
                     // Virtual connections are skipped, since their RequestUri is relative (the
                     // gateway ConnectionId) and Uri.Host throws on a relative URI.
                     if (!connection.IsVirtual)
                     {
                        // When two connections resolve to the same key, the first URI is kept;
                        // only the key matters to the filter below.
                        var uriHost = hasHostIds ? connection.RequestUri.Host : connection.HostId;
                        if (!uriHostsConnectedTo.ContainsKey(uriHost))
                        {
                           uriHostsConnectedTo.Add(uriHost, connection.RequestUri);
                        }
                     }
                  }

                  if (hasHostIds)
                  {
                     allUris = allUris.Where(uriInfo => !uriHostsConnectedTo.ContainsKey(uriInfo.Uri.Host)).ToArray();
                  }
                  else
                  {
                     allUris = allUris.Where(uriInfo => !uriHostsConnectedTo.ContainsKey(uriInfo.HostId)).ToArray();
                  }

                  uriCount += allUris.Length; // tracking
                  // uriCount counts the candidates that survived the filter, both here and in the
                  // servers list block below.
                  if (uriCount == 0)
                  {
                     // everything is already connected
                  }
                  else if (m_options.MaxBaseUrisToConnectTo == 0)
                  {
                     // Parallel connect all the Uris
                     using (SemaphoreSlim semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                     {
                        // Connect-to-all mode. All candidates are tried at once, with at most
                        // ProcessorCount * 8 connects in flight.
                        await Task.WhenAll(allUris.Select(async (uriInfo) =>
                        {
                           await semaphore.WaitAsync().ConfigureAwait(false);

                           try
                           {
                              Log.Hub.TraceInformation(new TC(m_tcms, 2031, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...", uriInfo.Uri);
                              using (Log.Hub.TracePerformance(new TC(m_tcms, 2032, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}", uriInfo.Uri))
                              {
                                 DateTime connectTime = DateTime.UtcNow;
                                 // A fresh sequence for each attempt. It goes out in the request
                                 // header and is stored with the connection, so peers can tell
                                 // which of two connections from this host is newer.
                                 int connectSequence = IncrementConnectSequence();
                                 // ConnectTime goes out in "R" (RFC 1123) format. The value is
                                 // UTC, matching the GMT that format writes. TraceExceptions is
                                 // off; the catch below logs failures.
                                 var connectOptions = new ConnectOptions() { Proxy = m_defaultWebProxy, TraceExceptions = false, }.
                                    SetRequestHeader(HostIdHeaderKey, this.HostId).
                                    SetRequestHeader(ConnectSequenceHeaderKey, connectSequence.ToString(CultureInfo.InvariantCulture)).
                                    SetRequestHeader(ConnectTimeHeaderKey, connectTime.ToString("R", CultureInfo.InvariantCulture));
                                 if (m_isGatewayClient)
                                 {
                                    connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                                 }
                                 // Handlers may change Uri and ConnectOptions on these args; the
                                 // connect uses the values found on them afterwards.
                                 var eventArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri, connectOptions, isAdditionalServer: false, hostId: uriInfo.HostId, uriProperties: uriInfo.Properties, connectSequence: connectSequence, connectTime: connectTime);

                                 await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);

                                 // A skipped URI counts as neither connected nor failed. Returning
                                 // from the lambda still releases the semaphore in finally.
                                 if (eventArgs.Skip)
                                 {
                                    Log.Hub.TraceInformation(new TC(m_tcms, 2056, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]", uriInfo.Uri);
                                    return;
                                 }

                                 try
                                 {
                                    await m_rpcClient.ConnectAsync(eventArgs.Uri, eventArgs.ConnectOptions, eventArgs).ConfigureAwait(false);
                                 }
                                 catch (Exception e1)
                                 {
                                    DecrementConnectSequence();
                                    var eventArgs1 = new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri, connectOptions, e1, connectSequence, connectTime);
                                    await OnClientConnectingFailedAsync(eventArgs1).ConfigureAwait(false);
                                    // Only a positive ResetDelay overrides the timer's value. In
                                    // the parallel paths concurrent failures race, and the last
                                    // write wins.
                                    if (eventArgs1.ResetDelay > TimeSpan.Zero)
                                    {
                                       e.ResetDelay = eventArgs1.ResetDelay;
                                    }

                                    // Rethrown so the outer catch counts and logs the failure.
                                    throw;
                                 }

                                 // This line cannot be reached if exception was caught (above). This happens after a successful connection.

                                 Interlocked.Increment(ref connectedCount);
                              }
                           }
                           catch (Exception ex)
                           {
                              Interlocked.Increment(ref failedCount);
                              if (!IsDisposed)
                              {
                                 Log.Hub.TraceError(new TC(m_tcms, 2088, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}", uriInfo.Uri, ex);
                              }
                           }
                           finally
                           {
                              semaphore.Release();
                           }
                        })).ConfigureAwait(false);
                     }
                  }
                  else
                  {
                     // Serial connect all the Uris
                     foreach (var uriInfo in allUris)
                     {
                        // Serial mode. Candidates are tried in their possibly shuffled order until
                        // MaxBaseUrisToConnectTo have connected; a failure moves on to the next
                        // one.
                        try
                        {
                           Log.Hub.TraceInformation(new TC(m_tcms, 2105, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...", uriInfo.Uri);
                           using (Log.Hub.TracePerformance(new TC(m_tcms, 2106, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}", uriInfo.Uri))
                           {
                              DateTime connectTime = DateTime.UtcNow;
                              int connectSequence = IncrementConnectSequence();
                              var connectOptions = new ConnectOptions() { Proxy = m_defaultWebProxy, TraceExceptions = false, }.
                                    SetRequestHeader(HostIdHeaderKey, this.HostId).
                                    SetRequestHeader(ConnectSequenceHeaderKey, connectSequence.ToString(CultureInfo.InvariantCulture)).
                                    SetRequestHeader(ConnectTimeHeaderKey, connectTime.ToString("R", CultureInfo.InvariantCulture));
                              if (m_isGatewayClient)
                              {
                                 connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                              }
                              var eventArgs = new RpcHubClientConnectingEventArgs(uriInfo.Uri, connectOptions, isAdditionalServer: false, hostId: uriInfo.HostId, uriProperties: uriInfo.Properties, connectSequence: connectSequence, connectTime: connectTime);

                              await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                              if (eventArgs.Skip)
                              {
                                 Log.Hub.TraceInformation(new TC(m_tcms, 2130, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]", uriInfo.Uri);
                                 continue;
                              }

                              try
                              {
                                 await m_rpcClient.ConnectAsync(eventArgs.Uri, eventArgs.ConnectOptions, eventArgs).ConfigureAwait(false);
                              }
                              catch (Exception e1)
                              {
                                 DecrementConnectSequence();
                                 var eventArgs1 = new RpcHubClientConnectingFailedEventArgs(uriInfo.Uri, connectOptions, e1, connectSequence, connectTime);
                                 await OnClientConnectingFailedAsync(eventArgs1).ConfigureAwait(false);
                                 if (eventArgs1.ResetDelay > TimeSpan.Zero)
                                 {
                                    e.ResetDelay = eventArgs1.ResetDelay;
                                 }

                                 throw;
                              }

                              // This line is reached only after a successful connection.

                              ++connectedCount;

                              // connectedCount counts only this loop's successes, not connections
                              // that already existed. Example with a limit of 2 and 5 candidates,
                              // where the first fails: the 2nd and 3rd connect, and the 4th and
                              // 5th are not tried.
                              if (m_options.MaxBaseUrisToConnectTo == connectedCount)
                              {
                                 // we're done, so stop trying to connect. We will perform a new run later
                                 break;
                              }
                           }

                        }
                        catch (Exception ex)
                        {
                           ++failedCount;
                           if (!IsDisposed)
                           {
                              Log.Hub.TraceError(new TC(m_tcms, 2160, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}", uriInfo.Uri, ex);
                           }
                        }

                     }
                  }

                  // The earlier check was skipped because there were no connections. Now the fresh
                  // connections are asked for the servers list, with revision 0 so the full list
                  // comes back.
                  if (hadNoConnections)
                  {
                     // New connections were attempted from scratch, collect the ServersList from them
                     checkConnectionCalled = await CheckExistingConnectionsAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);
                     if (checkConnectionCalled)
                     {
                        return;
                     }
                  }
               }

               if ((m_serversList != null) && (m_serversList.Count > 0))
               {
                  // Entries whose HostId already has a connection, physical or virtual, are
                  // dropped. Keys compare ordinally here, unlike the case-insensitive filter
                  // above.
                  var serversList = m_serversList.Where(item => !m_connectionsByHostId.ContainsKey(item.Key)).
                     ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                  if (serversList.Count > 0)
                  {
                     uriCount += serversList.Count;
                     Log.Hub.TraceInformation(new TC(m_tcms, 2191, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Additional servers [Count={0}, RevisionNumber={1}]" + Environment.NewLine + "{{" + Environment.NewLine + "   {2}" + Environment.NewLine + "}}", 
                        serversList.Count, rpcHubCheckConnectionRequest.ServersListRevisionNumber,
                        string.Join("," + Environment.NewLine + "   ", serversList.Select(item => string.Format(CultureInfo.InvariantCulture, "{{ \"{0}\", \"{1}\" }}", item.Key, item.Value))));

                     using (SemaphoreSlim semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                     {
                        await Task.WhenAll(serversList.Select(async (item) =>
                        {
                           await semaphore.WaitAsync().ConfigureAwait(false);

                           try
                           {
                              Log.Hub.TraceInformation(new TC(m_tcms, 2201, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Connecting...", item.Value);
                              using (Log.Hub.TracePerformance(new TC(m_tcms, 2202, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Took: {{Elapsed}}", item.Value))
                              {
                                 DateTime connectTime = DateTime.UtcNow;
                                 int connectSequence = IncrementConnectSequence();
                                 var connectOptions = new ConnectOptions() { Proxy = m_defaultWebProxy, TraceExceptions = false, }.
                                       SetRequestHeader(HostIdHeaderKey, this.HostId).
                                       SetRequestHeader(ConnectSequenceHeaderKey, connectSequence.ToString(CultureInfo.InvariantCulture)).
                                       SetRequestHeader(ConnectTimeHeaderKey, connectTime.ToString("R", CultureInfo.InvariantCulture));
                                 if (m_isGatewayClient)
                                 {
                                    connectOptions.SetRequestHeader(GatewayClientHeaderKey, "True");
                                 }
                                 // Marked as generated, with the listed HostId as the expected
                                 // host and no initial properties.
                                 var eventArgs = new RpcHubClientConnectingEventArgs(item.Value, connectOptions, isAdditionalServer: true, hostId: item.Key, uriProperties: null, connectSequence: connectSequence, connectTime: connectTime);

                                 await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                                 if (eventArgs.Skip)
                                 {
                                    Log.Hub.TraceInformation(new TC(m_tcms, 2226, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Event handler requested to SKIP connection: [Uri=\"{0}\"]", item.Value);
                                    return;
                                 }

                                 try
                                 {
                                    await m_rpcClient.ConnectAsync(eventArgs.Uri, eventArgs.ConnectOptions, eventArgs).ConfigureAwait(false);
                                 }
                                 catch (Exception e1)
                                 {
                                    DecrementConnectSequence();
                                    var eventArgs1 = new RpcHubClientConnectingFailedEventArgs(item.Value, connectOptions, e1, connectSequence, connectTime);
                                    await OnClientConnectingFailedAsync(eventArgs1).ConfigureAwait(false);
                                    if (eventArgs1.ResetDelay > TimeSpan.Zero)
                                    {
                                       e.ResetDelay = eventArgs1.ResetDelay;
                                    }
                                    throw;
                                 }

                                 // This line is reached only after a successful connection.

                                 Interlocked.Increment(ref connectedCount);
                              }
                           }
                           catch (Exception ex)
                           {
                              Interlocked.Increment(ref failedCount);
                              if (!IsDisposed)
                              {
                                 Log.Hub.TraceError(new TC(m_tcms, 2258, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - [Uri=\"{0}\"] Error: {1}", item.Value, ex);
                              }
                           }
                           finally
                           {
                              semaphore.Release();
                           }
                        })).ConfigureAwait(false);
                     }
                  }
                  else
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 2270, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - No additional servers to connect to");
                  }
               }
               else
               {
                  Log.Hub.TraceInformation(new TC(m_tcms, 2275, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - No servers list");
               }

               // Recomputed from this run only. Early returns above skip it and leave the previous
               // value, except a URI source failure, which sets it.
               m_lastRunHadFailures = (failedCount > 0);
            }
            catch (Exception ex)
            {
               m_lastRunHadFailures = true;
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 2287, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Error: {0}", ex);
               }
            }
            finally
            {
               // Runs on every path, including the early returns.
               if ((connectedCount == 0) && (failedCount == 0))
               {
                  Log.Hub.TraceInformation(new TC(m_tcms, 2296, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - No changes to existing {0} connection(s)", m_connections.Length);
               }
               else
               {
                  // Catches runs that counted failures but left the try block early.
                  if ((failedCount > 0) & !m_lastRunHadFailures)
                  {
                     m_lastRunHadFailures = true;
                  }

                  if (m_isGatewayClient)
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 2307, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}, Virtual={4}", uriCount, connectedCount, failedCount,
                        m_connections.Length, m_connections.Count((c) => c.IsVirtual));
                  }
                  else
                  {
                     Log.Hub.TraceInformation(new TC(m_tcms, 2311, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Out of {0} uri(s): {1} connected, {2} failed, Connections={3}", uriCount, connectedCount, failedCount,
                        m_connections.Length);
                  }
               }

               // The restart is only set up here. The timer is disposed and cleared so no further
               // runs start, and RestartOwner runs on the deferred scheduler 10 seconds later.
               lock (ThisLock)
               {
                  if (checkConnectionCalled && (m_sequencedTimer != null))
                  {
                     try
                     {
                        // Errors while disposing the timer are ignored so the restart is still
                        // scheduled.
                        m_sequencedTimer.Dispose();
                     }
                     catch
                     { }

                     // Schedule another timeout after reset
                     m_sequencedTimer = null;

                     Log.Hub.TraceWarning(new TC(m_tcms, 2322, nameof(SequencedTimer_DispatchAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.SequencedTimer_DispatchAsync - Restarting in 10 seconds...");

                     StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(TimeSpan.FromSeconds(10), RestartOwner);
                  }
               }
            }
         }
      }

      #region ConnectSequence and ConnectTime

      private int IncrementConnectSequence()
      {
         lock (ThisLock)
         {
            // Wraps to 1, not 0, because IncomingConnectionIsNewer reads 0 as the first connection
            // after a restart. Example: -1 becomes 0 on the first connect, and int.MaxValue
            // becomes 1.
            if (m_connectSequence == int.MaxValue)
            {
               m_connectSequence = 1;
            }
            else
            {
               ++m_connectSequence;
            }
            return m_connectSequence;
         }
      }

      private void DecrementConnectSequence()
      {
         lock (ThisLock)
         {
            if (m_connectSequence == 0)
            {
               // wrap around
               m_connectSequence = -1;
            }
         }
      }
      #endregion

      /// <summary>
      /// Tests in order: a sequence of 0 wins, then a higher sequence, then a later connect time.
      /// Example: existing 41 and incoming 42 gives true. After a wrap, existing int.MaxValue and
      /// incoming 1 fails the sequence test, so the times decide. Equal sequence and time gives
      /// false, so a repeated notice does not replace the existing connection.
      /// </summary>
      protected bool IncomingConnectionIsNewer(string hostId, int existingConnectSequence, DateTime existingConnectTime, int incomingConnectSequence, DateTime incomingConnectTime)
      {
         Log.Hub.TraceEntry(new TC(m_tcms, 2375, nameof(IncomingConnectionIsNewer), @"Library\Hub\RpcHubClient.cs"), 
            "RpcHubClient.IsNewConnectSequence - [HostId={0}] [CurrentSequence={1}, CurrentTime={2}] [IncomingSequence={3}, IncomingTime={4}]", 
            hostId, existingConnectSequence, existingConnectTime, incomingConnectSequence, incomingConnectTime);

         if (incomingConnectSequence == 0)
         {
            // Reboot of source
            Log.Hub.TraceExit(new TC(m_tcms, 2384, nameof(IncomingConnectionIsNewer), @"Library\Hub\RpcHubClient.cs"),
               "RpcHubClient.IsNewConnectSequence - Return true because incoming is first connection after reboot");
            return true;
         }

         if (incomingConnectSequence > existingConnectSequence)
         {
            Log.Hub.TraceExit(new TC(m_tcms, 2390, nameof(IncomingConnectionIsNewer), @"Library\Hub\RpcHubClient.cs"),
               "RpcHubClient.IsNewConnectSequence - - Return true because incoming has higher sequence");
            return true;
         }

         if (incomingConnectTime > existingConnectTime)
         {
            Log.Hub.TraceExit(new TC(m_tcms, 2396, nameof(IncomingConnectionIsNewer), @"Library\Hub\RpcHubClient.cs"),
               "RpcHubClient.IsNewConnectSequence - Return true because incoming has newer time");
            return true;
         }

         Log.Hub.TraceExit(new TC(m_tcms, 2400, nameof(IncomingConnectionIsNewer), @"Library\Hub\RpcHubClient.cs"),
            "RpcHubClient.IsNewConnectSequence - Return false");
         return false;
      }

      /// <summary>
      /// Returns true when the run must stop and the RpcClient be restarted. That happens when a
      /// server reported Reset, or when a requested servers list still had not arrived after at
      /// least one successful check.
      /// </summary>
      private async Task<bool> CheckExistingConnectionsAsync(RpcHubCheckConnectionRequest rpcHubCheckConnectionRequest)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2408, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"),
            "RpcHubClient.CheckExistingConnectionsAsync - Check existing connections"))
         {
            IReadOnlyDictionary<string, Uri> serversList = null;

            Dictionary<string, RpcHubConnection> rpcHubConnections;
            lock (ThisLock)
            {
               // Only physical connections that this side opened are included. Virtual and
               // server-side entries have no hub server to ask.
               rpcHubConnections = m_connectionsByHostId.Where((item) => !item.Value.IsVirtual && item.Value.IsClient).ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            }

            bool checkConnectionAsyncCalled = false;
            bool doReset = false;

            foreach (RpcHubConnection rpcHubConnection in rpcHubConnections.Values)
            {
               try
               {
                  // Connections are checked one at a time with a 60-second timeout per call, so
                  // each unresponsive connection can add up to 60 s to a run.
                  RpcHubCheckConnectionReply reply = await m_rpcClient.GetProxyFactory<IRpcHubServer>(RpcHubServerServiceId).CreateProxy(rpcHubConnection.Connection, TimeSpan.FromSeconds(60)).CheckConnectionAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);

                  // Reset ends the loop, so connections after this one are not checked in this
                  // run.
                  if (reply.Status == RpcHubCheckConnectionStatus.Reset)
                  {
                     doReset = true;
                     Log.Hub.TraceWarning(new TC(m_tcms, 2441, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);
                     break;
                  }

                  Log.Hub.TraceInformation(new TC(m_tcms, 2446, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\", Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);
                  if (reply.ServersList != null)
                  {
                     await NewServersListAsync(rpcHubConnection, reply.ServersList, reply.ServersListRevisionNumber).ConfigureAwait(false);
                     serversList = reply.ServersList;
                     // The remaining requests in this loop carry the revision just received.
                     rpcHubCheckConnectionRequest.ServersListRevisionNumber = reply.ServersListRevisionNumber;
                  }

                  // A failed call records nothing, so the average reflects only servers that
                  // answered.
                  m_connectedClients.Record(reply.ConnectedClients);

                  checkConnectionAsyncCalled = true;
               }
               catch (Exception e)
               {
                  if (!IsDisposed)
                  {
                     if (rpcHubConnection.Connection.IsClosedOrClosing)
                     {
                        // Connection might be closing while we're in progress
                        Log.Hub.TraceWarning(new TC(m_tcms, 2467, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Disconnected", 
                           rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                     }
                     else
                     {
                        Log.Hub.TraceError(new TC(m_tcms, 2471, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId=\"{0}\", ConnectionId=\"{1}\"] Error: {2}", 
                           rpcHubConnection.HostId, rpcHubConnection.ConnectionId, e);
                     }
                  }
               }
            }

            if (doReset)
            {
               return true; // terminate further activity on this run
            }

            // New servers list
            if (serversList != null)
            {
               // Updates RequestUri for connected hosts found in the last list received. Hosts not
               // in the list keep their old URI.
               foreach (var item in serversList)
               {
                  RpcHubConnection rpcHubConnection;
                  if (m_connectionsByHostId.TryGetValue(item.Key, out rpcHubConnection))
                  {
                     rpcHubConnection.RequestUri = item.Value;
                  }
               }
            }
            // A connection was make to collect a new ServersList, if it's still not received, it means the target doesn't support returning it.
            else if (checkConnectionAsyncCalled && (rpcHubCheckConnectionRequest.ServersListRevisionNumber < m_serversListRevisionNumberToFetch))
            {
               // might as well clear it here
               lock (ThisLock)
               {
                  // Clearing both revisions stops further refresh attempts until a server
                  // announces a new one.
                  m_serversListRevisionNumber = m_serversListRevisionNumberToFetch = 0;
                  m_serversList = null;
               }
               Log.Hub.TraceWarning(new TC(m_tcms, 2503, nameof(CheckExistingConnectionsAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.CheckExistingConnectionsAsync - ServersList was expected but never retrieved.");
               return true; // terminate further activity on this run
            }
         }

         return false;
      }

      private async Task NewServersListAsync(RpcHubConnection rpcHubConnection, IReadOnlyDictionary<string, Uri> serversList, long serversListRevisionNumber)
      {
         lock (ThisLock)
         {
            m_serversListRevisionNumber = serversListRevisionNumber;
            m_serversList = serversList;
            // The revision to fetch only rises, so receiving a list older than one already
            // announced keeps the check pending.
            if (serversListRevisionNumber > m_serversListRevisionNumberToFetch)
            {
               m_serversListRevisionNumberToFetch = serversListRevisionNumber;
            }
         }

         // No lock, OK if changed in the middle of the caller
         string logString = string.Format(CultureInfo.InvariantCulture,
            "RpcHubClient.NewServersList - [Count={0}, RevisionNumber={1}]" + Environment.NewLine + "{{" + Environment.NewLine + "   {2}" + Environment.NewLine + "}}",
            serversList.Count, serversListRevisionNumber, string.Join("," + Environment.NewLine + "   ", serversList.Select(item => string.Format(CultureInfo.InvariantCulture, "{{ \"{0}\", \"{1}\" }}", item.Key, item.Value))));
         Log.Hub.TraceInformation(new TC(m_tcms, 2529, nameof(NewServersListAsync), @"Library\Hub\RpcHubClient.cs"), logString);
         await OnServersListReceivedAsync(new RpcHubServersListReceivedEventArgs(rpcHubConnection, serversList, serversListRevisionNumber)).ConfigureAwait(false);
      }

      /// <summary>
      /// Called by a server when its list changes. Example: holding 3 with nothing pending, a
      /// notice for 5 records 5 as pending, schedules a run after the given delay and replies 3. A
      /// second notice for 5 only replies 3.
      /// </summary>
      private Task<long> OnRefreshServersListAsync(RpcHubConnection from, long newRevisionNumber, TimeSpan delay)
      {
         lock (ThisLock)
         {
            // With no timer (after Dispose or while a restart is pending), the notice is ignored
            // and m_serversListRevisionNumberToFetch is left unchanged.
            if ((m_serversListRevisionNumber < newRevisionNumber) && (newRevisionNumber > m_serversListRevisionNumberToFetch) && (m_sequencedTimer != null))
            {
               Log.Hub.TraceInformation(new TC(m_tcms, 2551, nameof(OnRefreshServersListAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnRefreshServersListAsync - [From=\"{0}\", CurrentRevisionNumber={1}, RevisionNumberToFetch={2}, NewRevisionNumber={3}]",
                  from.HostId, m_serversListRevisionNumber, m_serversListRevisionNumberToFetch, newRevisionNumber);
               m_serversListRevisionNumberToFetch = newRevisionNumber;
               Log.Hub.TraceInformation(new TC(m_tcms, 2559, nameof(OnRefreshServersListAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.OnRefreshServersListAsync - Scheduling timer run...");
               Task.Run(() => m_sequencedTimer.ScheduleInAsync(delay, false, true));
            }

            // The reply is the revision currently held. It stays below the announced one until a
            // timer run fetches the list.
            return Task.FromResult(m_serversListRevisionNumber);
         }
      }

      /// <summary>
      /// Fisher–Yates shuffle on a copy; the input sequence is not modified.
      /// </summary>
      private static T[] Shuffle<T>(IEnumerable<T> uris)
      {
         Random random = new Random();
         T[] swapUris = uris.ToArray();

         // Each step swaps the last unshuffled slot with a random index at or below it, so every
         // element can end up anywhere.
         int n = swapUris.Length;
         while (n > 1)
         {
            // choose an element starting from the beginning of the collection 
            // this creates a shorter computation of the shuffle, while preserving randomness.
            int k = random.Next(n--);

            // swap start element with k (which could be the same)
            T temp = swapUris[n];
            swapUris[n] = swapUris[k];
            swapUris[k] = temp;
         }

         return swapUris;
      }

      /// <summary>
      /// Raised by the RpcClient after it restarts. Hub state is cleared, and a new timer makes an
      /// immediate run to reconnect.
      /// </summary>
      private Task RpcClient_RestartedAsync(EventArgs e)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2588, nameof(RpcClient_RestartedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_RestartedAsync"))
         {
            lock (ThisLock)
            {
               m_serversListRevisionNumber = m_serversListRevisionNumberToFetch = 0;
               m_serversList = null;

               // Lock order here is ThisLock, then m_connectionsByHostId. Code holding the
               // dictionary lock must not take ThisLock.
               lock (m_connectionsByHostId)
               {
                  m_connectionsByHostId.Clear();
                  Interlocked.Exchange(ref m_connections, new RpcHubConnection[0]);
               }

               if (m_sequencedTimer != null)
               {
                  m_sequencedTimer.DispatchAsync -= SequencedTimer_DispatchAsync;
               }
               try
               {
                  m_sequencedTimer?.Dispose();
               }
               finally
               {
                  m_sequencedTimer = null;
               }

               m_sequencedTimer = new SequencedTimer(m_options.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(), m_tcms);
               m_sequencedTimer.DispatchAsync += SequencedTimer_DispatchAsync;
               Log.Hub.TraceInformation(new TC(m_tcms, 2607, nameof(RpcClient_RestartedAsync), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RpcClient_RestartedAsync - Scheduling timer run...");
               // Started through Task.Run so the ThisLock section does not wait for the run.
               Task.Run(() => m_sequencedTimer.ScheduleInAsync(run: true, delay: TimeSpan.Zero, waitForInitialRun: true));
            }

            return Tasks.CompletedTask;
         }
      }

      /// <summary>
      /// The system raises this on its own thread for any address change. The handler only asks for
      /// an immediate run, which reconnects whatever is missing.
      /// </summary>
      private void NetworkChange_NetworkAddressChanged(object sender, EventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 2619, nameof(NetworkChange_NetworkAddressChanged), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.NetworkChange_NetworkAddressChanged"))
         {
            lock (ThisLock)
            {
               // m_sequencedTimer is null after Dispose or while a restart is pending; the change
               // is then ignored.
               if (m_sequencedTimer != null)
               {
                  Log.Hub.TraceInformation(new TC(m_tcms, 2625, nameof(NetworkChange_NetworkAddressChanged), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.NetworkChange_NetworkAddressChanged - Scheduling timer run...");
                  Task.Run(() => m_sequencedTimer.ScheduleInAsync(run: true, delay: TimeSpan.Zero, waitForInitialRun: true));
               }
            }
         }
      }

      /// <summary>
      /// Gets a shared instance of RpcHubClient subclass or creates one if it doesn't already exists.
      /// </summary>
      /// <typeparam name="T">The type of client to instantiate.</typeparam>
      /// <param name="instanceName">An optional instance name to allow multiple instances of the same type.</param>
      /// <returns>An instance of RpcHubClient subclass</returns>
      protected static T GetInstance<T>(string instanceName, Func<T> newInstance) where T : RpcHubClient
      {
         // Null is rejected, but an empty string is a valid name.
         if (instanceName == null)
         {
            throw new ArgumentNullException(nameof(instanceName));
         }
         if (newInstance == null)
         {
            throw new ArgumentNullException(nameof(newInstance));
         }

         // The key uses typeof(T), so the same name under two client types gives two separate
         // instances.
         var instanceKey = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            T instance;
            WeakReference weakReference;
            // An existing live instance gets one more reference, and the caller owes a Dispose for
            // it.
            if (s_instances.TryGetValue(instanceKey, out weakReference) && weakReference.IsAlive)
            {
               instance = (T)weakReference.Target;
               instance.AddRef();
            }
            else
            {
               instance = newInstance();
               // Dispose removes the entry by a key built from GetType(), so an instance of any
               // type other than T would leave its key behind.
               if (instance.GetType() != typeof(T))
               {
                  throw new InvalidOperationException("Plymorphism not allowed. Instance must be of exactly the same type as typeof(T).");
               }
               // Registered weakly, so the registry alone does not keep the instance alive.
               s_instances.Add(instanceKey, new WeakReference(instance, trackResurrection: true));
            }

            return instance;
         }
      }

      /// <summary>
      /// Each AddRef must be matched by one Dispose. Teardown happens when the count returns to
      /// zero.
      /// </summary>
      public void AddRef()
      {
         Interlocked.Increment(ref m_refCount);
      }

      /// <summary>
      /// Matches any client type with this name and returns the first one found. No reference is
      /// added, so this lookup creates no Dispose obligation.
      /// </summary>
      public static RpcHubClient LookupInstance(string instanceName)
      {
         string instanceNameKeySuffix = ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            return s_instances.Where((item) => item.Key.EndsWith(instanceNameKeySuffix, StringComparison.Ordinal) && item.Value.IsAlive).Select((item) => (RpcHubClient)item.Value.Target).FirstOrDefault();
         }
      }

      /// <summary>
      /// Exact type lookup. Like the other overload, it does not raise the count.
      /// </summary>
      public static T LookupInstance<T>(string instanceName) where T : RpcHubClient
      {
         var instanceKey = typeof(T).AssemblyQualifiedName + ", InstanceName=" + instanceName;

         lock (s_instances)
         {
            WeakReference weakReference;
            if (s_instances.TryGetValue(instanceKey, out weakReference) && weakReference.IsAlive)
            {
               return (T)weakReference.Target;
            }

            return null;
         }
      }

      public static RpcHubClient[] GetInstances()
      {
         lock (s_instances)
         {
            return s_instances.Where((item) => item.Value.IsAlive).Select((item) => (RpcHubClient)item.Value.Target).ToArray();
         }
      }

      public static T[] GetInstances<T>() where T : RpcHubClient
      {
         lock (s_instances)
         {
            return s_instances.Where((item) => item.Value.IsAlive && (item.Value.Target.GetType() == typeof(T))).Select((item) => (T)item.Value.Target).ToArray();
         }
      }

      /// <summary>
      /// Scheduled 10 seconds after a timer run asks for a restart. It blocks a thread-pool thread
      /// until RestartAsync completes, and errors are only logged.
      /// </summary>
      protected void RestartOwner(object state)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 3070, nameof(RestartOwner), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ReStartOwner"))
         {
            try
            {
               // A disposed instance is not restarted.
               if (m_refCount == 0)
               {
                  return;
               }

               var owner = Owner;

               if (owner != null)
               {
                  owner.RestartAsync().Wait();
               }
            }
            catch (Exception e)
            {
               Log.Hub.TraceError(new TC(m_tcms, 3085, nameof(RestartOwner), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.ReStartOwner - Error: {0}", e);
            }
         }
      }

      #region Gateway

      /// <summary>
      /// Applies a gateway's add/remove notice to both the hub dictionary and rpcOwner's connection
      /// table, under the m_connectionsByHostId lock. The Added and Removed events are raised while
      /// that lock is still held, so their handlers run inside it.
      /// </summary>
      internal void UpdateVirtualConnections(RpcClient rpcOwner, bool isClient, RpcHubConnection gatewayHubConnection, RpcHubGatewayUpdateConnectionsRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 3116, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               var gatewayRpcConnection = gatewayHubConnection.Connection;
               lock (m_connectionsByHostId)
               {
                  List<RpcHubConnection> removedVirtualConnections = null;
                  if (request.Removed != null)
                  {
                     removedVirtualConnections = new List<RpcHubConnection>();
                     foreach (var c in request.Removed)
                     {
                        // If disposal happens mid-loop the method returns at once. m_connections
                        // is then not rebuilt and no event is raised for this request.
                        if (m_refCount == 0)
                        {
                           // We were disposed, short circuit processing (avoid spuriously logging errors below)
                           return;
                        }

                        RpcHubConnection rpcHubConnection;
                        // A removal applies only while the HostId still maps to the same
                        // ConnectionId. A notice about an older connection of that host leaves the
                        // newer entry in place.
                        if (m_connectionsByHostId.TryGetValue(c.HostId, out rpcHubConnection) && (rpcHubConnection.ConnectionId == c.ConnectionId))
                        {
                           RpcHubConnection removedConnection;
                           m_connectionsByHostId.TryRemove(c.HostId, out removedConnection);
                           removedVirtualConnections.Add(removedConnection);
                           Log.Hub.TraceInformation(new TC(m_tcms, 3139, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Remove [{0}]", removedConnection);

                           // rpcOwner may be null, and then only the hub entry is removed.
                           if ((rpcOwner != null) && !rpcOwner.m_connections.TryRemove(c.ConnectionId, out RpcConnection connection))
                           {
                              // We were disposed, short circuit processing (avoid spuriously logging errors below)
                              if (m_refCount == 0)
                                 return;

                              Log.Hub.TraceWarning(new TC(m_tcms, 3145, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Remove [HostId \"{0}\", GatewayId=\"{1}\", ConnectSequence={2}, ConnectTime={3}] successfully removed from Hub collection but it doesn't exist in Rpc collection",
                                 c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                           }

                           // The disconnect is raised on the thread pool so its handlers do not
                           // run under the dictionary lock.
                           Task.Run(() => rpcHubConnection.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionRemoved, null, null));
                        }
                        else if ((rpcOwner != null) && rpcOwner.m_connections.TryRemove(c.ConnectionId, out RpcConnection _))
                        {
                           // We were disposed, short circuit processing (avoid spuriously logging errors below)
                           if (m_refCount == 0)
                              return;

                           Log.Hub.TraceWarning(new TC(m_tcms, 3161, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Remove [HostId \"{0}\", GatewayId=\"{1}\", ConnectSequence={2}, ConnectTime={3}] was not found in Hub collection but was successfully removed from Rpc collection",
                                 c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                        }
                     }
                  }

                  List<RpcHubConnection> addedVirtualConnections = null;
                  // Additions need rpcOwner to build connections; with a null owner they are
                  // ignored.
                  if ((rpcOwner != null) && (request.Added != null))
                  {
                     addedVirtualConnections = new List<RpcHubConnection>();
                     foreach (var c in request.Added)
                     {
                        if (m_refCount == 0)
                        {
                           // We were disposed, short circuit processing (avoid spuriously logging errors below)
                           return;
                        }

                        RpcHubConnection existingConnection;
                        // An existing entry blocks the add unless IncomingConnectionIsNewer says
                        // the incoming one is newer, so late or repeated notices cannot displace a
                        // newer connection.
                        if (m_connectionsByHostId.TryGetValue(c.HostId, out existingConnection) &&
                           !IncomingConnectionIsNewer(c.HostId, existingConnection.ConnectSequence, existingConnection.ConnectTime, c.ConnectSequence, c.ConnectTime))
                        {
                           // Not added because it's replaced/older than existing one
                           Log.Hub.TraceWarning(new TC(m_tcms, 3184, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Not adding [HostId \"{0}\", GatewayId=\"{1}\", ConnectSequence={2}, ConnectTime={3}] because existing connection [{4}] is newer", 
                              c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture),
                              existingConnection);
                           continue;
                        }

                        // The virtual connection sends through the gateway's connection. Its
                        // RequestUri is the gateway ConnectionId as a relative URI.
                        var rpcVirtualTransport = new RpcVirtualTransport(gatewayRpcConnection);
                        rpcVirtualTransport.InitHeader(c.ConnectionId);
                        var rpcConnection = new RpcConnection(rpcOwner, isClient, c.ConnectionId, rpcVirtualTransport, null, null, rpcOwner.m_bytesEnabled);
                        RpcHubConnection rpcHubConnection = new RpcHubConnection(this, rpcConnection, c.HostId, new Uri(gatewayRpcConnection.ConnectionId, UriKind.Relative), null, c.ConnectSequence, c.ConnectTime);
                        // Tag is set before OnConnected so RpcHubClientTarget.Connected can read
                        // it.
                        rpcConnection.Tag = rpcHubConnection;

                        // Client side registers first and then calls OnConnected. Server side
                        // calls OnConnecting first and then registers.
                        if (isClient) // There's no client connection handshake
                        {
                           var connectedEventArgs = new RpcClientConnectedEventArgs(rpcConnection);
                           rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                           rpcConnection.OnConnected(connectedEventArgs);
                        }
                        else
                        {
                           var serverConnectedEventArgs = new RpcServerConnectedEventArgs(rpcConnection);
                           rpcConnection.OnConnecting(serverConnectedEventArgs);
                           rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                        }

                        Log.Hub.TraceInformation(new TC(m_tcms, 3223, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Add [{0}]", rpcHubConnection);


                        // Replace
                        if (existingConnection != null)
                        {
                           // We were disposed, short circuit processing (avoid spuriously logging errors below)
                           if (m_refCount == 0)
                              return;

                           // Marked with the current revision; this path does not advance
                           // m_connectionsRevision. The events carry request.Revision instead.
                           existingConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, m_connectionsRevision);

                           Log.Hub.TraceWarning(new TC(m_tcms, 3231, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Add [HostId \"{0}\", GatewayId=\"{1}\", ConnectSequence={2}, ConnectTime={3}] replacing existing connection: [{4}]",
                              c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture), existingConnection);

                           if (!rpcOwner.m_connections.TryRemove(existingConnection.ConnectionId, out RpcConnection err))
                           {
                              // We were disposed, short circuit processing (avoid spuriously logging errors below)
                              if (m_refCount == 0)
                                 return;

                              Log.Hub.TraceError(new TC(m_tcms, 3243, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - Add: UNEXPECTED [HostId \"{0}\", GatewayId=\"{1}\", ConnectSequence={2}, ConnectTime={3}] was not found in Rpc collection",
                              c.HostId, c.ConnectionId, c.ConnectSequence.ToString(CultureInfo.InvariantCulture), c.ConnectTime.ToString(CultureInfo.InvariantCulture));
                           }

                           // Indexer assignment overwrites the existing entry, where TryAdd would
                           // leave it in place.
                           m_connectionsByHostId[c.HostId] = rpcHubConnection;
                        }
                        else
                        {
                           m_connectionsByHostId.TryAdd(c.HostId, rpcHubConnection);
                        }

                        addedVirtualConnections?.Add(rpcHubConnection);
                     }
                  }

                  // Rebuilt once after the whole request, so readers see all the additions and
                  // removals together.
                  Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());

                  if ((removedVirtualConnections != null) && (removedVirtualConnections.Count > 0))
                  {
                     OnVirtualConnectionsRemoved(new RpcHubVirtualConnectionsRemovedEventArgs(removedVirtualConnections, request.Revision));
                  }
                  if ((addedVirtualConnections != null) && (addedVirtualConnections.Count > 0))
                  {
                     OnVirtualConnectionsAdded(new RpcHubVirtualConnectionsAddedEventArgs(addedVirtualConnections, request.Revision));
                  }
               }
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3280, nameof(UpdateVirtualConnections), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.UpdateVirtualConnections - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// The gateway reports it can no longer reach the InterGateway for a virtual connection. That
      /// connection is removed and faulted with RpcInterGatewayNotFoundException.
      /// </summary>
      internal void GatewayForwardFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 3300, nameof(GatewayForwardFailed), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.GatewayForwardFailed - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               RemoveFaultedVirtualConnection(rpcOwner, request.ConnectionId,
                  (rpcHubConnection) => new RpcInterGatewayNotFoundException(string.Format(CultureInfo.CurrentCulture,
                     "Gateway for: [{0}] is no longer connected to the requested InterGateway for: [{1}]", gatewayHubConnection, rpcHubConnection != null ? rpcHubConnection.ToString() : "ConnectionId=\"" + request.ConnectionId + "\"")));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3314, nameof(GatewayForwardFailed), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.GatewayForwardFailed - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// The gateway reached the InterGateway, but no remote virtual connection matched. The
      /// connection is removed and faulted with RpcGatewayDestinationNotFoundException.
      /// </summary>
      internal void GatewayDispatchFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 3334, nameof(GatewayDispatchFailed), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.GatewayDispatchFailed - From: [{0}]", gatewayHubConnection))
         {
            try
            {
               RemoveFaultedVirtualConnection(rpcOwner, request.ConnectionId,
                  (rpcHubConnection) => new RpcGatewayDestinationNotFoundException(string.Format(CultureInfo.CurrentCulture,
                     "Gateway for: [{0}] successfully contacted the requested InterGateway, but there's no corresponding remote virtual connection for: [{1}]", gatewayHubConnection, rpcHubConnection != null ? rpcHubConnection.ToString() : "ConnectionId=\"" + request.ConnectionId + "\"")));
            }
            catch (Exception e)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3348, nameof(GatewayDispatchFailed), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.GatewayDispatchFailed - From: [{0}]. Error: {1}", gatewayHubConnection, e);
               }
            }
         }
      }

      /// <summary>
      /// The exception is built by a delegate so its message can name the hub connection when one
      /// is found. The disconnect runs on the thread pool.
      /// </summary>
      private void RemoveFaultedVirtualConnection(RpcClient rpcOwner, string connectionId, Func<RpcHubConnection,Exception> exceptionToThrow)
      {
         RpcHubConnection rpcHubConnection;
         // Removal from rpcOwner's table comes first. If nothing was removed, rpcConnection is
         // null and nothing else happens.
         if (rpcOwner.m_connections.TryRemove(connectionId, out RpcConnection rpcConnection) && ((rpcHubConnection = rpcConnection.Tag as RpcHubConnection) != null))
         {
            Task.Run(() => rpcConnection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionFaulted, null, exceptionToThrow(rpcHubConnection)));

            // The hub entry is removed under the same lock the other writers use.
            lock (m_connectionsByHostId)
            {
               RpcHubConnection removedConnection;
               m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out removedConnection);
            }
         }
         else if (rpcConnection != null)
         {
            // This should never happen
            Log.Hub.TraceError(new TC(m_tcms, 3372, nameof(RemoveFaultedVirtualConnection), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.RemoveFaultedVirtualConnection - UNEXPECTED: Rpc connection ConnectionId=\"{0}\" does not have an associated Hub connection", rpcConnection.ConnectionId);
            Task.Run(() => rpcConnection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionFaulted, null, exceptionToThrow(null)));
         }
      }

      #endregion

      #region IDisposable Members

      /// <summary>
      /// True only when the count is exactly 0.
      /// </summary>
      public bool IsDisposed
      {
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         get
         {
            return m_refCount == 0;
         }
      }

      public void Dispose()
      {
         // Only the call that brings the count to zero tears down.
         if (Interlocked.Decrement(ref m_refCount) == 0)
         {
            try
            {
               // Registry removal and teardown happen under the registry lock, so GetInstance
               // cannot hand out this instance while it is being disposed.
               lock (s_instances)
               {
                  string instanceKey = GetType().AssemblyQualifiedName + ", InstanceName=" + m_instanceName;
                  s_instances.Remove(instanceKey);

                  Dispose(true);
               }
            }
            finally
            {
               GC.SuppressFinalize(this);
            }
         }
      }

      ~RpcHubClient()
      {
         Dispose(false);
      }

      protected int RefCount
      {
         get
         {
            return m_refCount;
         }
      }

      /// <summary>
      /// Every step has its own try/catch, so one failure does not stop the others.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         using (Log.Hub.TraceEntryExit(new TC(m_tcms, 3450, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose"))
         {
            try
            {
               // The static event would otherwise keep this instance reachable and keep scheduling
               // runs.
               NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
            }
            catch (Exception e)
            {
               Log.Hub.TraceError(new TC(m_tcms, 3459, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose - Error: {0}", e);
            }

            if (m_sequencedTimer != null)
            {
               try
               {
                  m_sequencedTimer.DispatchAsync -= SequencedTimer_DispatchAsync;
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3473, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose - Error: {0}", e);
               }

               try
               {
                  m_sequencedTimer.Dispose();
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3485, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose - Error: {0}", e);
               }
               m_sequencedTimer = null;
            }

            // Atomically takes m_rpcClient and clears the field, so only one caller disposes it.
            RpcClient owner = Interlocked.CompareExchange(ref m_rpcClient, null, m_rpcClient);

            if (owner != null)
            {
               try
               {
                  owner.RestartedAsync -= RpcClient_RestartedAsync;
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3502, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose - Error: {0}", e);
               }

               try
               {
                  owner.Dispose();
               }
               catch (Exception e)
               {
                  Log.Hub.TraceError(new TC(m_tcms, 3514, nameof(Dispose), @"Library\Hub\RpcHubClient.cs"), "RpcHubClient.Dispose - Error: {0}", e);
               }
            }
         }
      }
      #endregion

      /// <summary>
      /// Gets or sets the Options that control this RpcHubClient.
      /// </summary>
      protected RpcHubClientOptions Options
      {
          get { return m_options; }
          set { m_options = value; }
      }
   }
}
