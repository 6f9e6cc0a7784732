using System;
using System.Resources;
using Microsoft.Win32;
using Obrotro.UPM.Wmi;

namespace Obrotro.UPM.Wmi
{
    /*
     * A generic class to lazily refresh a cache when
     * the refresh function is called.
     * Currently, it can refresh only 
     * once per RefreshTime at most and only
     * when Refresh is called
     */
    public class LazyRefresher
    {
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Refresh always calls the function.
        /// </summary>
        private DateTime lastUpdateTime;
        public LazyRefresher(int seconds, Func<Boolean> refresher)
        {
            RefreshTime = TimeSpan.FromSeconds(seconds);
            RefreshFunction = refresher;
        }

        public TimeSpan RefreshTime { get; set; }
        public Func<Boolean> RefreshFunction { get; set; }

        public void Refresh()
        {
            if (lastUpdateTime.Add(RefreshTime) <= System.DateTime.UtcNow)
            {
                // The timestamp moves only on success, so a failed refresh is retried on the next
                // call. With 30 seconds, a success at 10:00:00 blocks calls until 10:00:30.
                if (RefreshFunction())
                    lastUpdateTime = System.DateTime.UtcNow;
                else
                    Cdf.Trace.TraceMsg("LazyRefresher refresh function failed to refresh");
            }
        }
    }
}
