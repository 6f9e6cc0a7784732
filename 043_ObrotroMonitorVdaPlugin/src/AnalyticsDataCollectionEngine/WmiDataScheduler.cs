/*
 * Drives timer-based collection with one WmiDataCollector and one System.Timers.Timer per
 * collection interval. The interval key, in milliseconds, is both the timer period and the lookup
 * key. When a timer fires, OnCollectData finds its collector by casting the timer's Interval back
 * to int. StartWorkers must run before StopWorkers has anything to stop.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class WmiDataScheduler : IWorker
    {
        /// <summary>
        /// Keyed by interval in milliseconds. The keys come from a dictionary, so each interval has
        /// exactly one collector.
        /// </summary>
        Dictionary<int, WmiDataCollector> collectorLists;
        private List<Timer> collectionTimer { get; set; }

        public WmiDataScheduler()
        {
            collectorLists = new Dictionary<int, WmiDataCollector>();
        }

        public WmiDataScheduler(Dictionary<int, List<ConfigData>> parsedTimerConfig, int numThreads)
        {
            // A collector that fails to build is logged and swallowed. Intervals already added
            // keep their collectors, and later ones are left out.
            try
            {
                collectorLists = new Dictionary<int, WmiDataCollector>();
                foreach (KeyValuePair<int, List<ConfigData>> configObj in parsedTimerConfig)
                {
                    PluginLog.TraceMsg("Collection interval setting : {0}", configObj.Key);
                    var collectorObj = new WmiDataCollector(configObj.Key, configObj.Value, numThreads);
                    collectorLists.Add(configObj.Key, collectorObj);
                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr(e.Message);
            }
        }

        public bool StartWorkers()
        {
            // Each call creates fresh timers; for example, key 60000 gives a timer firing every 60
            // seconds. With no collectors the list stays empty and StartTimers reports success.
            collectionTimer = new List<Timer>();
            foreach (KeyValuePair<int, WmiDataCollector> collectorEntry in collectorLists)
            {
                collectionTimer.Add(new Timer(collectorEntry.Key));
            }
            return StartTimers();
        }

        public bool StopWorkers()
        {
            PluginLog.TraceMsg("Stopping Timers for Vda Data Collection");
            try
            {
                if (collectionTimer != null)
                {
                    foreach (var timer in collectionTimer)
                    {
                        PluginLog.TraceMsg("Stopping Collection Timer");
                        timer.Stop();
                        PluginLog.TraceMsg("Collection Timer Status: {0}", timer.Enabled);
                        timer.Dispose();
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("StopWorkers Failed with exception: {0}", e.Message);
                return false;
            }
        }

        private bool StartTimers()
        {
            try
            {
                var result = true;
                for (int i = 0; i < collectionTimer.Count; i++)
                {
                    PluginLog.TraceMsg("Starting the collection timer {0} with interval {1}", i, collectionTimer[i].Interval);
                    collectionTimer[i].Elapsed += OnCollectData;
                    // AutoReset repeats the tick. Elapsed runs on thread-pool threads, so a
                    // collection slower than its interval can overlap the next one.
                    collectionTimer[i].AutoReset = true;
                    collectionTimer[i].Enabled = true;
                    collectionTimer[i].Start();

                    result = result && collectionTimer[i].Enabled;
                }
                return result;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Failed to start the timers" + e.Message);
                return false;
            }
        }

        private void OnCollectData(Object sender, ElapsedEventArgs e)
        {
            try
            {
                Timer collectorTimerObj = (Timer)sender;
                // A timer created with 60000 reports Interval 60000.0, which casts back to the key
                // 60000.
                collectorLists[((int)collectorTimerObj.Interval)].CollectData();
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr("OnCollectData Failed with exception : {0}", ex.Message);
            }
        }
    }
}
