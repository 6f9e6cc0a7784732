using System;
using System.Threading;
using System.Timers;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Monitor.Logic;
using Timer = System.Timers.Timer;

namespace Obrotro.Monitor.Common
{
    /// <summary>
    /// Timer that allows for custom state setting and simple boolean accesses to check on timer state.
    /// </summary>
    internal class MonitorTimer : Timer
    {
        /// <summary>
        /// Set the token to identify this object to the scheduler
        /// </summary>
        public int TimerToken { get; set; }
        /// <summary>
        /// Allow the state object to be defined for the callback delegate
        /// </summary>
        public object State { get; set; }
        /// <summary>
        /// Virtual site restored before the callback is invoked
        /// </summary>
        public Guid MonitorVirtualSiteId { get; set; }
        /// <summary>
        /// Allow the delegate that the timer owns to be set
        /// </summary>
        public TimerCallback Callback { get; set; }
        /// <summary>
        /// Allow private boolean flag to be accessed by scheduler, used to determine whether the timer has been disposed
        /// </summary>
        public bool IsDisposed { get; private set; }

        public MonitorTimer()
        {
            IsDisposed = false; // Register disposal of this underlying Timer Object
            Disposed += MonitorTimerDisposed;
        }
        /// <summary>
        /// Fires the timer, stops it from repeating innately, then invokes the Timer callback set for this MonitorTimer.
        /// </summary>
        public void OnTimer()
        {
            Stop();

            if (VirtualSiteManager.Initialized)
            {
                MonitorVirtualSiteContextBase.MonitorVirtualSiteId = MonitorVirtualSiteId;
            }
            
            Callback(State);

            if (!IsDisposed)
            {
                // Safely dispose of timer callback to prevent unnecessary occurrences
                Dispose();
            }
        }


        private void MonitorTimerDisposed(object sender, EventArgs e)
        {
            IsDisposed = true; // Allow simple bool checking on the underyling Timer Values
        }
    }
}
