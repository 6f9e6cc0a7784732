namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// A deferred disposal queue that disposes deferred objects as the next time pool threads are available.
    /// </summary>
    public static class StaticDeferredDisposer
    {
        /// <summary>
        /// Shared instance of <see cref="DeferredDisposer"/>.
        /// </summary>
        public static readonly DeferredDisposer Instance = new DeferredDisposer();
    }
}
