/*
 * Mutable records for RPC work, and the handlers that complete a pending call. RpcWorkItem carries
 * the request, reply, timing and an optional stream, with Next for chaining. The derived handlers
 * complete a blocked caller, a Task or an APM callback. In those handlers a non-null Connection
 * means the call is still open: the first TrySet call clears it and wins, and later calls return
 * false.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    class RpcWorkItem
    {
        public OperationInvoker Invoker;
        public object Target;
        public RpcConnection Connection;
        public RpcItem Request;
        public Stopwatch SendStopwatch;
        public TimeSpan SendTime;
        public Stopwatch ReplyStopwatch;
        public RpcItem Reply;
        public SegmentedStream BytesStream;
        public RpcWorkItem Next;
    }

    class ResultHandlerBase : RpcWorkItem
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResultHandlerBase(RpcItem request)
        {
            SendStopwatch = Stopwatch.StartNew();
            Request = request;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResultHandlerBase(RpcItem request, RpcConnection rpcConnection)
        {
            SendStopwatch = Stopwatch.StartNew();
            Request = request;
            Connection = rpcConnection;
        }
        /// <summary>
        /// The base versions complete nothing and always report success.
        /// </summary>
        public virtual bool TrySetResult(RpcItem reply) { return true; }
        public virtual bool TrySetCanceled() { return true; }
        public virtual bool TrySetException(RpcItem reply, Exception exception) { return true; }
    }

    sealed class ResultHandler : ResultHandlerBase
    {
        public object Result;
        public Exception Exception;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResultHandler(RpcItem request, RpcConnection rpcConnection) : base(request, rpcConnection)
        {
        }

        public override bool TrySetResult(RpcItem reply)
        {
            // Locking on this pairs with Monitor.Pulse, which wakes one thread waiting on the
            // handler's monitor; that wait has to be made under the same lock.
            lock (this)
            {
                // Connection doubles as the open flag, so a handler built without a connection
                // rejects every result.
                if (Connection == null)
                    return false;
                Connection = null;
                Reply = reply;
                Result = reply.Result;
                Monitor.Pulse(this);
                return true;
            }
        }

        public override bool TrySetCanceled()
        {
            // Cancellation is recorded as a TaskCanceledException with no reply.
            return TrySetException(null, new TaskCanceledException());
        }

        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            lock (this)
            {
                if (Connection == null)
                    return false;
                Connection = null;
                Exception = exception;
                Reply = reply;
                Monitor.Pulse(this);
                return true;
            }
        }
    }

    class AsyncResultHandler<TResult> : ResultHandlerBase
    {
        public IDeferredSchedulerWorkItem WorkItem;
        public readonly TaskCompletionSource<TResult> Tcs;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection) : base(request, rpcConnection)
        {
            Tcs = new TaskCompletionSource<TResult>();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection, object state) : base(request, rpcConnection)
        {
            // The state becomes Tcs.Task.AsyncState, so the task can serve as the IAsyncResult in
            // the APM pattern.
            Tcs = new TaskCompletionSource<TResult>(state);
        }

        public override bool TrySetResult(RpcItem reply)
        {
            // Swaps Connection to null only if it still holds the value just read. A null return
            // means another completion already won, so only one call reaches the Tcs.
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Reply = reply;
            // The cast throws InvalidCastException if reply.Result is not a TResult.
            Tcs.SetResult((TResult)reply.Result);
            return true;
        }
        public override bool TrySetCanceled()
        {
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Tcs.SetCanceled();
            return true;
        }
        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Reply = reply;
            Tcs.SetException(exception);
            return true;
        }
    }

    sealed class ApmResultHandler<TResult> : AsyncResultHandler<TResult>
    {
        readonly AsyncCallback m_callback;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ApmResultHandler(RpcItem request, RpcConnection rpcConnection, AsyncCallback callback, object state) : base(request, rpcConnection, state)
        {
            m_callback = callback;
        }

        public override bool TrySetResult(RpcItem reply)
        {
            // The same one-winner rule as the base class, after which the callback runs on the
            // thread that completed the call.
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Reply = reply;
            Tcs.SetResult((TResult)reply.Result);
            // The callback receives the already completed task, which implements IAsyncResult, so
            // it sees IsCompleted as true.
            m_callback.Invoke(Tcs.Task);
            return true;
        }
        public override bool TrySetCanceled()
        {
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Tcs.SetCanceled();
            m_callback.Invoke(Tcs.Task);
            return true;
        }
        public override bool TrySetException(RpcItem reply, Exception exception)
        {
            if (Interlocked.CompareExchange(ref Connection, null, Connection) == null)
                return false;
            Reply = reply;
            Tcs.SetException(exception);
            m_callback.Invoke(Tcs.Task);
            return true;
        }
    }
}
