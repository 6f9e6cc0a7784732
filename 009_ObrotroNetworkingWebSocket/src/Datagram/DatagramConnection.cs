using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Datagram;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Datagram
{
	/// <summary>
	/// One web socket connection. The transport field doubles as the connected flag and is cleared
	/// exactly once by Interlocked.Exchange.
	/// </summary>
	public sealed class DatagramConnection : IDatagramHandler // Implements IDatagramHandler by proxy. (does not uses inheritance, to prevent accidental exposure of the IDatagramHandler interface)
	{
		public static TimeSpan DefaultDisconnectTimeout { get { return TimeSpan.FromSeconds(10.0); } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal DatagramConnection(DatagramClient datagramClient, bool isClient, DatagramWebSocketTransport webSocketTransport)
		{
			this.m_owner = datagramClient;
			this.m_isClient = isClient;
			this.m_webSocketTransport = webSocketTransport;
			// The receiver is built once per connection by the service factory; it may be the
			// owner itself.
			this.m_datagramReceiver = this.m_owner.m_datagramService.GetTarget(this);	// Cached to speed-up invocation of receiver
		}

		public DatagramClient Owner { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return this.m_owner; } }

		public bool IsClient { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return this.m_isClient; } }

		public bool IsConnected { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return this.m_webSocketTransport != null; } }

		public object Tag { [MethodImpl(MethodImplOptions.AggressiveInlining)]get { return this.m_tag; } [MethodImpl(MethodImplOptions.AggressiveInlining)]set { this.m_tag = value; } }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Task<bool> DisconnectAsync(string statusDescription = null)
		{
			return this.DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, statusDescription);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Task<bool> DisconnectAsync(TimeSpan timeout, string statusDescription = null)
		{
			return this.DisconnectAsync(DisconnectedReason.LocalClose, timeout, statusDescription);
		}

		internal async Task<bool> DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string statusDescription = null)
		{
			// Cheap early exit. The Exchange below still decides the race between concurrent
			// callers.
			if (this.m_webSocketTransport == null) { return false; }  // already disconnected in one of calls to this function

			// Detach the transport, so that IsConnected and further calls notice that a Disconnect is in progress
			var webSocketTransport = Interlocked.Exchange(ref this.m_webSocketTransport, null);

			// Only the caller that took the transport goes on to close it; a transport already
			// closing gives false.
			if (webSocketTransport == null || webSocketTransport.IsClosedOrClosing) return false;

			// Wait for the Close to be processed
			await webSocketTransport.CloseAsync(reason, timeout, statusDescription)
				.ConfigureAwait(continueOnCapturedContext: false);

			return true; // if we get here, we did not already disconnect and we managed to send the close message
		}

		/// <summary>Serializes the data to be send using the specified callback.</summary>
		/// <param name="fillInData">Callback that writes the message content into the supplied stream.</param>
		public void Send(Action<Stream> fillInData)
		{
			// Kept outside the try so a half-written stream can be cleaned up if the callback or
			// the enqueue throws.
			SendStream segmentedStream = null;
			try
			{
				segmentedStream = new SendStream(System.Net.WebSockets.WebSocketMessageType.Binary);
				fillInData.Invoke(segmentedStream);
				// Sealed before it is queued, so the send loop never sees a stream that is still
				// being written.
				segmentedStream.Seal();
				// After a disconnect this field is null and the call throws
				// NullReferenceException, which the catch turns into ObjectDisposedException.
				this.m_webSocketTransport.EnqueueStream(segmentedStream);
			}
			catch (Exception e)
			{
				if (segmentedStream != null) { segmentedStream.Cleanup(); }

				ThrowObjectDisposedExceptionIApplicable(e);
				throw;
			}
		}

		/// <summary>Serializes the data to be send using the specified callback.</summary>
		/// <param name="fillInData">Callback that writes the message content into the supplied stream.</param>
		public void Send(Action<Stream> fillInData, bool isText)
		{
			SendStream segmentedStream = null;
			try
			{
				// Same as the binary overload, but the caller picks the frame type.
				segmentedStream = new SendStream(isText ? System.Net.WebSockets.WebSocketMessageType.Text : System.Net.WebSockets.WebSocketMessageType.Binary);
				fillInData.Invoke(segmentedStream);
				segmentedStream.Seal();
				this.m_webSocketTransport.EnqueueStream(segmentedStream);
			}
			catch (Exception e)
			{
				if (segmentedStream != null) { segmentedStream.Cleanup(); }

				ThrowObjectDisposedExceptionIApplicable(e);
				throw;
			}
		}

		public void Send(byte[] blob)
		{
			try
			{
				this.m_webSocketTransport.EnqueueBlob(blob, System.Net.WebSockets.WebSocketMessageType.Binary);
			}
			catch (Exception e)
			{
				ThrowObjectDisposedExceptionIApplicable(e);
				throw;
			}
		}

		public void Send(byte[] blob, bool isText)
		{
			try
			{
				this.m_webSocketTransport.EnqueueBlob(blob, isText ? System.Net.WebSockets.WebSocketMessageType.Text : System.Net.WebSockets.WebSocketMessageType.Binary);
			}
			catch (Exception e)
			{
				ThrowObjectDisposedExceptionIApplicable(e);
				throw;
			}
		}

		public void Send(string text)
		{
			try
			{
				// Text goes through the owner's encoding before it is queued as a text frame.
				this.m_webSocketTransport.EnqueueBlob(this.m_owner.m_encoding.GetBytes(text), System.Net.WebSockets.WebSocketMessageType.Text);
			}
			catch (Exception e)
			{
				ThrowObjectDisposedExceptionIApplicable(e);
				throw;
			}
		}

		/// <summary>
		/// Throws ObjectDisposedException only for a NullReferenceException raised while the
		/// transport or its pool is gone. In every other case it returns and the caller rethrows
		/// the original.
		/// </summary>
		private void ThrowObjectDisposedExceptionIApplicable(Exception exception)
		{
			var transport = this.m_webSocketTransport;

			// If the transport and its "m_sendQueueThreadPool" are both still there, the exception is passed on unchanged.
			if ((transport != null) && (transport.m_sendQueueThreadPool != null)) { return; }

			// The transport or its "m_sendQueueThreadPool" is null. The SegmentedStream, if any, has already been cleaned up.

			// If we recognize a NullReferenceException, we know that the null reference must have been the transport or "transport.m_sendQueueThreadPool".
			// We throw an ObjectDisposedException.
			// Note that this is a hack, to get better exceptions. Other exceptions will keep being thrown even though they could theoretically be caused by "transport.m_sendQueueThreadPool" being null.
			if (exception is NullReferenceException) { throw new ObjectDisposedException(this.ToString()); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		void IDatagramHandler.DatagramReceived(ReceiveStream receiveStream)
		{
			// Counted before dispatch, so the owner's byte total includes messages the receiver
			// fails on.
			Interlocked.Add(ref this.m_owner.m_transportBytesReceived, receiveStream.GetLength());

			this.m_datagramReceiver.DatagramReceived(this, receiveStream, receiveStream.GetMessageType() == System.Net.WebSockets.WebSocketMessageType.Text);
		}

		async Task IDatagramHandler.DisconnectedAsync(DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
		{
			if (exceptionCaught == null)
			{
				Log.Datagram.TraceEntry("DatagramConnection.DisconnectedAsync - Reason: {0}", reason);
			}
			else
			{
				Log.Datagram.TraceEntry("DatagramConnection.DisconnectedAsync - Reason: {0}, Caused by: {1}", reason, exceptionCaught.GetBaseException().Message);
			}

			try
			{
				// A receiver that is the owner is shared and must not be disposed with one
				// connection.
				if (this.m_datagramReceiver != this.m_owner)
				{
					var disposable = this.m_datagramReceiver as IDisposable;

					// A failing Dispose is logged so it cannot stop the close and the owner
					// notification.
					if (disposable != null) { try { disposable.Dispose(); } catch (Exception e) { Log.Datagram.TraceError("DatagramConnection.DisconnectedAsync - Error: {0}", e); } }

					this.m_datagramReceiver = null;
				}

				// Exchange races with DisconnectAsync; whichever side gets the transport closes
				// it.
				if (this.m_webSocketTransport != null)
				{
					// Make sure this.Disconnect function will stop interfering
					var webSocketTransport = Interlocked.Exchange(ref this.m_webSocketTransport, null);

					// Disconnect
					if (webSocketTransport != null)
					{
						try { await webSocketTransport.CloseAsync(reason, null).ConfigureAwait(continueOnCapturedContext: false); } catch (Exception e) { Log.Datagram.TraceError("DatagramConnection.DisconnectedAsync - WebSocketTransport.CloseAsync failed. Error: {0}", e); }
					}
				}

				// The owner is notified even when closing the transport failed.
				try { await this.m_owner.OnDisconnectedAsync(this, closeStatusDescription, exceptionCaught).ConfigureAwait(continueOnCapturedContext: false); } catch (Exception e) { Log.Datagram.TraceError("DatagramConnection.DisconnectedAsync - Error: {0}", e); }

			}
			finally
			{
				Log.Datagram.TraceExit("DatagramConnection.DisconnectedAsync");
			}
		}
		void IDatagramHandler.AddBytesSent(long count) { Interlocked.Add(ref this.m_owner.m_transportBytesSent, count); }

		internal readonly DatagramClient m_owner;
		private IDatagramReceiver m_datagramReceiver;
		private DatagramWebSocketTransport m_webSocketTransport;
		private readonly bool m_isClient;
		private object m_tag;
	}
}
