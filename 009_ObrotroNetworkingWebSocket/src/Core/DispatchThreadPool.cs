/*
 * Runs dispatched work items on dedicated background threads. Enqueue either hands an item to an
 * idle worker through the shared queue, or starts a new thread for it within MaxThreads. Each
 * worker loops over queued items and waits idle up to MaxThreadIdleTime. It ends on timeout, or
 * once the pool's last reference is released. The queue also serves as the lock for every counter.
 * Reference counting lets several users share one pool. The default bonded pool keeps one instance
 * per setting, and a default unbonded pool calls DefaultUnbondedDispatchThreadPool on start and on
 * its final release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A reference-counted <see cref="IDispatchThreadPool"/> that runs work items on threads of its own, at most
    /// <see cref="MaxThreads"/> at once; a thread left idle for the idle time ends.
    /// </summary>
    public abstract class DispatchThreadPool : IDispatchThreadPool, IRefCountedDisposable
    {
        /// <summary>
        /// Items waiting for a worker; also the lock and monitor for the counters below.
        /// </summary>
        private readonly Queue<IDispatchThreadPoolTarget> m_pending = new Queue<IDispatchThreadPoolTarget>();
        private readonly string m_threadName;
        /// <summary>
        /// Threads alive, busy or idle; m_availableThreads counts those waiting in Monitor.Wait.
        /// </summary>
        private int m_totalThreads;
        private int m_availableThreads;
        /// <summary>
        /// The creator holds the first reference.
        /// </summary>
        private int m_refCount = 1;

        protected DispatchThreadPool(int maxThreads, TimeSpan maxThreadIdleTime)
        {
            // Zero or a negative count becomes 1.
            MaxThreads = Math.Max(1, maxThreads);
            MaxThreadIdleTime = maxThreadIdleTime;
            // Every worker thread gets this name, made of the type name and the instance's hash
            // code.
            m_threadName = string.Concat(GetType().Name, ":", GetHashCode().ToString(CultureInfo.InvariantCulture));
        }

        public int MaxThreads { get; }

        public TimeSpan MaxThreadIdleTime { get; }

        public int TotalThreads => m_totalThreads;

        public int AvailableThreads => m_availableThreads;

        /// <summary>False once the last reference was released.</summary>
        public bool IsStarted => m_refCount > 0;

        /// <summary>
        /// Tasks given to this scheduler run on the shared .NET thread pool, not on this pool's
        /// threads.
        /// </summary>
        public TaskScheduler TaskScheduler => TaskScheduler.Default;

        public string PrettyPrintThreads()
        {
            lock (m_pending)
            {
                // Busy over total, e.g. 3 threads with 1 idle give "2/3".
                return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", m_totalThreads - m_availableThreads, m_totalThreads);
            }
        }

        /// <summary>Starts a pool whose last reference was released; true when it did.</summary>
        public virtual bool Start()
        {
            lock (m_pending)
            {
                // Only reports whether the last reference is gone and leaves the count as it is;
                // the unbonded pool acts on a true result.
                return !IsStarted;
            }
        }

        public void AddRef()
        {
            Interlocked.Increment(ref m_refCount);
        }

        /// <summary>Releases a reference; with the last one the idle threads end.</summary>
        public virtual void Dispose()
        {
            // Only the call that takes the count to zero wakes the waiting workers, which then see
            // IsStarted false and end. A busy worker finishes its item and keeps draining the
            // queue before it ends.
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                Log.Core.TraceInformation(new TC(), "{0}.Dispose - [HashCode={1}] Stopped", GetType().Name, GetHashCode());
                lock (m_pending)
                {
                    Monitor.PulseAll(m_pending);
                }
            }
        }

        /// <summary>
        /// Example with MaxThreads 2: with 2 threads alive the item is queued. With 1 idle thread
        /// and an empty queue, the item is queued and that thread is pulsed. With 1 idle thread and
        /// 1 item already queued, a second thread starts.
        /// </summary>
        public void Enqueue(IDispatchThreadPoolTarget workItem)
        {
            lock (m_pending)
            {
                // A waiting thread takes the item; a new thread starts only while none waits and the cap allows it.
                if (m_availableThreads > m_pending.Count || m_totalThreads >= MaxThreads)
                {
                    m_pending.Enqueue(workItem);
                    Monitor.Pulse(m_pending);
                    return;
                }

                // Counted under the lock. The thread starts outside the lock with the item passed
                // directly, so that item never enters the queue.
                ++m_totalThreads;
            }

            new Thread(WorkerThread) { IsBackground = true, Name = m_threadName }.Start(workItem);
        }

        private void WorkerThread(object state)
        {
            var workItem = (IDispatchThreadPoolTarget)state;
            try
            {
                while (true)
                {
                    try
                    {
                        // An item's exception is traced and swallowed, so the worker survives it.
                        workItem.Dispatch();
                    }
                    catch (Exception exception)
                    {
                        Log.Core.TraceError(new TC(), "{0}.WorkerThread - Error: {1}", GetType().Name, exception);
                    }

                    // Cleared before waiting, so an idle thread keeps no reference to the finished
                    // item.
                    workItem = null;
                    lock (m_pending)
                    {
                        while (m_pending.Count == 0)
                        {
                            if (!IsStarted)
                            {
                                return;
                            }

                            // Marked available only while inside Wait, and unmarked in finally
                            // even if the wait is interrupted.
                            ++m_availableThreads;
                            bool signalled;
                            try
                            {
                                signalled = Monitor.Wait(m_pending, MaxThreadIdleTime);
                            }
                            finally
                            {
                                --m_availableThreads;
                            }

                            // A pulse can wake this thread after another worker took the item, so
                            // the thread waits again; a timeout with an empty queue ends it.
                            if (!signalled && m_pending.Count == 0)
                            {
                                return;
                            }
                        }

                        workItem = m_pending.Dequeue();
                    }
                }
            }
            finally
            {
                // Every exit, including the return on release or idle timeout, lowers the thread
                // count.
                lock (m_pending)
                {
                    --m_totalThreads;
                }
            }
        }
    }

    /// <summary>A <see cref="DispatchThreadPool"/> without a cap on its threads.</summary>
    public sealed class UnbondedDispatchThreadPool : DispatchThreadPool
    {
        private readonly bool m_isDefault;

        public static TimeSpan DefaultMaxThreadIdleTime => TimeSpan.FromMinutes(1);

        public UnbondedDispatchThreadPool() : this(false)
        {
        }

        /// <summary>
        /// With int.MaxValue as the cap, Enqueue starts a new thread whenever fewer threads wait
        /// idle than items are queued.
        /// </summary>
        internal UnbondedDispatchThreadPool(bool isDefault) : base(int.MaxValue, DefaultMaxThreadIdleTime)
        {
            m_isDefault = isDefault;
        }

        /// <summary>A stopped default pool becomes the default instance again.</summary>
        public override bool Start()
        {
            if (!base.Start())
            {
                return false;
            }

            if (m_isDefault)
            {
                DefaultUnbondedDispatchThreadPool.OnStart(this);
            }

            return true;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Calls OnDispose only when this release was the last one and this is the default
            // instance.
            if (m_isDefault && !IsStarted)
            {
                DefaultUnbondedDispatchThreadPool.OnDispose(this);
            }
        }
    }

    /// <summary>
    /// The default bounded pool of the library: one shared, reference-counted instance for a given thread count
    /// and idle time. The instance should be Dispose()d when it is no longer used.
    /// </summary>
    public static class DefaultBondedDispatchThreadPool
    {
        private static BondedDispatchThreadPool s_instance;
        private static readonly object s_lock = new object();

        public static IDispatchThreadPool GetInstance(int maxThreads, TimeSpan maxThreadIdleTime)
        {
            lock (s_lock)
            {
                var instance = s_instance;
                // The shared instance is reused, with an extra reference, only while it is started
                // and has the same thread count and idle time. Otherwise a new pool replaces it,
                // and the old one stays with its holders. E.g. GetInstance(4, 1 min) twice returns
                // one pool holding 2 references. GetInstance(8, 1 min) then makes a new pool, and
                // a later call with 4 makes yet another.
                if (instance != null && instance.IsStarted && instance.MaxThreads == maxThreads && instance.MaxThreadIdleTime == maxThreadIdleTime)
                {
                    instance.AddRef();
                    return instance;
                }

                // The new pool starts with the one reference that the caller owns.
                return s_instance = new BondedDispatchThreadPool(maxThreads, maxThreadIdleTime);
            }
        }

        private sealed class BondedDispatchThreadPool : DispatchThreadPool
        {
            public BondedDispatchThreadPool(int maxThreads, TimeSpan maxThreadIdleTime) : base(maxThreads, maxThreadIdleTime)
            {
            }
        }
    }
}
