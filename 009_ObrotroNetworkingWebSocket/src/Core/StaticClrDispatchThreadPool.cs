using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A thread-pool for <see cref="IDispatchThreadPool"/>s using the CLR thread-pool directly.
    /// </summary>
    public sealed class StaticClrDispatchThreadPool : IDispatchThreadPool
    {
        /// <summary>
        /// A single cached delegate avoids creating a new one on each Enqueue.
        /// </summary>
        private static readonly WaitCallback s_callBack = Callback;

        /// <summary>
        /// No-op. Returns <b>false</b>.
        /// </summary>
        public bool Start() => false;
        private StaticClrDispatchThreadPool() { }

        /// <summary>
        /// The default instance of this type.
        /// </summary>
        public static readonly StaticClrDispatchThreadPool Instance = new StaticClrDispatchThreadPool();

        /// <summary>
        /// The state is always the work item passed to Enqueue.
        /// </summary>
        private static void Callback(object state)
        {
            ((IDispatchThreadPoolTarget) state).Dispatch();
        }

        /// <summary>
        /// The maximum number of threads simultaneously allocatable from this thread-pool.
        /// </summary>
        public int TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get {
                // Only worker threads are reported; completion-port threads are ignored.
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
        /// Enqueues the <paramref name="workItem"/> to be processed by this thread-pool.  Work items may be reordered or processed concurrently.
        /// </summary>
        /// <param name="workItem">A target to call <see cref="IDispatchThreadPoolTarget.Dispatch"/> on when for processing by <see cref="ThreadPool.UnsafeQueueUserWorkItem(System.Threading.WaitCallback,object)"/>.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enqueue(IDispatchThreadPoolTarget workItem) => ThreadPool.UnsafeQueueUserWorkItem(s_callBack, workItem);

        /// <summary>
        /// The default <see cref="TaskScheduler"/>.
        /// </summary>
        public TaskScheduler TaskScheduler
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => TaskScheduler.Default;
        }
    }
}
