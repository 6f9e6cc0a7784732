using System;
using System.Collections.Concurrent;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A deferred disposal queue that disposes deferred objects as the next time pool threads are available.
    /// </summary>
    public sealed class DeferredDisposer
    {
        private Timer m_timer;

        /// <summary>
        /// The default interval at which to sweep for deferred disposals.  Defaults to thirty seconds.
        /// </summary>
        public static TimeSpan DefaultInterval => TimeSpan.FromSeconds(30);
        /// <summary>
        /// Objects spend two sweeps here: added to m_current, moved to m_ready on one tick and
        /// disposed on the next. With the default 30-second interval an object is disposed between
        /// 30 and 60 seconds after Add.
        /// </summary>
        private ConcurrentBag<IDisposable> m_ready = new ConcurrentBag<IDisposable>();
        private ConcurrentBag<IDisposable> m_current = new ConcurrentBag<IDisposable>();
        private readonly object ThisLock = new object();

        /// <summary>
        /// Instantiates a <see cref="DeferredDisposer"/>.
        /// </summary>
        /// <param name="interval">The interval at which to process deferrals.</param>
        public DeferredDisposer(TimeSpan interval = default(TimeSpan))
        {
            if (interval == default(TimeSpan)) {
                interval = DefaultInterval;
            }

            // A zero interval passed in is replaced with the default, so the timer always repeats.
            m_timer = new Timer(OnTimer, null, interval, interval);
        }

        /// <summary>
        /// Adds objects to the dispose queue if disposable.
        /// </summary>
        /// <param name="obj">The object to add to the queue.</param>
        public void Add(object obj)
        {
            if (obj is IDisposable disposable) {
                this.m_current.Add(disposable);
            }
        }

        /// <summary>
        /// Adds <paramref name="disposable"/> to the dispose queue.
        /// </summary>
        /// <param name="disposable">The <see cref="IDisposable"/> to add to the queue.</param>
        public void Add(IDisposable disposable)
        {
            if (disposable != null) {
                this.m_current.Add(disposable);
            }
        }

        /// <summary>
        /// Adds objects to the dispose queue if disposable, nulling out the referenced instance when successfully adding to the queue.
        /// </summary>
        /// <param name="instance">The instance reference to dispose if disposable and null-out if disposable.</param>
        public void AddAndNull<T>(ref T instance)
        {
            // The reference is cleared only when the instance is disposable; other values are left
            // as they are.
            if (instance is IDisposable disposable) {
                instance = default(T);
                this.m_current.Add(disposable);
            }
        }

        private void OnTimer(object state)
        {
            // The lock prevents a timer tick and Stop from sweeping at the same time.
            lock (ThisLock) {
                while (m_ready.TryTake(out var disposable)) {
                    try {
                        // A throwing Dispose is logged and the sweep goes on, so one bad object
                        // cannot block the rest.
                        disposable.Dispose();
                    } catch (Exception exception) {
                        try {
                            Log.Core.TraceError(new TC(119, "OnTimer", @"H:\work\cfdacfd537280cac\Library\Core\DeferredDisposer.cs"), $"{nameof(DeferredDisposer)}.{nameof(OnTimer)} - Error: {{0}}", exception);
                        } catch {}
                    }
                }

                // The emptied ready bag becomes the new current bag, and current items wait one
                // more interval before disposal.
                m_ready = Interlocked.Exchange(ref m_current, m_ready);
            }
        }

        /// <summary>
        /// Resume sweeping for deferred disposals.  Returns <b>true</b> if deferrals were paused.
        /// </summary>
        public bool Resume(TimeSpan interval = default(TimeSpan))
        {
            if (interval == default(TimeSpan)) {
                interval = DefaultInterval;
            }

            if (m_timer != null) {
                return false;
            }

            // The compare-exchange lets only one concurrent Resume install a timer and return
            // true.
            return Interlocked.CompareExchange(ref m_timer, new Timer(OnTimer, null, interval, interval), null) == null;
        }

        /// <summary>
        /// Stop sweeping for deferred disposals, optionally processing all pending deferrals now.
        /// </summary>
        public bool Stop(bool processAllPendingNow = true)
        {
            if (m_timer == null) {
                return false;
            }

            // The exchange ensures only one concurrent Stop disposes the timer and returns true.
            var timer = Interlocked.Exchange(ref this.m_timer, null);

            if (timer == null) {
                return false;
            }

            using (Log.CoreDebug.TraceEntryExit(new TC(163, "Stop", @"H:\work\cfdacfd537280cac\Library\Core\DeferredDisposer.cs"), $"{nameof(DeferredDisposer)}.Stop")) {
                try {
                    timer.Dispose();
                } catch {
                }

                if (processAllPendingNow) {
                    try {
                        // Two sweeps are needed: the first disposes the ready items and promotes
                        // current items; the second disposes those promoted items.
                        OnTimer(null);
                    } catch (Exception exception) {
                        try {
                            Log.Core.TraceError(new TC(176, "Stop", @"H:\work\cfdacfd537280cac\Library\Core\DeferredDisposer.cs"), $"{nameof(DeferredDisposer)}.Stop - Error: {{0}}", exception);
                        } catch {
                        }
                    }

                    try {
                        OnTimer(null);
                    } catch (Exception exception) {
                        try {
                            Log.Core.TraceError(new TC(187, "Stop", @"H:\work\cfdacfd537280cac\Library\Core\DeferredDisposer.cs"), $"{nameof(DeferredDisposer)}.Stop - Error: {{0}}", exception);
                        } catch {
                        }
                    }
                }

                return true;
            }
        }
    }
}
