using System;
using System.Threading;
using Obrotro.Fenvavel.FenvavelUtilities;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Clock, timers and events as the platform abstractions hand them out.</summary>
    public interface ITimerFactory2
    {
        DateTime Now { get; }

        DateTime UtcNow { get; }

        IEventWaitHandle CreateManualResetEvent(bool initialState);

        ITimer CreateTimer(TimerCallback callback, object state, long dueTime, long period);

        ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period);
    }
}
