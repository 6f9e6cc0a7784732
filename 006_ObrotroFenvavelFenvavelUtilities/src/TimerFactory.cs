using System;
using Obrotro.Fma.Sdk.Utilities;
using System.Threading;

namespace Obrotro.Fenvavel.FenvavelUtilities
{
    /// <summary>
    /// Replacement for <see cref="Timer"/> that is testable.
    /// </summary>
	public abstract class ITimer : IDisposable
	{
        /// <summary>
        /// Pass as dueTime or period to indicate no interval.
        /// </summary>
        public static readonly TimeSpan Never = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

        /// <summary>
        /// Changes the start time and the interval between method invocations for an instance of ITimer, 
        /// using 64-bit signed integers to specify the time intervals.
        /// NOTE: Always send a value of -1 to indicate "never" to Change. Never is only for initialization time.
        /// </summary>
        /// <param name="dueTime">
        /// A 64-bit signed integer representing the amount of time to delay before the invoking the callback method specified when the ITimer was constructed, in milliseconds. 
        /// Specify -1 to prevent the timer from restarting. 
        /// Specify 0 to restart the timer immediately.
        /// Values less than -1 will throw ArgumentOutOfRangeException.
        /// </param>
        /// <param name="period">
        /// The time interval between invocations of the callback method specified when the ITimer was constructed, in milliseconds. 
        /// Specify -1 to disable periodic signaling.
        /// Values less than -1 will throw ArgumentOutOfRangeException.
        /// </param>
        public abstract void Change(Int64 dueTime, Int64 period);
        /// <summary>
        /// Changes the start time and the interval between method invocations for this instance of ITimer, using TimeSpan values to specify the time intervals.
        /// </summary>
        /// <param name="delay">
        /// A TimeSpan representing the amount of time to delay before the invoking the callback method specified when the ITimer was constructed. 
        /// Specify ITimer.Never to prevent the timer from restarting. 
        /// Specify 0 to restart the timer immediately.
        /// </param>
        /// <param name="period">
        /// The time interval between invocations of the callback method specified when the ITimer was constructed. 
        /// Specify ITimer.Never to disable periodic signaling.
        /// </param>
        public abstract void Change(TimeSpan delay, TimeSpan period);

        protected abstract void Dispose(bool isDisposing);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
	}

    public class Win32TimerFactory : ITimerFactory
    {
        private sealed class Win32Timer : ITimer
        {
            /// <summary>
            /// The timer runs as soon as it is constructed, with no separate start step.
            /// </summary>
            private readonly Timer m_Timer;

            public Win32Timer(TimerCallback callback, object state, Int64 dueTime, Int64 period)
            {
                m_Timer = new Timer(callback, state, dueTime, period);
            }

            public Win32Timer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
            {
                m_Timer = new Timer(callback, state, delay, period);
            }

            public override void Change(Int64 dueTime, Int64 period)
            {
                m_Timer.Change(dueTime, period);
            }

            public override void Change(TimeSpan delay, TimeSpan period)
            {
                m_Timer.Change(delay, period);
            }

            protected override void Dispose(bool isDisposing)
            {
                // The timer is disposed whether isDisposing is true or false.
                m_Timer.Dispose();
            }
        }

        #region ITimerFactory Members

        public DateTime Now
        {
            // Now returns UTC, not local time.
            get { return DateTime.UtcNow; }
        }

        public bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, Int32 timeoutMs)
        {
            // Returns false if the wait times out; exitContext is false.
            return WaitHandle.SignalAndWait(signalHandle, waitHandle, timeoutMs, false);
        }

        public ITimer CreateTimer(TimerCallback callback, object state, Int64 dueTime, Int64 period)
        {
            return new Win32Timer(callback, state, dueTime, period);
        }

        public ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
        {
            return new Win32Timer(callback, state, delay, period);
        }
        #endregion
    }
}
