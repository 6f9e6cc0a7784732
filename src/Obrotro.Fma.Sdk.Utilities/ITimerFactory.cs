using System;
using System.Threading;

namespace Obrotro.Fma.Sdk.Utilities
{
    /// <summary>Clock and wait operations, replaceable in tests (Win32TimerFactory is the real one).</summary>
    public interface ITimerFactory
    {
        DateTime Now { get; }

        bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, int timeoutMs);
    }
}
