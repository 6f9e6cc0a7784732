using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// The default <see cref="UnbondedDispatchThreadPool"/> for the library.
    /// </summary>
    public static class DefaultUnbondedDispatchThreadPool
    {
        private static UnbondedDispatchThreadPool s_instance;
        private static readonly object s_lock = new object();

        /// <summary>
        /// The default instance.  This dispatch thread-pool is reference counted and the instance should be Dispose()d when it is no longer used.
        /// </summary>
        public static UnbondedDispatchThreadPool GetInstance()
        {
            lock (s_lock) {
                // The first caller creates the pool and later callers add a reference, so each
                // caller must Dispose once.
                if (s_instance == null) {
                    s_instance = new UnbondedDispatchThreadPool(true);
                } else {
                    s_instance.AddRef();
                }

                Log.Core.TraceInformation(new TC(541, "GetInstance", @"H:\work\cfdacfd537280cac\Library\Core\DispatchThreadPool.cs"), $"{nameof(UnbondedDispatchThreadPool)}.{nameof(GetInstance)} - [{{0}}, HashCode={{1}}]", s_instance, s_instance.GetHashCode());
                return s_instance;
            }
        }

        internal static void OnStart(UnbondedDispatchThreadPool pool)
        {
            // This check is outside the lock, so a pool that is already the default skips locking.
            if (s_instance == pool) {
                return;
            }
            lock (s_lock) {
                s_instance = pool;
            }
        }

        internal static void OnDispose(UnbondedDispatchThreadPool pool)
        {
            lock (s_lock) {
                // Only the current default is cleared, so disposing a pool that was replaced
                // leaves the new default in place.
                if (pool == s_instance) {
                    s_instance = null;
                }
            }
        }
    }
}
