using System;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>The timer factory of part 006 under the name the FMA callers use; it is also the platform's
    /// ITimerFactory2 (a service registers it as TypeResolver&lt;ITimerFactory2&gt;.Instance).</summary>
    public class Win32TimerFactory : Obrotro.Fenvavel.FenvavelUtilities.Win32TimerFactory, ITimerFactory2
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }

        public IEventWaitHandle CreateManualResetEvent(bool initialState)
        {
            return new ManualResetEventHandle(initialState);
        }
    }
}
