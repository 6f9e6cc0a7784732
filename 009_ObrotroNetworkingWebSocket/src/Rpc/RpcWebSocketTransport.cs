/*
 * Sends RPC traffic over a real WebSocket, writing a 4-byte prefix per packet and draining a
 * shared queue of streams and acks. EnqueueStream and SendAck raise m_queueCount and schedule
 * Dispatch on the send thread pool only when the count rises from 0 to 1. Dispatch sends pending
 * acks first; otherwise DequeueStreams sends one queued stream or linked chain. Each completion
 * lowers m_queueCount by the work it finished, and while the count stays positive it calls
 * Dispatch or DequeueStreams again, so one chain of continuations does the sending.
 */
using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Rpc
{
    class RpcWebSocketTransport : WebSocketTransport, IDispatchThreadPoolTarget, IRpcWebSocketTransport
    {
        /// <summary>
        /// Acks owed to the peer. Each is also counted once in m_queueCount, and both counts drop
        /// by the same amount once those acks are sent.
        /// </summary>
        int m_acksToSend;
        /// <summary>
        /// When true, a batch of acks goes out as one 1-byte message holding the count; when false,
        /// as that many empty messages.
        /// </summary>
        readonly bool m_sendMultipleAcks;

        bool IRpcWebSocketTransport.IsVirtual
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        bool IRpcWebSocketTransport.IsGateway
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return false; }
        }

        /// <summary>
        /// On a little-endian machine the bytes are 00 00 FF FF. The returned 4 is where the packet
        /// body starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForRpcPacket(byte* p)
        {
            *(int*)p = unchecked((int)0xFFFF0000);
            return 4;
        }

        /// <summary>
        /// Same layout, but with FF FE in the last two bytes to mark a blob.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForBlob(byte* p)
        {
            *(int*)p = unchecked((int)0xFEFF0000);
            return 4;
        }

        /// <summary>
        /// Two zero bytes, then the low 16 bits of the stream id, big-endian; id 0x0203 gives 00 00
        /// 02 03.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe int IRpcWebSocketTransport.InitForStreaming(byte* p, int id)
        {
            *(short*)p = 0;
            p[2] = (byte)((id >> 8) & 0xFF);
            p[3] = (byte)(id & 0xFF);
            return 4;
        }

        /// <summary>
        /// A plain socket connection has no gateway header to overwrite.
        /// </summary>
        unsafe void IRpcWebSocketTransport.OverwriteHeader(GatewayHeader* p)
        {
            throw new NotSupportedException();
        }

        RpcConnection IRpcWebSocketTransport.Gateway
        {
            get { return null; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcWebSocketTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, IDispatchThreadPool sendQueueThreadPool)
            : base(webSocket, sendQueueThreadPool)
        {
            m_sendMultipleAcks = sendMultipleAcks;
        }

        /// <summary>
        /// Nothing to prepare here; RpcGatewayTransport overrides this to build the header it
        /// copies into packets.
        /// </summary>
        public virtual void InitGatewayHeader(string connectionId)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.EnqueueStream(SegmentedStream segmentedStream)
        {
            // The enqueue happens before the increment, so once the count includes the item a
            // dispatcher can dequeue it. Only the step from 0 to 1 schedules Dispatch; later items
            // are picked up by the chain already running.
            m_sendQueue.Enqueue(segmentedStream);
            if (Interlocked.Increment(ref m_queueCount) == 1)
                m_sendQueueThreadPool.Enqueue(this);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void IRpcWebSocketTransport.SendAck()
        {
            // Same pattern as EnqueueStream: the ack is recorded before m_queueCount counts it.
            Interlocked.Increment(ref m_acksToSend);
            if (Interlocked.Increment(ref m_queueCount) == 1)
                m_sendQueueThreadPool.Enqueue(this);
        }

        public void Dispatch()
        {
            try
            {
                // With no pool nothing can be scheduled, so the pass ends without touching the
                // counts.
                var sendQueueThreadPool = m_sendQueueThreadPool;
                if (sendQueueThreadPool == null)
                    return;

                var taskScheduler = sendQueueThreadPool.TaskScheduler;

                // A snapshot of pending acks; whenever it is positive, acks are served before
                // queued streams.
                var acksToSend = m_acksToSend;
                if (acksToSend > 0)
                {
                    switch (acksToSend)
                    {
                        case 1:
                            // A single ack is an empty binary message. Once it is sent,
                            // m_queueCount drops by one. If work remains, a stream is tried first,
                            // and Dispatch runs again only if none was taken.
                            Interlocked.Decrement(ref m_acksToSend);
                            m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task =>
                            {
                                Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack");
                                if (Interlocked.Decrement(ref m_queueCount) > 0)
                                {
                                    if (!DequeueStreams(taskScheduler))
                                        Dispatch();
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                            break;

                        default:
                            // Capped at 255 so the count fits the single byte sent below. For
                            // example, 300 pending acks send 255 now and leave 45 for a later
                            // pass.
                            if (acksToSend > 255)
                                acksToSend = 255;
                            // Only the amount being sent is removed, so acks added in the meantime
                            // stay counted.
                            Interlocked.Add(ref m_acksToSend, -acksToSend);

                            if (m_sendMultipleAcks)
                            {
                                m_webSocket.SendAsync(new ArraySegment<byte>(new[] {(byte)acksToSend}), WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task =>
                                {
                                    Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: {0} ACKS", acksToSend);
                                    // m_queueCount drops by the whole batch at once, matching the
                                    // one increment each SendAck made.
                                    if (Interlocked.Add(ref m_queueCount, -acksToSend) > 0)
                                    {
                                        if (!DequeueStreams(taskScheduler))
                                            Dispatch();
                                    }
                                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                            }
                            else
                            {
                                // Sends acksToSend empty messages strictly one after another: this
                                // first one, the loop's sends numbered 2 through acksToSend - 1,
                                // and the last one below. For example, 3 acks give the first, one
                                // loop send, then the last.
                                var t = m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task =>
                                {
                                    Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack (1 of {0})", acksToSend);
                                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);

                                for (var i = 2; i < acksToSend; i++)
                                {
                                    // Copied so each continuation logs its own position rather
                                    // than the loop's final value.
                                    var order = i;
                                    t = t.ContinueWith(task => m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task2 =>
                                    {
                                        Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack ({0} of {1})", order, acksToSend);
                                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler).Unwrap();
                                }

                                t.ContinueWith(task => m_webSocket.SendAsync(EmptyArraySegment, WebSocketMessageType.Binary, true, CancellationToken.None).ContinueWith(task2 =>
                                {
                                    Log.Core.TraceInformation("RpcWebSocketTransport.Dispatch - Out: 1 Ack ({0} of {0})", acksToSend);
                                    // m_queueCount is lowered only after the last ack of the
                                    // batch, and then by the full batch.
                                    if (Interlocked.Add(ref m_queueCount, -acksToSend) > 0)
                                    {
                                        if (!DequeueStreams(taskScheduler))
                                            Dispatch();
                                    }
                                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler).Unwrap();
                            }

                            break;
                    }
                }
                else
                {
                    // No stream could be taken although this pass was scheduled. Rather than drop
                    // the pending count, it waits 1 ms and reschedules itself while the socket is
                    // still set.
                    if (!DequeueStreams(taskScheduler))
                    {
                        if (m_webSocket != null)
                        {
                            Thread.Sleep(1);
                            if (m_webSocket != null)
                                sendQueueThreadPool.Enqueue(this);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only while the socket is still set.
                if (m_webSocket != null)
                    Log.Core.TraceError("RpcWebSocketTransport.Dispatch - Error: {0}", ex);
            }
        }

        /// <summary>
        /// Returns true once a queued item is taken and its send started, with completion and the
        /// m_queueCount decrement handled in continuations. Returns false when the queue is empty
        /// or taking the item threw.
        /// </summary>
        bool DequeueStreams(TaskScheduler taskScheduler)
        {
            try
            {
                SegmentedStream segmentedStream;
                if (m_sendQueue.TryDequeue(out segmentedStream))
                {
                    try
                    {
                        if (segmentedStream.Next == null)
                        {
                            SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
                            {
                                try
                                {
                                    // Bytes are counted and the stream cleaned up before Wait, so
                                    // this happens even when the send failed; Wait then rethrows
                                    // that failure into the catch.
                                    m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                    segmentedStream.Cleanup();
                                    task.Wait();
                                }
                                catch (Exception ex)
                                {
                                    SendQueueWorkerCatch(ex, segmentedStream);
                                }
                                finally
                                {
                                    // One decrement per dequeued item, whether or not the send
                                    // succeeded; if work remains, the chain continues.
                                    if (Interlocked.Decrement(ref m_queueCount) > 0)
                                        Dispatch();
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                        }
                        else
                        {
                            // A stream with Next links is a chain, sent in order, with each link
                            // starting only after the previous one finished.
                            var t = SendStreamSegmentsAsync(segmentedStream).ContinueWith(task =>
                            {
                                m_datagramHandler.AddBytesSent(segmentedStream.GetLength());
                                segmentedStream.Cleanup();
                                task.Wait();
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);

                            var next = segmentedStream.Next;
                            do
                            {
                                var next2 = next;
                                t = t.ContinueWith(task =>
                                {
                                    // Rethrows a failure of the previous step, which faults this
                                    // step and every later one, so the remaining links are not
                                    // sent.
                                    task.Wait();
                                    return SendStreamSegmentsAsync(next2).ContinueWith(task2 =>
                                    {
                                        m_datagramHandler.AddBytesSent(next2.GetLength());
                                        next2.Cleanup();
                                        task2.Wait();
                                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler).Unwrap();
                                next = next.Next;
                            } while (next != null);
                            t.ContinueWith(task =>
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch (Exception ex)
                                {
                                    SendQueueWorkerCatch(ex, segmentedStream);
                                }
                                finally
                                {
                                    // The whole chain counts as one queued item, so it is
                                    // decremented once here, and errors are reported against the
                                    // head stream.
                                    if (Interlocked.Decrement(ref m_queueCount) > 0)
                                        Dispatch();
                                }
                            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, taskScheduler);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when starting a send throws synchronously. The item is still
                        // reported and its count released, so the dispatch chain keeps going.
                        SendQueueWorkerCatch(ex, segmentedStream);
                        if (Interlocked.Decrement(ref m_queueCount) > 0)
                            Dispatch();
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                if (m_webSocket != null)
                    Log.Core.TraceError("RpcWebSocketTransport.SendItems - Error: {0}", ex);
            }

            return false;
        }
    }
}
