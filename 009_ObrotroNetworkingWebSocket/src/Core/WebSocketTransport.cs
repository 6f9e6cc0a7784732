/*
 * Moves whole WebSocket messages between a socket and a datagram handler, and coordinates shutdown
 * between the receive loop, outgoing sends and explicit close requests. The receive pump reads
 * each message into pooled byte segments and hands it to the handler. Multi-segment sends are
 * chained so their frames go out strictly in order. The socket, the handler and the send thread
 * pool are shared fields that are each cleared with an atomic swap, so the first of CloseAsync,
 * the pump's exit path or the send-failure handler to take a value does the matching work and the
 * others skip it. The handler is told of disconnection at most once, and the socket is handed to
 * Cleanup by whichever path took it.
 */
namespace Obrotro.Networking.WebSocket.Core
{

#region Namespace Imports

    using System;
    using System.Collections.Concurrent;
    using System.Net.WebSockets;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Obrotro.Networking.WebSocket.Rpc;
    using Obrotro.Networking.WebSocket.Tracing;

#endregion

    /// <summary>
    ///     Base class for WebSocket transports.
    /// </summary>
    internal class WebSocketTransport
    {
#region Public Properties

        /// <summary>
        /// Read from the current datagram handler, so a handler must be set when this is read.
        /// </summary>
        public bool IsClient => m_datagramHandler.IsClient;

        /// <summary>
        /// Gets the state of the WebSocket.
        /// </summary>
        public WebSocketState State => GetWebSocketState(m_webSocket);

        

        public bool IsClosedOrClosing
        {
            // A null send pool also counts as closing, because DrainQueueAsync clears that field
            // as the first step of any shutdown.
            get { return m_sendQueueThreadPool == null || IsWebSocketClosedOrClosing(m_webSocket); }
        }

        /// <summary>
        /// Ten seconds, used as the overall budget by the CloseAsync overload that takes no
        /// timeout.
        /// </summary>
        public static TimeSpan DefaultCloseTimeout { get { return TimeSpan.FromSeconds(10); } }

        /// <summary>Gets or sets the handler that received datagrams are dispatched to.</summary>
        public IDatagramHandler DatagramHandler
        {
            get { return m_datagramHandler; }
            set { m_datagramHandler = value; }
        }
        #endregion

#region Public Methods

        /// <summary>Initializes a new instance of the <see cref="WebSocketTransport"/> class.</summary>
        /// <param name="webSocket">WebSocket to use for send and receive.</param>
        /// <param name="sendQueueThreadPool">To use for sends if required.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public WebSocketTransport(
            WebSocket webSocket, 
            IDispatchThreadPool sendQueueThreadPool)
        {
            this.m_webSocket = webSocket;
            this.m_sendQueueThreadPool = sendQueueThreadPool;
        }

        /// <summary>Start running the receive pump.</summary>
        public void Start() { this.m_receivePumpTask = Task.Run(new Func<Task>(this.ReceivePumpAsync)); }

        /// <summary>Initiate the closing handshake.</summary>
        /// <param name="reason">Reason for closing.</param>
        /// <param name="statusDescription">Status description to send.</param>
        /// <returns>
        /// <c>true</c> if the closing completed gracefully; otherwise, <c>false</c> if the 
        /// operation timed out before it could complete.
        /// </returns>
        public Task<bool> CloseAsync(
            DisconnectedReason reason,
            string statusDescription = null)
        {
            // Passes the ten-second default timeout, which covers both draining the send queue and
            // waiting for the receive pump.
            return this.CloseAsync(
                reason,
                DefaultCloseTimeout,
                statusDescription);
        }

