/*
 * Watches WMI instance creation, deletion and modification events for configured classes and feeds
 * each event's target instance into DataCollectionResult. The constructor sorts the configs into
 * one bucket per event type, so a config listing several types lands in several buckets.
 * StartWorkers then builds one ManagementEventWatcher per event type and namespace and starts them
 * all. WaitForWmiEvent handles their events. StopWorkers stops, disposes and forgets the watchers,
 * so a later start builds a fresh set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class WmiDataEventWatcher : IWorker
    {
        /// <summary>
        /// Always holds all three event-type keys, possibly with empty lists, so the lookup in
        /// WaitForWmiEvent finds a key for each handled event.
        /// </summary>
        Dictionary<WMIEventType, List<ConfigData>> ConfigByEventType;
        private bool WatcherStatus { get; set; }
        private List<ManagementEventWatcher> WmiEventWatchers { get; set; }

        public WmiDataEventWatcher(List<ConfigData> eventlist)
        {
            ConfigByEventType = new Dictionary<WMIEventType, List<ConfigData>>();
            ConfigByEventType.Add(WMIEventType.__InstanceDeletionEvent,
                eventlist.FindAll(config => config.EventTypes.Any(eventType => eventType.Equals(WMIEventType.__InstanceDeletionEvent))));
            ConfigByEventType.Add(WMIEventType.__InstanceCreationEvent,
                eventlist.FindAll(config => config.EventTypes.Any(eventType => eventType.Equals(WMIEventType.__InstanceCreationEvent))));
            ConfigByEventType.Add(WMIEventType.__InstanceModificationEvent,
                eventlist.FindAll(config => config.EventTypes.Any(eventType => eventType.Equals(WMIEventType.__InstanceModificationEvent))));
            WmiEventWatchers = new List<ManagementEventWatcher>();
        }

        public bool StartWorkers()
        {
            AddWatcher();
            WatcherStatus = StartWatchers();
            return WatcherStatus;
        }

        private void AddWatcher()
        {
            foreach (KeyValuePair<WMIEventType, List<ConfigData>> eventConfig in ConfigByEventType)
            {
                // An empty bucket yields no groups and therefore no watcher.
                foreach (var namespaceGroup in eventConfig.Value.GroupBy(config => config.NameSpace))
                {
                    var scope = new ManagementScope();
                    var query = new WqlEventQuery();
                    query.EventClassName = eventConfig.Key.ToString();
                    // WITHIN 10 makes WMI poll for these intrinsic events every 10 seconds, so an
                    // event can arrive up to that late.
                    query.WithinInterval = new TimeSpan(0, 0, 10);
                    query.Condition = "";
                    // Every config in a group shares the namespace, so rebuilding the scope on
                    // each pass still ends with that namespace. The condition ORs one ISA clause
                    // per class; classes A and B give "TargetInstance ISA 'A' OR TargetInstance
                    // ISA 'B'".
                    foreach (ConfigData configObj in namespaceGroup)
                    {
                        scope = new ManagementScope(configObj.NameSpace);
                        scope.Options.EnablePrivileges = true;
                        query.Condition = string.IsNullOrEmpty(query.Condition)
                            ? "TargetInstance ISA '" + configObj.ClassName + "'"
                            : query.Condition + " OR TargetInstance ISA '" + configObj.ClassName + "'";
                    }
                    var watcher = new ManagementEventWatcher(scope, query);
                    // All watchers share one handler, which tells events apart by their class
                    // name.
                    watcher.EventArrived += WaitForWmiEvent;
                    WmiEventWatchers.Add(watcher);
                }
            }
        }

        private bool StartWatchers()
        {
            PluginLog.TraceMsg("Starting the watchers");
            // Having no watchers, for example when no config lists any event type, counts as a
            // failed start.
            if (WmiEventWatchers == null || !WmiEventWatchers.Any())
            {
                return false;
            }

            try
            {
                // A throw mid-loop leaves the watchers started before it running and returns
                // false; StopWorkers still stops them.
                foreach (var watcher in WmiEventWatchers)
                {
                    watcher.Start();
                }
                PluginLog.TraceMsg("Successfully started the event watchers");
                return true;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs on a WMI callback thread for every watcher. The event class name is parsed into
        /// WMIEventType to choose the bucket, and the target instance's class picks the first
        /// config with exactly that ClassName. Any exception is logged and the event is dropped.
        /// </summary>
        public void WaitForWmiEvent(object sender, EventArrivedEventArgs evargs)
        {
            PluginLog.TraceMsg("Collect Static data class");
            try
            {
                ManagementBaseObject eventObj = evargs.NewEvent;
                string eventClassName = evargs.NewEvent.ClassPath.ClassName;
                var eventType = (WMIEventType)Enum.Parse(typeof(WMIEventType), eventClassName);
                switch (eventClassName)
                {
                    case "__InstanceCreationEvent":
                    case "__InstanceDeletionEvent":
                        // Create and delete events are logged only in automation mode;
                        // modification events below are always logged.
                        if (VdaDataCollectionConfig.isAutomation)
                        {
                            PluginLog.TraceMsg("Create/delete Event arrived: {0}", eventObj["__CLASS"]);
                        }
                        // The target instance is disposed when FetchData returns.
                        using (var targetInstance = (ManagementBaseObject)evargs.NewEvent.Properties["TargetInstance"].Value)
                        {
                            string wmiclassname = targetInstance.ClassPath.ClassName;
                            ConfigData configObj = ConfigByEventType[eventType].FirstOrDefault(classobj => classobj.ClassName.Equals(wmiclassname));
                            PluginLog.TraceMsg("Fetching data for  " + configObj.ClassName);
                            DataCollectionResult.Instance.FetchData(configObj, null, targetInstance);
                        }
                        break;
                    case "__InstanceModificationEvent":
                        PluginLog.TraceMsg("Modification Event arrived: {0}", eventObj["__CLASS"]);
                        using (var targetInstance = (ManagementBaseObject)evargs.NewEvent.Properties["TargetInstance"].Value)
                        {
                            string wmiclassname = targetInstance.ClassPath.ClassName;
                            ConfigData configObj = ConfigByEventType[eventType].FirstOrDefault(classobj => classobj.ClassName.Equals(wmiclassname));
                            PluginLog.TraceMsg("Fetching data for  " + configObj.ClassName);
                            DataCollectionResult.Instance.FetchData(configObj, null, targetInstance);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                PluginLog.TraceErr(ex.Message);
            }
        }

        public bool StopWorkers()
        {
            try
            {
                // Watchers are stopped and disposed whether or not every one of them started.
                if (WmiEventWatchers != null && WmiEventWatchers.Any())
                {
                    foreach (var watcher in WmiEventWatchers)
                    {
                        // A throw from one watcher skips the rest, leaves the list uncleared and
                        // returns false.
                        watcher.Stop();
                        watcher.Dispose();
                    }
                    WmiEventWatchers.Clear();
                }
                else
                {
                    PluginLog.TraceMsg("No earlier configurations for Event Watcher found.");
                }
                return true;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr(e.Message);
                return false;
            }
        }
    }
}
