using System;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// <see cref="IDispatchThreadPoolTarget"/> that delegates its <see cref="IDispatchThreadPoolTarget.Dispatch"/> method to a supplied action delegate.
    /// </summary>
    public class DispatchThreadPoolTarget : IDispatchThreadPoolTarget
    {
        /// <summary>
        /// The action is not checked for null, so a null action fails only when Dispatch is called.
        /// </summary>
        private readonly Action m_action;

        /// <summary>
        /// Instantiates a <see cref="IDispatchThreadPoolTarget"/> that delegates its <see cref="Dispatch"/> method to the supplied action delegate.
        /// </summary>
        /// <param name="action">The delegate to call from the <see cref="Dispatch"/> method.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DispatchThreadPoolTarget(Action action)
        {
            m_action = action;
        }

        /// <summary>
        /// Calls the action supplied to the constructor.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispatch() => m_action();
    }
}
