namespace Obrotro.Fma.Sdk.Utilities
{
    using System;
    using System.Threading;

    /// <summary>The timer factory of part 006 under the name the FMA callers use, and the platform's ITimerFactory2.</summary>
    public class Win32TimerFactory : Obrotro.Fenvavel.FenvavelUtilities.Win32TimerFactory, ITimerFactory2
    {
        public DateTime UtcNow => DateTime.UtcNow;

        public IEventWaitHandle CreateManualResetEvent(bool initialState)
        {
            return new EventHandle(initialState);
        }

        /// <summary>A manual-reset event that callers also wait on as a WaitHandle.</summary>
        private sealed class EventHandle : EventWaitHandle, IEventWaitHandle
        {
            public EventHandle(bool initialState)
                : base(initialState, EventResetMode.ManualReset)
            {
            }
        }
    }
}
