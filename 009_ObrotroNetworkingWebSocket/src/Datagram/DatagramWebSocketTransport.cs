/*
 * Queues outgoing message streams for one transport and sends them one at a time on a shared
 * dispatch thread pool. Enqueuing adds to the queue and raises a counter, and only the caller that
 * lifts it from 0 to 1 hands the transport to the pool. Each finished send lowers the counter and
 * dispatches again while items remain.
 */
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Datagram
{
	internal class DatagramWebSocketTransport : WebSocketTransport, IDispatchThreadPoolTarget
	{
		public DatagramWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, IDispatchThreadPool sendQueueThreadPool) : base(webSocket, sendQueueThreadPool) { }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnqueueStream(SegmentedStream segmentedStream)
		{
			this.m_sendQueue.Enqueue(segmentedStream);
			// Example: three quick sends give counts 1, 2 and 3, so only the first schedules
			// Dispatch; the other two are drained by the completion chain as the count falls to 2,
			// 1 and 0.
			if (Interlocked.Increment(ref this.m_queueCount) == 1) { this.m_sendQueueThreadPool.Enqueue(this); }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnqueueBlob(byte[] blob) { EnqueueStream(new SendStream(blob)); }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void EnqueueBlob(byte[] blob, WebSocketMessageType messageType) { EnqueueStream(new SendStream(blob, messageType)); }

		public void Dispatch()
		{
			try
			{
				// We are on the send-queue-thread-pool-thread
				SegmentedStream segmentedStream;
				if (this.m_sendQueue.TryDequeue(out segmentedStream))
				{
					try
					{
						SendStreamSegmentsAsync(segmentedStream).ContinueWith(
							(task) => // Called on the dispatch thread pool
							{
								try
								{
									this.m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
									segmentedStream.Cleanup();

									// The task has completed by now, so Wait only rethrows a send
									// failure for SendQueueWorkerCatch, after the bytes were
									// counted and the stream cleaned up.
									task.Wait(); // not actually waiting here, just throwing exceptions
								}
								catch (Exception exception) { SendQueueWorkerCatch(exception, segmentedStream); }
								finally
								{
									// Continue with next item in the queue
									if (Interlocked.Decrement(ref this.m_queueCount) > 0) { Dispatch(); }
								}
							}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, this.m_sendQueueThreadPool.TaskScheduler);
					}
					catch (Exception e)
					{
						// If starting the send throws, the item is finished here with the same
						// bookkeeping as the continuation, so the queue keeps draining.
						SendQueueWorkerCatch(e, segmentedStream);

						// Continue with next item in the queue
						if (Interlocked.Decrement(ref this.m_queueCount) > 0) { Dispatch(); }
						return;
					}
				}
				else
				{
					// The count said an item was pending but none was dequeued, so the transport
					// is handed back to the pool to try again.
					this.m_sendQueueThreadPool.Enqueue(this);
				}
			}
			catch (Exception e) { Tracing.Log.Core.TraceError("WebSocketTransport.Dispatch - Error: {0}", e); }
		}
	}
}