        /// <summary>Initiate the closing handshake.</summary>
        /// <param name="reason">Reason for closing.</param>
        /// <param name="timeout">TimeSpan to wait before giving up.</param>
        /// <param name="statusDescription">Status description to send.</param>
        /// <returns>
        /// <c>true</c> if the closing completed gracefully; otherwise, <c>false</c> if the 
        /// operation timed out before it could complete.
        /// </returns>
        public async Task<bool> CloseAsync(
            DisconnectedReason reason,
            TimeSpan timeout,
            string statusDescription = null)
        {
            bool success = true;

            // The same tracker is shared by the drain step and the receive-pump wait, so both
            // together stay within one overall timeout. MinTimeLeft sets a one-second floor.
            TimeoutTracker timeoutTracker = new TimeoutTracker(timeout) { MinTimeLeft = TimeSpan.FromSeconds(1) };

            // DECLINED: Should technically wait for close message on the close reply to close the connection gracefully.

            WebSocketState socketState = GetWebSocketState(this.m_webSocket);
            // Given the ordering of WebSocketState, this range holds only Open. Queued sends are
            // drained only while the socket can still transmit them.
            if (socketState >= WebSocketState.Open &&
                 socketState < WebSocketState.CloseSent)
            {
                await
                    this.DrainQueueAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }

            // Returns the socket and clears the field if no other caller has replaced it. Because
            // the receive pump's exit path takes the socket the same way, only one of the two gets
            // it and runs Cleanup on it.
            WebSocket webSocket = Interlocked.CompareExchange(ref this.m_webSocket, null, this.m_webSocket);

            try
            {
                if (!IsWebSocketClosedOrClosing(webSocket))
                {
                    bool hasDisconnected = false;

                    try
                    {
                        // The description is capped at 123 characters. For example, a
                        // 200-character text is sent as its first 120 characters plus "...", which
                        // is 123 in all. A null description becomes the default request text,
                        // which is also what the handler receives.
                        statusDescription =
                            statusDescription == null ?
                                "Close sequence: Request" :
                                statusDescription.Length > 123 ?
                                    statusDescription.Substring(0, 120) + "..." :
                                    statusDescription;

                        // Sends our close frame without waiting for the peer's reply. A failure
                        // here is swallowed so that handler notification and cleanup still run.
                        await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, statusDescription, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Skip the send on failure.
                    }

                    if (this.m_datagramHandler != null)
                    {
                        // Taking the handler with an atomic swap means DisconnectedAsync runs only
                        // once, even if the receive pump or the send-failure path races with this
                        // close.
                        IDatagramHandler datagramHandler = Interlocked.Exchange(ref this.m_datagramHandler, null);
                        if (datagramHandler != null)
                        {
                            await datagramHandler.DisconnectedAsync(reason, statusDescription).ConfigureAwait(false);
                        }
                    }


                    // The pump task is set only by Start. If Start was never called, the result
                    // stays true. Otherwise the result is true only if the pump finishes within
                    // the remaining time.
                    if (this.m_receivePumpTask != null)
                    {
                        success = false;

                        if (!this.m_receivePumpTask.IsCompleted)
                        {
                            // The timer task bounds the wait. Whichever of the pump and the timer
                            // finishes first ends the await.
                            Task timeoutTask = StaticThreadPoolDeferredScheduler.Instance.Delay(timeoutTracker.TimeLeft);

                            try
                            {
                                await Task.WhenAny(this.m_receivePumpTask, timeoutTask).ConfigureAwait(false);
                            }
                            finally
                            {
                                if (!timeoutTask.IsCompleted)
                                {
                                    // Cancels the timer when the pump finished first, so no
                                    // pending delay is left behind.
                                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(timeoutTask);
                                }
                            }
                        }

                        // The result is read after the wait, so a pump that completed, even by
                        // faulting, counts as a graceful close.
                        success = this.m_receivePumpTask.IsCompleted;
                    }
                }
            }
            finally
            {
                if (webSocket != null)
                {
                    // Runs even if notification or waiting throws, so the socket is always handed
                    // off and queued sends are always released.
                    this.Cleanup(webSocket);
                }
            }

            return success;
        }

