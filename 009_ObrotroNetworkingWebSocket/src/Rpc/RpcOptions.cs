using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// The configuration for the RPC layer of a connection.
	/// </summary>
	public sealed class RpcOptions
	{
		/// <summary>
		/// Defines the set of all RPCs in which this Endpoint can invoke on the remote host.
		/// </summary>
		internal IEnumerable<RpcProxy> m_rpcProxies;

		/// <summary>
		/// Defines the set of all RPCs in which the remote host can invoke on this Endpoint.
		/// </summary>
		internal IEnumerable<RpcService> m_rpcServices;

		/// <summary>
		/// Defines the <see cref="IRpcEncodersFactory"/> instance used to serialize and deserialize
		/// RPC messages.
		/// </summary>
		/// <seealso cref="CreateDefaultEncodersFactory"/>
		internal IRpcEncodersFactory m_encodersFactory;

		/// <summary>
		/// A list of additional concrete encoder types, outside those defined in the contract.
		/// </summary>
		internal IEnumerable<Type> m_additionalEncoderKnownTypes;

		/// <summary>
		/// A list of additional concrete decoder types, outside those defined in the contract.
		/// </summary>
		internal IEnumerable<Type> m_additionalDecoderKnownTypes;

		/// <summary>
		/// Specifies the <see cref="IDispatchThreadPool"/> for delivering all one-way RPC messages.
		/// </summary>
		internal IDispatchThreadPool m_oneWayDispatchThreadPool;

		/// <summary>
		/// Specifies the <see cref="IDispatchThreadPool"/> for delivering RPC responses.
		/// </summary>
		internal IDispatchThreadPool m_dispatchThreadPool;

		/// <summary>
		/// Specifies the <see cref="IDispatchThreadPool"/> for the long running RPC calls to
		/// not block the dispatch thread pool.
		/// </summary>
		internal IDispatchThreadPool m_asyncDispatchThreadPool;

		/// <summary>
		/// Specifies the <see cref="RpcBytesService"/> instance used to process bytes.
		/// </summary>
		internal RpcBytesService m_bytesService;

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> for delivering bytes service events .
		/// </summary>
		/// <seealso cref="BytesService"/>
		internal IDispatchThreadPool m_bytesDispatchThreadPool;

		/// <summary>
		/// Specifies the <see cref="IDispatchThreadPool"/> for processing the send queue of
		/// the connection.
		/// </summary>
		/// <remarks>
		/// Only the queue for RPC messages uses the send queue processing. rpc byte streaming
		/// shall use the <see cref="StreamingQueueThreadPool"/>.
		/// </remarks>
		internal IDispatchThreadPool m_sendQueueThreadPool;

		/// <summary>
		/// Specifies the <see cref="IDispatchThreadPool"/> for processing the streaming send queue
		/// of the connection.
		/// </summary>
		internal IDispatchThreadPool m_streamingQueueThreadPool;

		/// <summary>
		/// Counts holders of read-only mode instead of storing a flag. Overlapping starts each add
		/// one, and the options stay locked until every holder has released. Any nonzero value
		/// means locked.
		/// </summary>
		private int m_readOnlyCounter;

		/// <summary>
		/// Defines whether raw serialization is dumped to output stream.
		/// Defaults to <c>false</c>.
		/// </summary>
		internal bool m_dumpSerialization = DefaultDumpSerialization;

		/// <summary>
		/// Defines the maximum number of messages to gather in a batch for a send operation.
		/// </summary>
		internal int m_maxBatchSize = DefaultMaxBatchSize;

		/// <summary>
		/// Defines the maximum messages to take off of a send queue into a message.
		/// </summary>
		/// <remarks>
		/// A reliable rpc message will only take messages up until an ack message needs to be creaetd.
		/// </remarks>
		internal short m_maxPendingAcks = DefaultMaxPendingAcks;

		/// <summary>
		/// Defines whether the ack message will include more than one batch ID.
		/// </summary>
		internal bool m_sendMultipleAcks = DefaultSendMultipleAcks;

		/// <summary>
		/// Defines whether the endpoint will enable byte contracts.
		/// </summary>
		internal bool m_bytesEnabled = DefaultBytesEnabled;

		/// <summary>
		/// Initializes a new instance of the <see cref="RpcOptions"/> class.
		/// </summary>
		public RpcOptions()
		{

		}

		/// <summary>
		/// Defines the set of all RPCs in which this Endpoint can invoke on the remote host.
		/// </summary>
		public IEnumerable<RpcProxy> Outbound
		{
			get
			{
				return m_rpcProxies;
			}
			set
			{
				ThrowIfReadOnly();
				m_rpcProxies = value;
			}
		}

		/// <summary>
		/// Adds <see cref="RpcProxy"/> instances to the <see cref="Outbound"/> list.
		/// </summary>
		/// <param name="proxies">The proxies to add.</param>
		public RpcOptions AddProxies(params RpcProxy[] proxies)
		{
			// Each call wraps the previous sequence in another lazy Concat, so the combined list
			// is built only when it is enumerated. A first call stores the params array itself. A
			// null array makes Concat throw ArgumentNullException once a list already exists, but
			// a first call simply stores null.
			m_rpcProxies = (m_rpcProxies != null) ? m_rpcProxies.Concat(proxies) : proxies;
			return this;
		}

		/// <summary>
		/// Defines the set of all RPCs in which the remote host can invoke on this Endpoint.
		/// </summary>
		public IEnumerable<RpcService> Inbound
		{
			get
			{
				return m_rpcServices;
			}
			set
			{
				ThrowIfReadOnly();
				m_rpcServices = value;
			}
		}

		/// <summary>
		/// Adds <see cref="RpcService"/> instances to the <see cref="Inbound"/> list.
		/// </summary>
		/// <param name="services">The services to add.</param>
		public RpcOptions AddServices(params RpcService[] services)
		{
			m_rpcServices = (m_rpcServices != null) ? m_rpcServices.Concat(services) : services;
			return this;
		}

		/// <summary>
		/// Defines the <see cref="IRpcEncodersFactory"/> instance used to serialize and deserialize
		/// RPC messages.
		/// </summary>
		/// <seealso cref="CreateDefaultEncodersFactory"/>
		public IRpcEncodersFactory EncodersFactory
		{
			get
			{
				return m_encodersFactory;
			}
			set
			{
				ThrowIfReadOnly();
				m_encodersFactory = value;
			}
		}

		/// <summary>
		/// A list of additional concrete encoder types.
		/// </summary>
		public IEnumerable<Type> AdditionalEncoderKnownTypes
		{
			get
			{
				return m_additionalEncoderKnownTypes;
			}
			set
			{
				ThrowIfReadOnly();
				m_additionalEncoderKnownTypes = value;
			}
		}

		/// <summary>
		/// Adds known <see cref="Type"/> instances to the <see cref="AdditionalEncoderKnownTypes"/>.
		/// </summary>
		/// <param name="knownTypes">The known types to add to the encoder list.</param>
		public RpcOptions AddEncoderKnownTypes(params Type[] knownTypes)
		{
			// This uses the same lazy chaining as AddProxies. The types are read only when an
			// encoder factory is created.
			m_additionalEncoderKnownTypes =
				m_additionalEncoderKnownTypes != null ?
				m_additionalEncoderKnownTypes.Concat(knownTypes) :
				knownTypes;
			return this;
		}

		/// <summary>
		/// A list of additional concrete decoder types.
		/// </summary>
		public IEnumerable<Type> AdditionalDecoderKnownTypes
		{
			get
			{
				return m_additionalDecoderKnownTypes;
			}
			set
			{
				ThrowIfReadOnly();
				m_additionalDecoderKnownTypes = value;
			}
		}

		/// <summary>
		/// Adds known <see cref="Type"/> instances to the <see cref="AdditionalDecoderKnownTypes"/>.
		/// </summary>
		/// <param name="knownTypes">The known types to add to the decoder list.</param>
		public RpcOptions AddDecoderKnownTypes(params Type[] knownTypes)
		{
			m_additionalDecoderKnownTypes =
				m_additionalDecoderKnownTypes != null ?
				m_additionalDecoderKnownTypes.Concat(knownTypes) :
				knownTypes;
			return this;
		}

		/// <summary>
		/// The default value for <see cref="DumpSerialization"/> when creating new <see cref="RpcOptions"/> instances.
		/// </summary>
		public static bool DefaultDumpSerialization
		{
			get;
			set;
		}

		/// <summary>
		/// Defines whether raw serialization is dumped to output stream.
		/// </summary>
		/// <remarks>
		/// Complete serialization output is excruciatingly verbose in order to debug any QoS issues.
		/// This debug output can be enabled by setting this property to true.
		/// </remarks>
		public bool DumpSerialization
		{
			get
			{
				return m_dumpSerialization;
			}
			set
			{
				// Comparing before ThrowIfReadOnly lets an assignment that changes nothing succeed
				// silently while the options are locked.
				if (value == m_dumpSerialization)
					return;

				ThrowIfReadOnly();
				m_dumpSerialization = value;
			}
		}

		/// <summary>
		/// The lowest value that <see cref="MaxBatchSize"/> can be.
		/// </summary>
		public static int LowestMaxBatchSize
		{
			get { return 0; }
		}

		/// <summary>
		/// The largest value that <see cref="MaxBatchSize"/> can be.
		/// </summary>
		public static int HighestMaxBatchSize
		{
			get { return 1000000; }
		}

		/// <summary>
		/// The default <see cref="MaxBatchSize"/> for new <see cref="RpcOptions"/> instances.
		/// </summary>
		public static int DefaultMaxBatchSize
		{
			get;
			set;
		}


		/// <summary>
		/// Defines the maximum number of messages to gather in a batch for a send operation.
		/// </summary>
		/// <remarks>
		/// Defaults to <see cref="DefaultMaxBatchSize"/>
		/// </remarks>
		public int MaxBatchSize
		{
			get
			{
				return m_maxBatchSize;
			}
			set
			{
				// The comparison uses the unclamped value. Assigning 5,000,000 when the field
				// already holds 1,000,000 still checks read-only, then clamps back to the same
				// number.
				if (value == m_maxBatchSize)
					return;

				ThrowIfReadOnly();
				// Out-of-range values are clamped, not rejected: -5 is stored as 0 and 2,000,000
				// as 1,000,000.
				if (value < LowestMaxBatchSize)
				{
					value = LowestMaxBatchSize;
				}
				if (value > HighestMaxBatchSize)
				{
					value = HighestMaxBatchSize;
				}

				m_maxBatchSize = value;
			}
		}

		/// <summary>
		/// The lowest value that <see cref="MaxPendingAcks"/> can be.
		/// </summary>
		public static short LowestMaxPendingAcks
		{
			get { return -1; }
		}

		/// <summary>
		/// The largest value that <see cref="MaxPendingAcks"/> can be.
		/// </summary>
		public static short HighestMaxPendingAcks
		{
			get { return short.MaxValue; }
		}

		/// <summary>
		/// The default <see cref="MaxPendingAcks"/> for new <see cref="RpcOptions"/> instances.
		/// </summary>
		public static short DefaultMaxPendingAcks
		{
			get;
			set;
		}


		/// <summary>
		/// Defines the maximum messages to take off of a send queue into a message.
		/// </summary>
		/// <remarks>
		/// A reliable rpc message will only take messages up until an ack message needs to be created.
		/// </remarks>
		public short MaxPendingAcks
		{
			get
			{
				return m_maxPendingAcks;
			}
			set
			{
				if (value == m_maxPendingAcks)
					return;

				ThrowIfReadOnly();
				// Anything below -1 is raised to -1 and traced, so -10 is stored as -1.
				if (value < LowestMaxPendingAcks)
				{
					value = LowestMaxPendingAcks;
					Log.Rpc.TraceInformation("RpcOptions - Setting MaxPendingAcks to {0} because it cannot be lower than LowestMaxPendingAcks", value);
				}
				if (value > HighestMaxPendingAcks)
				{
					value = HighestMaxPendingAcks;
					Log.Rpc.TraceInformation("RpcOptions - Setting MaxPendingAcks to {0} because it cannot be greater than HighestMaxPendingAcks", value);
				}

				m_maxPendingAcks = value;
			}
		}


		/// <summary>
		/// Defines whether the ack message will include more than one batch ID.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The ack frame has a choice for having a hole in the packets to it can ack
		/// a full range of batch IDs, or to have the receipient send every single
		/// batch ID that was sent.  For high packet drop networks, the full range type
		/// of ack message is not terribly useful, and it is better to be more detailed
		/// about which batch Ids were received.
		/// </para>
		/// </remarks>
		public static bool DefaultSendMultipleAcks
		{
			get;
			set;
		}

		/// <summary>
		/// Defines whether the ack message will include more than one batch ID.
		/// </summary>
		public bool SendMultipleAcks
		{
			get
			{
				return m_sendMultipleAcks;
			}
			set
			{
				if (value == m_sendMultipleAcks)
					return;

				ThrowIfReadOnly();
				m_sendMultipleAcks = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> for delivering all one-way RPC messages.
		/// </summary>
		public IDispatchThreadPool OneWayDispatchThreadPool
		{
			get
			{
				return m_oneWayDispatchThreadPool;
			}
			set
			{
				// Pools are compared by reference, so reassigning the same instance is allowed
				// while locked.
				if (value == m_oneWayDispatchThreadPool)
					return;

				ThrowIfReadOnly();
				m_oneWayDispatchThreadPool = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> instance for delivering RPC
		/// responses and request messages.
		/// </summary>
		/// <seealso cref="AsyncDispatchThreadPool"/>
		public IDispatchThreadPool DispatchThreadPool
		{
			get
			{
				return m_dispatchThreadPool;
			}
			set
			{
				if (value == m_dispatchThreadPool)
					return;

				ThrowIfReadOnly();
				m_dispatchThreadPool = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> instance for delivering RPC
		/// responses for asynchronous RPC requests.
		/// </summary>
		public IDispatchThreadPool AsyncDispatchThreadPool
		{
			get
			{
				return m_asyncDispatchThreadPool;
			}
			set
			{
				if (value == m_asyncDispatchThreadPool)
					return;

				ThrowIfReadOnly();
				m_asyncDispatchThreadPool = value;
			}
		}

		/// <summary>
		/// Creates a default <see cref="IRpcEncodersFactory"/> instance to be used to serialize
		/// RPC messages.
		/// </summary>
		/// <param name="useJson">Specifies whether it should use the <see cref="DataContractJsonRpcEncodersFactory"/>.</param>
		/// <param name="compressionLevel">The level of compression to use or null to disable compression.</param>
		/// <returns>
		/// This <see cref="RpcOptions"/> instance for a fluent interface.
		/// </returns>
		public RpcOptions CreateDefaultEncodersFactory(bool useJson = true, CompressionLevel? compressionLevel = null)
		{
			// The contract and known-type sequences are captured as they are held now. Call this
			// after every AddServices, AddProxies and Add...KnownTypes call, because later
			// additions replace the fields and never reach the factory built here. A null list is
			// passed on as null.
			var serviceContracts = (m_rpcServices != null) ? m_rpcServices.Select(inbound => inbound.ContractType) : null;
			var proxyContracts = (m_rpcProxies != null) ? m_rpcProxies.Select(outbound => outbound.ContractType) : null;

			if (useJson)
			{
				m_encodersFactory = new DataContractJsonRpcEncodersFactory(serviceContracts, proxyContracts, m_additionalEncoderKnownTypes, m_additionalDecoderKnownTypes);
			}
			else
			{
				m_encodersFactory = new DataContractRpcEncodersFactory(serviceContracts, proxyContracts, m_additionalEncoderKnownTypes, m_additionalDecoderKnownTypes);
			}

			// Without a compression level no StreamHook is assigned here, and the factory keeps
			// whatever hook it was built with.
			if (compressionLevel.HasValue)
			{
				// The hook is attached after the factory is chosen, so JSON and data-contract
				// encoders are compressed the same way.
				m_encodersFactory.StreamHook = new DeflateStreamHook() { CompressionLevel = compressionLevel.Value };
			}

			return this;
		}

		/// <summary>
		/// The default value for <see cref="BytesEnabled"/>.
		/// </summary>
		public static bool DefaultBytesEnabled
		{
			get;
			set;
		}

		/// <summary>
		/// Defines whether the endpoint will enable RPC byte contracts.
		/// </summary>
		public bool BytesEnabled
		{
			get
			{
				return m_bytesEnabled;
			}
			set
			{
				if (value == m_bytesEnabled)
				{
					return;
				}

				ThrowIfReadOnly();
				m_bytesEnabled = value;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="RpcBytesService"/> instance used to process bytes.
		/// </summary>
		public RpcBytesService BytesService
		{
			get
			{
				return m_bytesService;
			}
			set
			{
				// The service is compared by reference, so reassigning the same instance is
				// allowed while locked.
				if (value == m_bytesService)
				{
					return;
				}

				ThrowIfReadOnly();
				m_bytesService = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> for delivering bytes service events.
		/// </summary>
		/// <seealso cref="BytesService"/>
		public IDispatchThreadPool BytesDispatchThreadPool
		{
			get
			{
				return m_bytesDispatchThreadPool;
			}
			set
			{
				if (value == m_bytesDispatchThreadPool)
				{
					return;
				}

				ThrowIfReadOnly();
				m_bytesDispatchThreadPool = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> for processing the send queue of
		/// the connection.
		/// </summary>
		/// <remarks>
		/// Only the queue for RPC messages uses the send queue processing. rpc byte streaming
		/// shall use the <see cref="StreamingQueueThreadPool"/>.
		/// </remarks>
		public IDispatchThreadPool SendQueueThreadPool
		{
			get
			{
				return m_sendQueueThreadPool;
			}
			set
			{
				if (value == m_sendQueueThreadPool)
				{
					return;
				}

				ThrowIfReadOnly();
				m_sendQueueThreadPool = value;
			}
		}

		/// <summary>
		/// Defines the <see cref="IDispatchThreadPool"/> for processing the streaming send queue
		/// of the connection.
		/// </summary>
		public IDispatchThreadPool StreamingQueueThreadPool
		{
			get
			{
				return m_streamingQueueThreadPool;
			}
			set
			{
				if (value == m_streamingQueueThreadPool)
				{
					return;
				}

				ThrowIfReadOnly();
				m_streamingQueueThreadPool = value;
			}
		}

		/// <summary>
		/// Every property setter that would change a value calls this first. It throws
		/// InvalidOperationException while any holder keeps the options locked.
		/// </summary>
		private void ThrowIfReadOnly()
		{
			if (IsReadOnly)
				throw new InvalidOperationException("Options cannot be changed while started.");
		}

		/// <summary>
		/// Each assignment of true must be matched by exactly one assignment of false. An extra
		/// false drives the counter negative, and a negative count also reads as locked.
		/// </summary>
		internal bool IsReadOnly
		{
			get { return m_readOnlyCounter != 0; }
			set
			{
				if (value)
				{
					Interlocked.Increment(ref m_readOnlyCounter);
				}
				else
				{
					Interlocked.Decrement(ref m_readOnlyCounter);
				}
			}
		}

		/// <summary>
		/// The static constructor runs before any instance exists, so instance field initializers
		/// always copy these defaults. Changing a Default property later affects only instances
		/// constructed afterwards; existing instances keep their values.
		/// </summary>
		static RpcOptions()
		{
			DefaultDumpSerialization = false;
			DefaultMaxBatchSize = 1000;
			DefaultMaxPendingAcks = 2;
			DefaultSendMultipleAcks = true;
			DefaultBytesEnabled = true;
		}
	}
}
