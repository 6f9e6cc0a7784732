using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <param name="args">Event arguments.</param>
    /// <typeparam name="TEventArgs">Event-argument type.</typeparam>
    public delegate Task AsyncEventHandler<in TEventArgs>(TEventArgs args);

    /// <summary>
    /// Extension methods of <see cref="AsyncEventHandler{TEventArgs}"/>.
    /// </summary>
    public static class AsyncEventHandlerExtension
    {
        /// <summary>
        /// Invokes a <see cref="Task"/>-returning event handler as async.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync(this AsyncEventHandler<EventArgs> asyncEvent)
        {
            // A null event throws here, so callers check for subscribers first.
            var invocationList = asyncEvent.GetInvocationList();

            // With one subscriber its task is returned directly, avoiding a WhenAll wrapper.
            if (invocationList.Length == 1) {
                return ((AsyncEventHandler<EventArgs>) invocationList[0]).Invoke(EventArgs.Empty);
            }

            // All handlers start at once and the returned task completes when every one has
            // finished, faulting if any did.
            return Task.WhenAll(invocationList.Select(d => ((AsyncEventHandler<EventArgs>) d).Invoke(EventArgs.Empty)));
        }

        /// <summary>
        /// Invokes a <see cref="Task"/>-returning event handler as async.
        /// </summary>
        /// <param name="asyncEvent">The event handler to invoke.</param>
        /// <param name="e">Event argument.</param>
        /// <typeparam name="TEventArgs">Event argument type.</typeparam>
        /// <returns>An awaitable <see cref="Task"/>.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs> asyncEvent, TEventArgs e)
        {
            var invocationList = asyncEvent.GetInvocationList();

            if (invocationList.Length == 1) {
                return ((AsyncEventHandler<TEventArgs>) invocationList[0]).Invoke(e);
            }

            // Every handler receives the same argument object, so handlers running concurrently
            // can see each other's changes to it.
            return Task.WhenAll(invocationList.Select(d => ((AsyncEventHandler<TEventArgs>) d).Invoke(e)));
        }
    }
}