        /// <summary>Wait for there to be nothing in the send queue.</summary>        
        /// <returns>True if queue is drained within the timeout, false if it times out.</returns>
        private async Task<bool> DrainQueueAsync(TimeSpan timeout)
        {
            // Only the first caller takes the pool; later calls return true at once. Clearing the
            // pool also makes IsClosedOrClosing report true and makes new chained sends use the
            // default scheduler.
            if (this.m_sendQueueThreadPool == null || Interlocked.Exchange(ref this.m_sendQueueThreadPool, null) == null)
            {
                return true;
            }

            if (this.m_queueCount == 0) { return true; }

            TimeSpan delayTime = TimeSpan.FromMilliseconds(100);
            // Polls the counter rather than waiting on a signal, and subtracts a fixed 100 ms per
            // loop rather than the measured time. With a 5-second timeout, it gives up after 50
            // polls if the count has not reached zero.
            while (this.m_queueCount > 0)
            {
                await StaticThreadPoolDeferredScheduler.Instance.Delay(delayTime).ConfigureAwait(false);
                timeout -= delayTime;
                if (timeout <= TimeSpan.Zero) 
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Send stream segments.</summary>
        /// <param name="sendStream">Stream to put segments on to.</param>
        /// <returns>Send task.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task SendStreamSegmentsAsync(SegmentedStream sendStream)
        {
            // A message that fits in one segment is sent as a single final frame, with no
            // continuation chain.
            ArraySegment<byte>[] segments = sendStream.GetSegments();
            if (segments.Length == 1)
            {
                return this.m_webSocket.SendAsync(segments[0], sendStream.GetMessageType(), true, CancellationToken.None);
            }

            return this.SendStreamSegmentsAsync(
                sendStream,
                segments);
        }

        /// <summary>Send stream segments.</summary>
        /// <param name="sendStream">Stream to put segments on to.</param>
        /// <param name="segments">The segments to send.</param>
        /// <returns>Send task.</returns>
        private Task SendStreamSegmentsAsync(SegmentedStream sendStream, ArraySegment<byte>[] segments)
        {
            IDispatchThreadPool sendQueueThreadPool = this.m_sendQueueThreadPool;
            // Continuations run on the send pool's scheduler while the pool exists. Once draining
            // has cleared the pool, they use the default scheduler.
            TaskScheduler sendScheduler = sendQueueThreadPool != null ? sendQueueThreadPool.TaskScheduler : TaskScheduler.Default;

            // The first frame is never final here, because this overload is only reached with at
            // least two segments.
            Task sendTask = this.m_webSocket.SendAsync(segments[0], sendStream.GetMessageType(), false, CancellationToken.None);

            int lastSegmentIndex = segments.Length - 1;
            // Middle frames are sent with the end-of-message flag off. With three segments, only
            // index 1 goes through this loop. With two segments, the loop does not run.
            for (int index = 1; index < lastSegmentIndex; index++)
            {
                // Copies the index so each lambda captures its own value rather than the shared
                // loop variable.
                var i = index;

                sendTask = sendTask.ContinueWith(
                    t =>
                    {
                        // Waiting on the previous send rethrows its failure. This stops the chain
                        // at the first failed frame and faults the returned task, so later frames
                        // are never sent after a gap.
                        t.Wait();
                        // Unwrap below flattens the nested task, so the next continuation waits
                        // for this send to finish and not just for it to be started.
                        return this.m_webSocket.SendAsync(segments[i], sendStream.GetMessageType(), false, CancellationToken.None);
                    }, 
                    CancellationToken.None, 
                    TaskContinuationOptions.ExecuteSynchronously,
                    sendScheduler).Unwrap();
            }

            sendTask = sendTask.ContinueWith(
                    t =>
                    {
                        t.Wait();
                        // The last segment is sent with the end-of-message flag set, which
                        // completes the message on the peer.
                        return this.m_webSocket.SendAsync(segments[lastSegmentIndex], sendStream.GetMessageType(), true, CancellationToken.None);
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    sendScheduler).Unwrap();

            return sendTask;
        }
#endregion

#region Private and Private Protected Methods

        /// <summary>Worker to pump reads.</summary>
        /// <returns>Task for async.</returns>
        private async Task ReceivePumpAsync()
        {
            // The segment array grows by this step whenever a message spans more segments than it
            // holds. A server acting as a gateway grows it one slot at a time.
            int segmentsLengthIncrement = 4;

            // SPECIAL CASE: Use one segment (vs four or one-per-PDU) if we are using the gateway/proxy protocol.
            if (!this.IsClient)
            {
                IRpcWebSocketTransport rpcWebSocketTransport = this as IRpcWebSocketTransport;
                if (rpcWebSocketTransport != null && rpcWebSocketTransport.IsGateway)
                {
                    segmentsLengthIncrement = 1;
                }
            }

            ArraySegment<byte>[] segments = new ArraySegment<byte>[segmentsLengthIncrement];

            try
            {
                // Segment 0 is kept across messages. Further segments are taken from the pool only
                // while a single message spans more than one.
                StaticArraySegmentPool.Instance.Acquire(out segments[0]);

                // One receive stream is reused for every message unless the handler leaves it
                // owning the segments.
                ReceiveStream receiveStream = new ReceiveStream();

                do
                {
                    long messageSize = 0;
                    int segmentIndex = 0;
                    try
                    {
                        // Each pass reads one frame into the current segment. This repeats until a
                        // frame ends the message, a close frame arrives, or an exception is
                        // thrown.
                        do
                        {
                            // Read the next segment.
                            WebSocketReceiveResult receiveResult =
                                await
                                this.m_webSocket.ReceiveAsync(segments[segmentIndex], CancellationToken.None).ConfigureAwait(false);

                            // Update the segment with the actual count returned.
                            segments[segmentIndex] =
                                new ArraySegment<byte>(segments[segmentIndex].Array, segments[segmentIndex].Offset, receiveResult.Count);

                            // Keep track of how large the message is.
                            messageSize += receiveResult.Count;

                            if (receiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                // CloseReceived means the peer started the close, so we drain our
                                // sends and answer with our own close frame. If we had sent our
                                // close first, no reply is sent and the pump simply ends.
                                if (GetWebSocketState(this.m_webSocket) == WebSocketState.CloseReceived)
                                {
                                    // Try to send our close message to finish gracefully.
                                    try
                                    {
                                        await
                                            this.DrainQueueAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

                                        await
                                        this.m_webSocket.CloseOutputAsync(
                                            WebSocketCloseStatus.NormalClosure,
                                            "Close sequence: Reply",
                                            CancellationToken.None).ConfigureAwait(false);
                                    }
                                    catch
                                    {
                                        // Send is no longer posssible after receiving the close.
                                    }

                                    // Clean-up as soon as we can.
                                    if (this.m_datagramHandler != null)
                                    {
                                        IDatagramHandler datagramHandler = Interlocked.Exchange(ref this.m_datagramHandler, null);
                                        if (datagramHandler != null)
                                        {
                                            // The peer's close description is passed on with the
                                            // RemoteClose reason. The atomic swap above keeps this
                                            // from repeating a notification already sent by
                                            // CloseAsync.
                                            await datagramHandler.DisconnectedAsync(DisconnectedReason.RemoteClose, receiveResult.CloseStatusDescription).ConfigureAwait(false);
                                        }
                                    }
                                }

                                // Returning runs the inner finally, which releases the segments.
                                // It then runs the outer finally, which releases segment 0, drains
                                // sends and cleans up the socket if it is still set.
                                return;
                            }

                            // If the EndOfMessage flag is set then dispatch it to the datagram handler.
                            if (receiveResult.EndOfMessage)
                            {
                                // Reset the array segment to remove the last segment.
                                receiveStream.Init(segments, segmentIndex + 1, messageSize, receiveResult.MessageType);
                                try
                                {
                                    // The handler is called synchronously while the stream still
                                    // refers to the pooled segments. The finally below checks
                                    // whether the stream kept them before they are reused.
                                    this.m_datagramHandler.DatagramReceived(receiveStream);
                                }
                                catch (Exception exception)
                                {
                                    if (this.m_webSocket == null)
                                    {
                                        // Nothing we can do if the datgram handler does not catch this exception.
                                        return;
                                    }

                                    // A null-reference failure after the handler has been cleared
                                    // means the transport is shutting down, so the pump stops. Any
                                    // other handler error is logged and the next message is read.
                                    if (this.m_datagramHandler == null &&
                                        exception is NullReferenceException)
                                    {
                                        // The datagram handler has been released; stop pumping.
                                        return;
                                    }

                                    // Since we have no caller to throw to; log the error.
                                    try
                                    {
                                        Log.Core.TraceError("WebSocketTransport.ReceivePumpAsync - DatagramReceived failed. Error: {0}", exception);
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Leaves the per-frame loop. The outer loop then starts a new
                                // message for as long as the socket field is still set.
                                break;
                            }
                            else
                            {
                                // With a step of 4, once segments 0 to 3 hold one unfinished
                                // message, the index reaches 4. The array becomes 8 slots long
                                // with the first 4 copied.
                                if (++segmentIndex == segments.Length)
                                {
                                    // Resize the segment; keep the previous received bytes.
                                    ArraySegment<byte>[] newSegments = new ArraySegment<byte>[segmentIndex + segmentsLengthIncrement];
                                    Array.Copy(segments, newSegments, segmentIndex);
                                    segments = newSegments;
                                }

                                StaticArraySegmentPool.Instance.Acquire(out segments[segmentIndex]);
                            }
                        }
                        while (true);
                    }
                    catch (Exception exception)
                    {
                        // Reaches here on a receive failure. If CloseAsync or the pump's exit path
                        // has already taken the socket, the pump just stops.
                        if (this.m_webSocket == null)
                        {
                            // Nothing we can do if the datgram handler does not catch this exception.
                            return;
                        }

                        // A socket that is no longer Open means the connection is gone, so the
                        // handler is told with ErrorReceiving and the pump ends. While the socket
                        // is still Open, the error is only logged and the pump keeps reading.
                        if (GetWebSocketState(this.m_webSocket) != WebSocketState.Open)
                        {
                            // There is a Disconnected Listener?
                            if (this.m_datagramHandler != null)
                            {
                                IDatagramHandler datagramHandler = Interlocked.Exchange(ref this.m_datagramHandler, null);
                                if (datagramHandler != null)
                                {
                                    await datagramHandler.DisconnectedAsync(DisconnectedReason.ErrorReceiving, null, exception).ConfigureAwait(false);
                                }
                            }

                            // Expecting a communcation error this time.
                            return;
                        }
                        else
                        {
                            // No disconnected listener - Log error as we an't kill the stack over this.
                            try
                            {
                                Log.Core.TraceError("WebSocketTransport.ReceivePumpAsync - Error: {0}", exception);
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        // When the stream kept the segments, they are left to it. A new stream, a
                        // new array and a new segment 0 are set up so the next message does not
                        // overwrite its data.
                        if (receiveStream.IsSegmentsOwner)
                        {
                            // The receiveStream still holds onto the previously constructed stream; assume it still has segment references.
                            receiveStream = new ReceiveStream();
                            if (segmentIndex > segmentsLengthIncrement)
                            {
                                // With a step of 4, an array of 8 whose index passed 4 is replaced
                                // by one of 4 slots. Otherwise the array goes back to the base
                                // step length.
                                segments = new ArraySegment<byte>[segments.Length - segmentsLengthIncrement];
                            }
                            else
                            {
                                segments = new ArraySegment<byte>[segmentsLengthIncrement];
                            }

                            StaticArraySegmentPool.Instance.Acquire(out segments[0]);
                        }
                        else
                        {
                            // Release the segments in reverse order as they were acquired: e.g. pop off the stack
                            // Ensure data from our current segment/offset is toward the start of the first segment.
                            if (segments[0].Count < ArraySegmentPool.SegmentByteSize)
                            {
                                // Make sure that the segment size on the returned segment is max segment size.
                                segments[0] =
                                    new ArraySegment<byte>(segments[0].Array, segments[0].Offset, ArraySegmentPool.SegmentByteSize);
                            }

                            // Releases segments from the last one used down to 1, the reverse of
                            // the order they were taken. Segment 0 is kept, after its count is
                            // reset to the full pool size, because ReceiveAsync trimmed it to the
                            // bytes read.
                            for (var segmentRelaseIndex = segmentIndex; segmentRelaseIndex > 0; --segmentRelaseIndex)
                            {
                                StaticArraySegmentPool.Instance.Release(ref segments[segmentRelaseIndex]);
                            }

                            // If we replaced the Segment; restore the base size.
                            if (segmentIndex > segmentsLengthIncrement)
                            {
                                // After a long message, a new array of segmentIndex plus the step
                                // is made, with the first segmentIndex entries copied across.
                                ArraySegment<byte>[] oldSegments = new ArraySegment<byte>[segmentIndex + segmentsLengthIncrement];
                                Array.Copy(segments, oldSegments, segmentIndex);
                                segments = oldSegments;
                            }
                        }
                    }
                }
                while (this.m_webSocket != null);
            }
            catch (Exception exception)
            {
                // Errors raised after shutdown are ignored. Otherwise the error is logged and
                // rethrown, which faults the pump task that CloseAsync waits on.
                if (this.m_webSocket == null)
                {
                    // Nothing we can do if the datgram handler does not catch this exception.
                    return;
                }

                // Since we have no caller to throw to; log the error.
                try
                {
                    Log.Core.TraceError("WebSocketTransport.ReceivePumpAsync - Error: {0}", exception);
                }
                catch
                {
                }

                throw;
            }
            finally
            {
                // Segment 0 is held for the pump's whole life, so it is released only here.
                StaticArraySegmentPool.Instance.Release(ref segments[0]);

                // The socket is still set only if CloseAsync has not taken it. In that case the
                // pump gives queued sends up to five seconds, then takes the socket by the same
                // compare-and-swap as CloseAsync and runs Cleanup on it.
                if (this.m_webSocket != null)
                {
                    // Wait until all the queued up sends have been transmitted.
                    try
                    {
                        await
                            this.DrainQueueAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    }
                    catch
                    {
                    }

                    // IDEMPOTENT: We always close the m_webSocket in case CloseAsync could not be finished in time, but continues to clean-up resources.
                    // Instead CloseAsync will put it on the deferred queue, waiting for m_receivePumpTask close to be completed to stop blocking the main thread.
                    // IDEMPOTENT: Guard against re-entrancy on the CloseAsync method.
                    this.Cleanup(Interlocked.CompareExchange(ref this.m_webSocket, null, this.m_webSocket));
                }
            }
        }

        /// <summary>Catch all handler for send thread.</summary>
        /// <param name="exceptionCaught">Exception caught.</param>
        /// <param name="segmentedStream">Segmented stream that caused the faulting exception.</param>
        protected internal void SendQueueWorkerCatch(Exception exceptionCaught, SegmentedStream segmentedStream)
        {
            // CATCH-ALL
            try
            {
                // Receives the failure of a queued send. The stream's resources are released
                // first, whatever happens next.
                if (segmentedStream != null)
                {
                    // Make sure we release any send stream resources.
                    segmentedStream.Cleanup();
                }

                // If the socket is closed or we are closing; just swallow this error.
                if (IsWebSocketClosedOrClosing(this.m_webSocket))
                {
                    // A send failure during or after close is expected, so it is dropped without
                    // notifying anyone.
                    return;
                }

                // Stays true when there is no handler to take, or when its notification throws. In
                // either case this method closes the transport itself.
                bool closeRequested = true;

                // We are not as closed or closing; we are in a bad state that needs cleanup.
                if (this.m_datagramHandler != null)
                {
                    Log.Core.TraceError("WebSocketTransport.SendQueueThreadCatch - Caught: {0}", exceptionCaught);

                    IDatagramHandler datagramHandler = Interlocked.Exchange(ref this.m_datagramHandler, null);
                    if (datagramHandler != null)
                    {
                        try
                        {
                            // Blocks the calling send thread until the handler has finished
                            // handling the disconnection.
                            datagramHandler.DisconnectedAsync(DisconnectedReason.ErrorSending, null, exceptionCaught).Wait();
                            closeRequested = false;
                        }
                        catch (Exception exception)
                        {
                            Log.Core.TraceError("WebSocketTransport.SendQueueWorkerCatch - Error: {0}", exception);
                        }
                    }
                }

                if (closeRequested)
                {
                    try
                    {
                        // Blocks for the whole close, which can take up to the ten-second default
                        // timeout.
                        this.CloseAsync(DisconnectedReason.ErrorSending).Wait();
                    }
                    catch (Exception exception)
                    {
                        // Log error
                        try
                        {
                            Log.Core.TraceError("WebSocketTransport.SendQueueWorkerCatch - Error: {0}", exception);
                        }
                        catch
                        {
                            // Ignore logging errors.
                        }
                    }
                }
            }
            catch (Exception logException)
            {
                // Log error
                Log.Core.TraceError("WebSocketTransport.SendQueueThreadCatch - Error: {0}", logException);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static bool IsWebSocketClosedOrClosing(WebSocket webSocket)
        {
            // A missing socket counts as closed, which is the state after CloseAsync or the pump
            // has cleared the field.
            if (webSocket == null)
            {
                return true;
            }

            WebSocketState webSocketState = GetWebSocketState(webSocket);
            // None, CloseSent, CloseReceived and Closed count as closed or closing. Connecting and
            // Open do not.
            return webSocketState == WebSocketState.None ||
                (webSocketState > WebSocketState.Open && webSocketState < WebSocketState.Aborted);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static WebSocketState GetWebSocketState(WebSocket webSocket)
        {
            // Cannot get state if null or disposed.
            if (webSocket == null) return WebSocketState.None;

            try
            {
                return webSocket.State;
            }
            catch (ObjectDisposedException)
            {
                return WebSocketState.None;
            }
        }

        /// <summary>Clean-up the WebSocket connections.</summary>
        private void Cleanup(WebSocket webSocket)
        {
            // There is no point in logging anymore errors in cleanup.

            try
            {
                // The socket is given to the deferred disposer rather than disposed here. Each of
                // the two steps catches its own errors, so a failure in one does not skip the
                // other.
                StaticDeferredDisposer.Instance.Add(webSocket);
            }
            catch (Exception exception)
            {
                // Log error
                try
                {
                    Log.Core.TraceError("WebSocketTransport.Cleanup - Error: {0}", exception);
                }
                catch 
                {
                    // Ignore logging errors.
                }
            }

            // Release any remaining sends.
            try
            {
                SegmentedStream releaseSendStream;
                // Any sends still queued are emptied and cleaned up, so their pooled buffers are
                // returned even though they were never transmitted.
                while (this.m_sendQueue.TryDequeue(out releaseSendStream))
                {
                    releaseSendStream.Cleanup();
                }
            }
            catch (Exception exception)
            {
                // Log error
                try
                {
                    Log.Core.TraceError("WebSocketTransport.Cleanup - Error: {0}", exception);
                }
                catch
                {
                    // Ignore logging errors.
                }
            }
        }
#endregion

        /// <summary>Stores the m_datagramHandler that should be be used to dispatch received datagrams on.</summary>
        protected IDatagramHandler m_datagramHandler;

        /// <summary>Represents an empty array segement.</summary>
        protected static readonly ArraySegment<byte> EmptyArraySegment = new ArraySegment<byte>(new byte[0]);

        /// <summary>Stores the number of sends in the queue.</summary>
        /// <remarks>This count is maintained since the ConcurrentQueue.Count requires acquiring a lock.</remarks>
        protected int m_queueCount;

        /// <summary>Stores the thread pool used for queued sends if any.</summary>
        internal IDispatchThreadPool m_sendQueueThreadPool;

        /// <summary>Stores the web socket itself.</summary>
        protected WebSocket m_webSocket;

        /// <summary>Stores the receive pump task if any.</summary>
        private Task m_receivePumpTask;

        /// <summary>Stores the send queue.</summary>
        protected readonly ConcurrentQueue<SegmentedStream> m_sendQueue = new ConcurrentQueue<SegmentedStream>();
    }
}
