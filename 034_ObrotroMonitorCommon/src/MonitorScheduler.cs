namespace Obrotro.Monitor.Common
{
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Threading;

    using Fma.Sdk.Utilities.Logging;
    using Fma.Sdk.ServiceCommon;

    using Logic;

    /// <summary>
    /// Simple scheduler for wait and resume any task that can be supplied as a TimerCallback delegate.
    /// </summary>
    public class MonitorScheduler
    {
        /// <summary>
        /// Volatile so the double-checked lock in Instance never hands out a partly constructed
        /// scheduler.
        /// </summary>
        private static volatile MonitorScheduler _instance;
        private static readonly object _singletonLock = new object();

        /// <summary>
        /// Next candidate token; GetKey advances it and wraps back to zero at Int32.MaxValue.
        /// </summary>
        private int _Mapkey = 0;

        /// <summary>
        /// Schedule returns -1 on failure, and Cancel ignores any negative token.
        /// </summary>
        public static readonly int UninitializedToken = -1;

        /// <summary>
        /// Mapping of timer tokens to timer instances.
        /// </summary>
        private static Dictionary<int, MonitorTimer> TimerMap { get; set; }

        private MonitorScheduler()
        {
            TimerMap = new Dictionary<int, MonitorTimer>();
        }

        /// <summary>
        /// Implement Singleton
        /// </summary>
        public static MonitorScheduler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_singletonLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new MonitorScheduler();
                        }
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// Schedules a scheduled callback to call at the requested time.
        /// </summary>
        /// <param name="callback">Your logic to run after the wait interval</param>
        /// <param name="when">Date and time to fire the callback</param>
        /// <returns>
        /// Timer tracking token that can be passed to Cancel to stop the timer before it fires.
        /// </returns>
        public int Schedule(TimerCallback callback, Object state, DateTime when)
        {
            // Stays -1 when the wake-up time is not in the future.
            var token = UninitializedToken;

            var span = when - DateTime.Now;
            // A wake-up time equal to now or in the past is rejected, not run at once.
            if (span.TotalMilliseconds > 0)
            {
                token = Schedule(callback, state, span);
            }
            else
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Unable to schedule task. Requested wake-up time occurs in the past.");
                token = UninitializedToken;
            }

            return token;
        }
        
        /// <summary>
        /// Schedules a callback delegate to be invoked after a given interval.
        /// </summary>
        /// <param name="callback">Your logic to run after the wait interval</param>
        /// <param name="interval">Time to wait before firing the callback</param>
        /// <returns>
        /// Timer tracking token that can be passed to Cancel to stop the timer before it fires.
        /// </returns>
        public int Schedule(TimerCallback callback, Object state, TimeSpan interval)
        {
            var token = UninitializedToken;

            // A zero interval is accepted here, unlike the DateTime overload, which rejects a span
            // of zero.
            if (interval.Ticks >= 0)
            {
                try
                {
                    // Get and return next unique key
                    token = GetKey();

                    // The current virtual site is captured now so the callback can run under the
                    // same site on the timer thread.
                    var timer = new MonitorTimer()
                    {
                        TimerToken = token,
                        State = state,
                        MonitorVirtualSiteId = VirtualSiteManager.Initialized 
                            ? MonitorVirtualSiteContextBase.MonitorVirtualSiteId 
                            : Guid.Empty,
                        Callback = callback,
                        Interval = Math.Max(interval.TotalMilliseconds, 1),
                        AutoReset = false,  // only wait for the first elapsed event.
                        Enabled = false
                    };

                    // Insert the token and timer pair into our dictionary so it can be disposed later.
                    lock (TimerMap)
                    {
                        // Add throws on a duplicate token; GetKey only returns keys that are
                        // absent under this same lock.
                        TimerMap.Add(token, timer);
                    }

                    // Add event so it fires.
                    timer.Elapsed += OnTimer;

                    // The timer is in the map before it starts, so Cancel can find it even if it
                    // fires at once.
                    timer.Start();

                    // callback.Target is null for a static method, so it is logged as an empty string.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Task Scheduled: {0}.{1} in {2} seconds", Convert.ToString(callback.Target), callback.Method.ToString(), timer.Interval / 1000);
                }
                catch (Exception ex)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Error scheduling task. {0} Exception: {1}", ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : string.Empty);
                    token = UninitializedToken;
                }
            }
            else
            {
                var trace = new StackTrace();
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Negative interval value specified to Schedule. Stack Trace: {0}", trace.ToString());
            }

            return token;
        }

        /// <summary>
        /// Cancel a scheduled callback task.
        /// </summary>
        /// <param name="timerToken">Unique token for the scheduled callback returned from Schedule</param>
        /// <returns>Whether a timer with that token was found</returns>
        public bool Cancel(int timerToken)
        {
            var found = false;
            // Negative tokens come from failed Schedule calls and never match an entry.
            if (timerToken >= 0)
            {
                MonitorTimer timer = null;

                lock (TimerMap)
                {
                    if (TimerMap.ContainsKey(timerToken))
                    {
                        timer = TimerMap[timerToken];
                        // Removing under the lock means only one of Cancel and OnTimer takes
                        // ownership of the timer.
                        TimerMap.Remove(timerToken);
                    }
                }
                if (timer != null)
                {
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Removing scheduled item for {0} from the scheduler.", Convert.ToString(timer.Callback.Target));
                        
                    timer.Stop();
                    timer.Close();
                        
                    found = true;
                }
            }
            return found;
        }

        // Handle timer elapsed event
        private void OnTimer(object caller, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                MonitorTimer timer = caller as MonitorTimer;

                // The token is checked because a timer cancelled or disposed concurrently may
                // still raise Elapsed.
                if (timer != null && !timer.IsDisposed && timer.TimerToken >= 0)
                {
                    // The callback runs before the map entry is removed, so Cancel during the
                    // callback still finds and closes the timer.
                    timer.OnTimer();       // Call the scheduled task
                    lock (TimerMap)
                    {
                        // ContainsValue is a linear scan; it stops a later timer that reused this
                        // token from being removed.
                        if (TimerMap.ContainsValue(timer))
                        {
                            TimerMap.Remove(timer.TimerToken);       // Remove the scheduled task from the scheduler's internal dictionary.
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceErr("Error running scheduled task. {0}", ex.ToString());
            }
        }
        
        private int GetKey()
        {
            int key;
            lock (TimerMap)
            {
                // Example: after handing out Int32.MaxValue - 1, _Mapkey reaches MaxValue and wraps
                // back to zero, so later calls scan upward from key 0.
                if (_Mapkey != Int32.MaxValue)
                {
                    key = _Mapkey++;
                }
                else
                {
                    _Mapkey = 0;
                    key = _Mapkey++;
                }
                // Skips keys still held by live timers; it loops forever if every non-negative int
                // is in use.
                for (; TimerMap.ContainsKey(key); key = (_Mapkey != Int32.MaxValue ? _Mapkey++ : (_Mapkey = 0)))
                {

                }
            }
            return key;
        }

    }
}
