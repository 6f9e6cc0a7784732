using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A null-dispatch thread-pool for <see cref="IDispatchThreadPool"/>s.  Will cause <see cref="IDispatchThreadPoolTarget.Dispatch"/> method on thread-pool targets to be called within the <see cref="Enqueue"/> method instead.
    /// </summary>
    public sealed class StaticNoDispatchThreadPool : IDispatchThreadPool
    {
        /// <summary>
        /// The default instance of this type.
        /// </summary>
        public static readonly StaticNoDispatchThreadPool Instance = new StaticNoDispatchThreadPool();

        /// <summary>
        /// No-op. Returns <b>false</b>.
        /// </summary>
        public bool Start() => false;
        /// <summary>
        /// Only the shared Instance exists, since the type keeps no state.
        /// </summary>
        private StaticNoDispatchThreadPool() { }

        /// <summary>
        /// Always 0.
        /// </summary>
        public int TotalThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => 0;
        }

        /// <summary>
        /// Always 0.
        /// </summary>
        public int AvailableThreads
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => 0;
        }

        /// <summary>
        /// Always responds with <b>null</b> as there's no internal representation to return.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string PrettyPrintThreads() => null;

        /// <summary>
        /// Invokes <paramref name="workItem"/>.<see cref="IDispatchThreadPoolTarget.Dispatch"/>.
        /// </summary>
        /// <param name="workItem">A target to call <see cref="IDispatchThreadPoolTarget.Dispatch"/> on.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Enqueue(IDispatchThreadPoolTarget workItem) => workItem.Dispatch();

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
