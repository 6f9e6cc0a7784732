/*
 * Drives periodic pushes with one WmiDataSender and one System.Timers.Timer per push interval, in
 * milliseconds. StartWorkers builds the timers. OnPushData maps a firing timer back to its sender
 * through the timer's Interval cast to int. StopWorkers stops and disposes the timers.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class WmiDataSenderScheduler : IWorker
    {
        Dictionary<int, WmiDataSender> senderLists;
        private List<Timer> pushTimer { get; set; }

        public WmiDataSenderScheduler()
        {
            senderLists = new Dictionary<int, WmiDataSender>();
        }

        public WmiDataSenderScheduler(List<int> pushIntervals)
        {
            try
            {
                // Dictionary.Add throws on a repeated interval. The throw is logged, senders added
                // before it stay, and later intervals are skipped; [30000, 60000, 30000, 90000]
                // keeps only 30000 and 60000.
                senderLists = new Dictionary<int, WmiDataSender>();
                foreach (int interval in pushIntervals)
                {
                    WmiDataSender senderObj = new WmiDataSender(interval);
                    senderLists.Add(interval, senderObj);
                }

                PluginLog.TraceMsg("Populated the collector objects");
            }
            catch (Exception e)
            {
                PluginLog.TraceErr(e.Message);
            }
        }

        public bool StartWorkers()
        {
            // Timers are rebuilt on every start. An empty interval list gives no timers, and
            // StartTimers returns true.
            pushTimer = new List<Timer>();
            foreach (KeyValuePair<int, WmiDataSender> senderEntry in senderLists)
            {
                pushTimer.Add(new Timer(senderEntry.Key));
            }
            return StartTimers();
        }

        public bool StopWorkers()
        {
            PluginLog.TraceMsg("Stopping Timers for Vda Data Collection");
            try
            {
                if (pushTimer != null)
                {
                    // Timers are stopped and disposed, but the list is kept until the next
                    // StartWorkers replaces it.
                    foreach (var timer in pushTimer)
                    {
                        PluginLog.TraceMsg("Stopping Push Timer");
                        timer.Stop();
                        PluginLog.TraceMsg("Push Timer Status: {0}", timer.Enabled);
                        timer.Dispose();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr(e.Message);
                return false;
            }
        }

        private bool StartTimers()
        {
            try
            {
                bool result = true;
                for (int i = 0; i < pushTimer.Count; i++)
                {
                    PluginLog.TraceMsg("Starting the push timer {0} with interval {1}", i, pushTimer[i].Interval);
                    pushTimer[i].Elapsed += OnPushData;
                    // AutoReset repeats each push. Elapsed runs on thread-pool threads, so a slow
                    // push can overlap the next tick.
                    pushTimer[i].AutoReset = true;
                    pushTimer[i].Enabled = true;
                    pushTimer[i].Start();

                    // The result turns false if any timer does not report Enabled after Start.
                    result = result && pushTimer[i].Enabled;
                }
                return result;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Failed to start the timers" + e.Message);
                return false;
            }
        }

        private void OnPushData(Object sender, ElapsedEventArgs e)
        {
            try
            {
                Timer senderTimerObj = (Timer)sender;
                // Timer(30000) reports Interval 30000.0, which casts back to the key 30000.
                senderLists[((int)senderTimerObj.Interval)].SendData();
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("OnPushData Failed with exception : {0}", ex.Message);
            }
        }
    }
}
