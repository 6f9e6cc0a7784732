using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A thread-pool for <see cref="IDispatchThreadPool"/>s using the CLR thread-pool to dispatch deferrals but output serialized.
    /// </summary>
    public sealed class StaticSerialDispatchThreadPool : IDispatchThreadPool, IRefCountedDisposable
    {
        private static readonly object s_lock = new object();
        /// <summary>
        /// Cached once so each requeue does not create a new delegate.
        /// </summary>
        private readonly WaitCallback m_queueWorker;
        private readonly ConcurrentQueue<IDispatchThreadPoolTarget> m_queue = new ConcurrentQueue<IDispatchThreadPoolTarget>();
        /// <summary>
        /// Counts items enqueued but not yet dispatched; the enqueue that raises it from 0 to 1 is
        /// the one that starts a worker.
        /// </summary>
        private int m_queueCount;

        /// <summary>
        /// Makes this pool the default instance if it was created as the default.  Returns <b>true</b> if it became the default instance.
        /// </summary>
        public bool Start()
        {
            lock (s_lock) {
                if (s_instance == this) {
                    return false;
                }

                // Only an instance created by GetInstance can become the shared default.
                if (!m_isDefault) {
                    return false;
                }

                AddRef();
                s_instance = this;
            }

            return true;
        }

        private static StaticSerialDispatchThreadPool s_instance;
        private readonly bool m_isDefault;

        private static int s_refCount;

        /// <summary>
        /// Acquires the default instance of this <see cref="StaticSerialDispatchThreadPool"/> for this library in an application. This <see cref="StaticSerialDispatchThreadPool"/> is reference counted.
        /// </summary>
        public static StaticSerialDispatchThreadPool GetInstance()
        {
            lock (s_lock) {
                // The first reference creates a new default instance; later calls share it until
                // the count returns to zero.
                if (++s_refCount == 1) {
                    s_instance = new StaticSerialDispatchThreadPool(true);
                }

                return s_instance;
            }
        }

        /// <summary>
        /// Instantiates a <see cref="StaticSerialDispatchThreadPool"/>.
        /// </summary>
        public StaticSerialDispatchThreadPool() : this(false)
        {
        }

        private StaticSerialDispatchThreadPool(bool isDefault)
        {
            this.m_isDefault = isDefault;
            Log.Core.TraceInformation(new TC(329, ".ctor", @"H:\work\cfdacfd537280cac\Library\Core\DispatchThreadPool.cs"), $"{nameof(StaticSerialDispatchThreadPool)}.Ctor - [HashCode={{0}}]", GetHashCode());
            this.m_queueWorker = QueueWorker;
        }

        /// <summary>
        /// The maximum number of threads simultaneously allocatable from this thread-pool.
        /// </summary>
        public int TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                ThreadPool.GetMaxThreads(out int workerThreads, out int completionPortThreads);
                return workerThreads;
            }
        }

        /// <summary>
        /// The number of threads currently available to be allocated from this thread-pool.
        /// </summary>
        public int AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                ThreadPool.GetAvailableThreads(out int workerThreads, out int completionPortThreads);
                return workerThreads;
            }
        }

        /// <summary>
        /// Always responds with <b>null</b> as there's no internal representation to return.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string PrettyPrintThreads() => null;

        /// <summary>
        /// Enqueues the <paramref name="workItem"/> to be processed by this thread-pool.  Work items are processed serially but can be run on any thread.
        /// </summary>
        /// <param name="workItem">A target to call <see cref="IDispatchThreadPoolTarget.Dispatch"/> on when for processing by <see cref="ThreadPool.UnsafeQueueUserWorkItem(System.Threading.WaitCallback,object)"/>.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enqueue(IDispatchThreadPoolTarget workItem)
        {
            m_queue.Enqueue(workItem);
            // Only the enqueue that takes the count from 0 to 1 starts a worker, so at most one
            // worker drains the queue and items run one at a time in order.
            if (Interlocked.Increment(ref m_queueCount) == 1) {
                ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
            }
        }

        /// <summary>
        /// The default <see cref="TaskScheduler"/>.
        /// </summary>
        public TaskScheduler TaskScheduler
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => TaskScheduler.Default;
        }

        private void QueueWorker(object state)
        {
            if (m_queue.TryDequeue(out var workItem)) {
                // removed counts down once per dispatched item and is subtracted in one step, for
                // example three items give removed -3.
                int removed = 0;
                try {
                    do {
                        --removed;
                        try {
                            workItem.Dispatch();
                        } catch (Exception exception) {
                            try {
                                Log.Core.TraceError(new TC(444, "QueueWorker", @"H:\work\cfdacfd537280cac\Library\Core\DispatchThreadPool.cs"), $"{nameof(StaticSerialDispatchThreadPool)}.{nameof(QueueWorker)} - Error: {{0}}", exception);
                            } catch {
                            }
                        }
                    } while (m_queue.TryDequeue(out workItem));
                } finally {
                    // A positive remainder means items arrived after the last dequeue, so the worker
                    // is queued again to keep draining.
                    if (Interlocked.Add(ref this.m_queueCount, removed) > 0) {
                        // Odds are this means someone has just queued to the pool again, but there's a chance we're now empty but someone just decremented count to 0.
                        // If we requeue, then it'll just exit immediately.  We don't want to cause anyone to wait forever so an unneeded submit is the
                        // cost of guaranteeing once per-item queuing of worker thread.
                        ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
                    }
                }
            } else if (s_refCount > 0) {
                Thread.Sleep(1);
                if (s_refCount > 0) {
                    ThreadPool.UnsafeQueueUserWorkItem(m_queueWorker, null);
                }
            }
        }

        /// <summary>
        /// Releases a reference for the pool instance.
        /// </summary>
        public void Dispose()
        {
            lock (s_lock) {
                // The shared instance is cleared when the last reference is released; the next
                // GetInstance then creates a new one.
                if (this != s_instance) {
                    return;
                }

                if (--s_refCount == 0) {
                    s_instance = null;
                    Log.Core.TraceInformation(new TC(481, "Dispose", @"H:\work\cfdacfd537280cac\Library\Core\DispatchThreadPool.cs"), $"{nameof(StaticSerialDispatchThreadPool)}.Stop - [{{0}}, HashCode={{1}}]", this, GetHashCode());
                }
            }
        }

        /// <summary>
        /// Adds a reference for this instance.
        /// </summary>
        public void AddRef()
        {
            lock (s_lock) {
                // References are counted only for the current shared instance; other instances are
                // ignored.
                if (this != s_instance) {
                    return;
                }

                ++s_refCount;
            }
        }
    }
}
