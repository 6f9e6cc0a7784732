using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// A streaming source options the target may use to retrieve bytes for the streaming service.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingSource : DataContract
	{
		/// <summary>
		/// The streaming service will echo this back to the source when the streaming service
		/// is requesting streams.
		/// </summary>
		[DataMember(Order = 1)]
		public string Key { get; set; }

		/// <summary>
		/// The source will start streams matching the target properties.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public object Properties { get; set; }
	}

	/// <summary>
	/// The request for a streaming service to retrieve bytes for a target.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingGetSourcesRequest : DataContract
	{
		/// <summary>
		/// Additional criteria to filter sources by.
		/// </summary>
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public object Criteria { get; set; }

		/// <summary>
		/// Gets or sets extra properties indexed by the property name
		/// that are not defined in the contract.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public DynamicProperties Other { get; set; }
	}

	/// <summary>
	/// Returns liste of streaming sources.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingGetSourcesReply : DataContract
	{
		/// <summary>
		/// Sources for streaming services.
		/// </summary>
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public List<RpcStreamingSource> Sources { get; set; }

		/// <summary>
		/// Additional outputs from the streamer/source.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public object Properties { get; set; }

		/// <summary>
		/// Gets or sets extra properties indexed by the property name
		/// that are not defined in the contract.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public DynamicProperties Other { get; set; }
	}

	/// <summary>
	/// A streaming target options the source can use to upload bytes to the target.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingTarget : DataContract
	{
		/// <summary>
		/// The streaming service will echo this back to the target when the streaming service
		/// is requesting streams.
		/// </summary>
		[DataMember(Order = 1)]
		public string Key { get; set; }

		/// <summary>
		/// The unique ID the source would send back to the streaming service
		/// to receive the streams.
		/// </summary>
		[DataMember(Order = 2)]
		public int Id { get; set; }

		/// <summary>
		/// The target is asking the streaming service to start streaming
		/// from the source matching these properties.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public object Properties { get; set; }
	}

	/// <summary>
	/// The request for a streaming service forward streams to another target.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingSendStreamsRequest : DataContract
	{
		/// <summary>
		/// Targets for streaming service to forward source sources to.
		/// </summary>
		[DataMember(Order = 1, EmitDefaultValue = false)]
		public List<RpcStreamingTarget> Targets { get; set; }

		/// <summary>
		/// Additional inputs to specify criteria for sending streams.
		/// </summary>
		[DataMember(Order = 2, EmitDefaultValue = false)]
		public object Properties { get; set; }

		/// <summary>
		/// Gets or sets extra properties indexed by the property name
		/// that are not defined in the contract.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = false)]
		public DynamicProperties Other { get; set; }
	}

	/// <summary>
	/// Returns a response of sending stream(s).
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/Obrotro.Networking.WebSocket")]
	public class RpcStreamingSendStreamsReply : DataContract
	{
	}

	/// <summary>
	/// The event args that contain all the details about a request to get sources.
	/// </summary>
	public class GetSourcesEventArgs : EventArgs
	{
		/// <summary>
		/// The reply and its empty Sources list exist before any handler runs. Handlers can add
		/// sources without null checks, and a request with no handlers still returns an empty list
		/// rather than null.
		/// </summary>
		internal GetSourcesEventArgs()
		{
			Reply = new RpcStreamingGetSourcesReply()
			{
				Sources = new List<RpcStreamingSource>()
			};
		}

		/// <summary>
		/// The <see cref="RpcConnection"/> that the request came from.
		/// </summary>
		public RpcConnection Connection { get; internal set; }

		/// <summary>
		/// Gets the request object containing the details of what the action is.
		/// </summary>
		public RpcStreamingGetSourcesRequest Request { get; internal set; }

		/// <summary>
		/// Gets the reply object that will be sent back to the client.
		/// </summary>
		public RpcStreamingGetSourcesReply Reply { get; private set; }

		/// <summary>
		/// Gets whether the action has been handled or not.
		/// </summary>
		public bool IsHandled { get; private set; }
	}

	/// <summary>
	/// The event args that contain all the details about a request to send streams.
	/// </summary>
	public class SendStreamsEventArgs : EventArgs
	{
		/// <summary>
		/// The reply is created up front so the one returned to the peer is never null, even when
		/// no handler is attached.
		/// </summary>
		internal SendStreamsEventArgs()
		{
			Reply = new RpcStreamingSendStreamsReply();
		}

		/// <summary>
		/// The <see cref="RpcConnection"/> that the request came from.
		/// </summary>
		public RpcConnection Connection { get; internal set; }

		/// <summary>
		/// Gets the request object containing the details of what the action is.
		/// </summary>
		public RpcStreamingSendStreamsRequest Request { get; internal set; }

		/// <summary>
		/// Gets the reply object that will be sent back to the client.
		/// </summary>
		public RpcStreamingSendStreamsReply Reply { get; private set; }

		/// <summary>
		/// Gets whether the action has been handled or not.
		/// </summary>
		public bool IsHandled { get; private set; }
	}

	/// <summary>
	/// This is the per-connection endpoint for IRpcStreamer calls. It keeps no state of its own
	/// beyond the connection and owner. Every request is passed to the owning RpcStreamer's hooks,
	/// with the event args tagged with the connection it serves.
	/// </summary>
	internal class RpcStreamerService : IRpcStreamer, IDisposable
	{
		public RpcStreamerService(RpcStreamer rpcStreamer, RpcConnection connection)
		{
			using (Log.RpcDebug.TraceEntryExit("RpcStreamerService.Ctor"))
			{
				Streamer = rpcStreamer;
				Connection = connection;
			}
		}

		RpcStreamingGetSourcesReply IRpcStreamer.GetSources(RpcStreamingGetSourcesRequest request)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamerService.GetSources"))
			{
				// One event args instance is shared by the before and after hooks. Changes a
				// before hook makes to Reply are visible to the after hook and end up in the
				// returned reply.
				var eventArgs = new GetSourcesEventArgs()
				{
					Connection = Connection,
					Request = request
				};

				// The after hook runs even when the before hook throws. The synchronous hooks do
				// not catch, so that exception propagates to the caller once the after hook
				// finishes. If the after hook also throws, its exception replaces the first.
				try
				{
					Streamer.OnBeforeGetSources(eventArgs);
				}
				finally
				{
					Streamer.OnAfterGetSources(eventArgs);
				}

				return eventArgs.Reply;
			}
		}

		async Task<RpcStreamingGetSourcesReply> IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest request)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamerService.GetSourcesAsync"))
			{
				var eventArgs = new GetSourcesEventArgs()
				{
					Connection = Connection,
					Request = request
				};

				// The default async hooks catch and log handler errors. Unless a subclass
				// overrides them, the reply is returned even after a failing handler.
				try
				{
					await Streamer.OnBeforeGetSourcesAsync(eventArgs).ConfigureAwait(false);
				}
				finally
				{
					// Awaiting inside finally keeps the after hook strictly after the before hook,
					// whether that hook completed or faulted.
					await Streamer.OnAfterGetSourcesAsync(eventArgs).ConfigureAwait(false);
				}

				return eventArgs.Reply;
			}
		}

		async Task<RpcStreamingSendStreamsReply> IRpcStreamer.SendStreamsAsync(
			RpcStreamingSendStreamsRequest request)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamerService.SendStreamsAsync"))
			{
				var eventArgs = new SendStreamsEventArgs()
				{
					Connection = Connection,
					Request = request
				};

				// This follows the same before/after ordering as GetSourcesAsync, sharing one
				// event args so the after hook sees the same Reply.
				try
				{
					await Streamer.OnBeforeSendStreamsAsync(eventArgs).ConfigureAwait(false);
				}
				finally
				{
					await Streamer.OnAfterSendStreamsAsync(eventArgs).ConfigureAwait(false);
				}

				return eventArgs.Reply;
			}
		}

		public void Dispose()
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamingService.Dispose"))
			{
				// SuppressFinalize sits in finally so the finalizer is skipped even if
				// Dispose(bool) throws.
				try
				{
					Dispose(true);
				}
				finally
				{
					GC.SuppressFinalize(this);
				}
			}
		}

		/// <summary>
		/// The finalizer runs only if Dispose was never called.
		/// </summary>
		~RpcStreamerService()
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamingService.~RpcStreamingService"))
			{
				Dispose(false);
			}
		}

		/// <summary>
		/// No resources are held here. An override should release managed objects only when
		/// disposing is true and touch none when it is false.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			using (Log.RpcDebug.TraceEntryExit("RpcStreamingService.Dispose({0})", disposing))
			{

			}
		}

		protected RpcConnection Connection { get; private set; }

		protected RpcStreamer Streamer { get; private set; }
	}

	/// <summary>
	/// A class that will start a connection to retrieve bytes for a process
	/// or to stream bytes to another process.
	/// </summary>
	public class RpcStreamer : IDisposable
	{
		/// <summary>
		/// Gets the inbound service that the sources will connect to.
		/// </summary>
		public RpcService Inbound { get; protected set; }

		/// <summary>
		/// Gets the outbound proxy the target will use to request streams
		/// to be sent to them.
		/// </summary>
		public RpcProxy Outbound { get; protected set; }

		/// <summary>
		/// This event is raised when a source wants to get sources/target to stream bytes to.
		/// </summary>
		public event EventHandler<GetSourcesEventArgs> BeforeGetSources;

		/// <summary>
		/// This event is raised after a source is done sending back a list of sources/target to stream to.
		/// </summary>
		public event EventHandler<GetSourcesEventArgs> AfterGetSources;

		/// <summary>
		/// This event is raised when a source wants to get sources/target to stream bytes to.
		/// </summary>
		public event AsyncEventHandler<GetSourcesEventArgs> BeforeGetSourcesAsync;

		/// <summary>
		/// This event is raised after a source is done sending back a list of sources/target to stream to.
		/// </summary>
		public event AsyncEventHandler<GetSourcesEventArgs> AfterGetSourcesAsync;

		/// <summary>
		/// This event is raised when before a target invokes a request to send streams.
		/// </summary>
		public event AsyncEventHandler<SendStreamsEventArgs> BeforeSendStreamsAsync;

		/// <summary>
		/// This event is raised after a target has forwarded bytes.
		/// </summary>
		public event AsyncEventHandler<SendStreamsEventArgs> AfterSendStreamsAsync;

		/// <summary>
		/// This event is raised after bytes have been read from the stream.
		/// </summary>
		public event EventHandler<BytesReadEventArgs> BytesRead;

		/// <summary>
		/// This event is raised after bytes have been written to the stream.
		/// </summary>
		public event EventHandler<BytesWrittenEventArgs> BytesWritten;

		/// <summary>
		/// Initializes a new instance of the <see cref="RpcStreamer"/> class.
		/// </summary>
		/// <param name="serviceId">The service ID to use for the inbound service and outbound proxy, or null for the default.</param>
		public RpcStreamer(string serviceId = null)
		{
			using (Log.RpcDebug.TraceEntryExit("RpcStreamer.Ctor"))
			{
				// The factory lambda captures this streamer, so each connection gets its own
				// RpcStreamerService that raises this instance's events and overridable hooks.
				Inbound = new RpcService<IRpcStreamer, RpcStreamerService>((c) => new RpcStreamerService(this, c));
				Outbound = new RpcProxy<IRpcStreamer>();

				if (serviceId != null)
				{
					// The service and proxy share one ID so that a peer's proxy with the same ID
					// reaches this service. With null, both keep their own default IDs.
					Inbound.ServiceId = Outbound.ServiceId = serviceId;
				}
			}
		}

		/// <summary>
		/// Called when the streamer is about to get a list of sources/targets for streaming bytes.
		/// </summary>
		/// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
		protected internal virtual void OnBeforeGetSources(GetSourcesEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeGetSources"))
			{
				// Copying the delegate to a local means a handler removed on another thread
				// between the check and the call cannot cause a NullReferenceException.
				var handler = BeforeGetSources;
				if (handler != null) handler(this, eventArgs);
			}
		}

		/// <summary>
		/// Called after the streamer has gotten a list of sources/targets for streaming bytes.
		/// </summary>
		/// <remarks>
		/// You can override this method.
		/// </remarks>
		/// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
		protected internal virtual void OnAfterGetSources(GetSourcesEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterGetSources"))
			{
				var handler = AfterGetSources;
				if (handler != null) handler(this, eventArgs);
			}
		}

		/// <summary>
		/// Called when the streamer is about to get a list of sources/targets for streaming bytes.
		/// </summary>
		/// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
		protected internal virtual async Task OnBeforeGetSourcesAsync(GetSourcesEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeGetSourcesAsync"))
			{
				// Handler errors are logged and swallowed so a failing subscriber does not fail
				// the RPC. The caller cannot tell from the reply that a handler failed.
				try
				{
					AsyncEventHandler<GetSourcesEventArgs> handler = BeforeGetSourcesAsync;
					if (handler != null) await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Log.Hub.TraceError("RpcStreamer.OnBeforeGetSourcesAsync - Error: {0}", ex);
				}
			}
		}

		/// <summary>
		/// Called after the streamer has gotten a list of sources/targets for streaming bytes.
		/// </summary>
		/// <remarks>
		/// You can override this method.
		/// </remarks>
		/// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
		protected internal virtual async Task OnAfterGetSourcesAsync(GetSourcesEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterGetSourcesAsync"))
			{
				try
				{
					AsyncEventHandler<GetSourcesEventArgs> handler = AfterGetSourcesAsync;
					if (handler != null) await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Log.Hub.TraceError("RpcStreamer.OnAfterGetSourcesAsync - Error: {0}", ex);
				}
			}
		}

		/// <summary>
		/// Called before a target is forwarding streams from a source.
		/// </summary>
		/// <param name="eventArgs">The <see cref="SendStreamsEventArgs"/> instance containing the event data.</param>
		protected internal virtual async Task OnBeforeSendStreamsAsync(SendStreamsEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnBeforeSendStreamsAsync"))
			{
				// As with the get-sources hooks, errors are logged and not rethrown, so the after
				// hook and reply still follow.
				try
				{
					AsyncEventHandler<SendStreamsEventArgs> handler = BeforeSendStreamsAsync;
					if (handler != null) await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Log.Hub.TraceError("RpcStreamer.OnBeforeSendStreamsAsync - Error: {0}", ex);
				}
			}
		}

		/// <summary>
		/// Called after a target is forwarding streams from a source.
		/// </summary>
		/// <param name="eventArgs">The <see cref="SendStreamsEventArgs"/>.</param>
		protected internal virtual async Task OnAfterSendStreamsAsync(SendStreamsEventArgs eventArgs)
		{
			using (Log.Rpc.TraceEntryExit("RpcStreamer.OnAfterSendStreamsAsync"))
			{
				try
				{
					AsyncEventHandler<SendStreamsEventArgs> handler = AfterSendStreamsAsync;
					if (handler != null) await handler.InvokeAsync(eventArgs).ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					Log.Hub.TraceError("RpcStreamer.OnAfterSendStreamsAsync - Error: {0}", ex);
				}
			}
		}

		/// <summary>
		/// Calls the <see cref="BytesRead"/> event.
		/// </summary>
		/// <param name="rpcBytesSourceStream">The streamer source bytes stream.</param>
		/// <param name="byteCount">The number of bytes that were read.</param>
		protected virtual void OnBytesRead(IRpcBytesSourceStream rpcBytesSourceStream, int byteCount)
		{
			// The null-conditional reads the event field once, giving the same protection against
			// concurrent unsubscribe as a local copy.
			BytesRead?.Invoke(this, new BytesReadEventArgs(rpcBytesSourceStream, byteCount));
		}

		/// <summary>
		/// Calls the <see cref="BytesWritten"/> event.
		/// </summary>
		/// <param name="rpcBytesTargetStream">The streamer target bytes stream.</param>
		/// <param name="byteCount">The number of bytes that were written.</param>
		protected virtual void OnBytesWritten(IRpcBytesTargetStream rpcBytesTargetStream, int byteCount)
		{
			BytesWritten?.Invoke(this, new BytesWrittenEventArgs(rpcBytesTargetStream, byteCount));
		}

		#region IDisposable implementation

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		/// <summary>
		/// Finalizes an instance of the <see cref="RpcStreamer"/> class.
		/// </summary>
		~RpcStreamer()
		{
			// This is reached only if Dispose was never called. With disposing false, other
			// managed objects may already have been finalized.
			Dispose(false);
		}

		/// <summary>
		/// Cleans up any resources being used in server and client classes.
		/// </summary>
		/// <param name="disposing">Whether it is being called from a deterministic destruct (Dispose). If false, the dispose however still occurs, but is coming from the GC</param>
		protected virtual void Dispose(bool disposing)
		{
			// The body is empty, so disposing releases nothing. A subclass overriding this should
			// still call the base so the trace stays paired.
			using (Log.RpcDebug.TraceEntryExit("RpcStreamer.Dispose({0})", disposing))
			{

			}
		}

		#endregion
	}
}
