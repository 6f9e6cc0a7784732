/*
 * Buffers WMI query results per push interval and property kind, then hands them out in
 * size-limited batches through a static event. FetchData splits one instance's properties into
 * static and dynamic results and enqueues them under a (PropertyType, interval) key. PushData,
 * called per key, drains that queue, aggregates dynamic results and passes the batch to
 * SendResultPayload, which raises VdaWmiDataCollected. Each key has a primary and a secondary
 * queue: results that arrive while the primary is marked complete go to the secondary, and they
 * move back once the primary is replaced. InitializeQueues must run before any fetch or push, and
 * queueLock guards every queue swap.
 */
using Obrotro.Monitor.VdaPlugin.VdaCommands;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Text;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Obrotro.Monitor.VdaPlugin.AnalyticsDataCollectionEngine
{
    public class DataCollectionResult
    {
        /// <summary>
        /// Handlers receive one batched payload each; the bool they return is not read by
        /// OnWmiDataCollected.
        /// </summary>
        public delegate bool VdaAnalyticsDataEventHandler(VdaAnalyticsData e);

        /// <summary>
        /// Lazy creates the single shared instance on first access to Instance, and the private
        /// constructor stops any other construction.
        /// </summary>
        private static readonly Lazy<DataCollectionResult> lazy =
            new Lazy<DataCollectionResult>(() => new DataCollectionResult());

        public static event VdaAnalyticsDataEventHandler VdaWmiDataCollected;
        /// <summary>
        /// Intervals whose queues currently exist; CleanUpOldQueues walks this list to find what to
        /// dispose, so it must match the dictionary keys.
        /// </summary>
        private List<int> pushIntervals;
        /// <summary>
        /// Guards the routing and replacement of queues; Monitor locks are re-entrant, so PushData
        /// can hold it while AddResultInToQueue takes it again on the same thread.
        /// </summary>
        private readonly object queueLock = new object();

        /// <summary>
        /// Normally filled by FetchData; once PushData marks it complete, it is read out and
        /// swapped for a new collection.
        /// </summary>
        private Dictionary<Tuple<PropertyType, int>, BlockingCollection<ClassInstanceQueryResult>> PrimaryResultDataQueue { get; set; } =
            new Dictionary<Tuple<PropertyType, int>, BlockingCollection<ClassInstanceQueryResult>>();

        /// <summary>
        /// Overflow queue, used only while the matching primary queue no longer accepts adds.
        /// </summary>
        private Dictionary<Tuple<PropertyType, int>, BlockingCollection<ClassInstanceQueryResult>> SecondaryResultQueue { get; set; } =
            new Dictionary<Tuple<PropertyType, int>, BlockingCollection<ClassInstanceQueryResult>>();

        private DataCollectionResult()
        {
            // Starting with an empty list means the first InitializeQueues call has nothing to
            // clean up.
            pushIntervals = new List<int>();
        }

        public static DataCollectionResult Instance => lazy.Value;

        public void InitializeQueues(List<int> pushIntervals)
        {
            lock (queueLock)
            {
                // Cleanup walks the previous interval list, so it must run before that field is
                // overwritten below.
                CleanUpOldQueues();
                // The caller's list reference is kept, not copied, so later changes to that list
                // alter what the next cleanup walks.
                this.pushIntervals = pushIntervals;
                PluginLog.TraceEntryExit("In InitializeQueues");
                // Each interval gets four queues: a primary and a secondary for both Dynamic and
                // Static. A repeated interval makes Dictionary.Add throw, and nothing in this
                // method catches it.
                foreach (var interval in pushIntervals)
                {
                    PluginLog.TraceMsg("Creating Queue for Push Interval: {0}", interval);
                    PrimaryResultDataQueue.Add(new Tuple<PropertyType, int>(PropertyType.Dynamic, interval), new BlockingCollection<ClassInstanceQueryResult>());
                    PrimaryResultDataQueue.Add(new Tuple<PropertyType, int>(PropertyType.Static, interval), new BlockingCollection<ClassInstanceQueryResult>());
                    SecondaryResultQueue.Add(new Tuple<PropertyType, int>(PropertyType.Dynamic, interval), new BlockingCollection<ClassInstanceQueryResult>());
                    SecondaryResultQueue.Add(new Tuple<PropertyType, int>(PropertyType.Static, interval), new BlockingCollection<ClassInstanceQueryResult>());
                }
            }
        }

        private void CleanUpOldQueues()
        {
            // Every interval in the list is expected to have all four keys; a missing key makes
            // the indexer throw.
            foreach (var interval in pushIntervals)
            {
                PluginLog.TraceMsg("CleanUpOldQueues for Push Interval: {0}", interval);
                Tuple<PropertyType, int> key = new Tuple<PropertyType, int>(PropertyType.Dynamic, interval);
                PrimaryResultDataQueue[key].CompleteAdding();
                PrimaryResultDataQueue[key].Dispose();
                SecondaryResultQueue[key].CompleteAdding();
                SecondaryResultQueue[key].Dispose();

                key = new Tuple<PropertyType, int>(PropertyType.Static, interval);
                PrimaryResultDataQueue[key].CompleteAdding();
                PrimaryResultDataQueue[key].Dispose();
                SecondaryResultQueue[key].CompleteAdding();
                SecondaryResultQueue[key].Dispose();
            }
            // Each collection is completed and disposed first, so the dictionaries are only
            // emptied after every old queue has been released.
            PrimaryResultDataQueue.Clear();
            SecondaryResultQueue.Clear();
        }

        public void FetchData(ConfigData classobj, ManagementObject WmiObject, ManagementBaseObject mgmtBaseObject)
        {
            PluginLog.TraceEntryExit("In FetchData");

            var staticProperties = new List<ClassProperty>();
            var dynamicProperties = new List<ClassProperty>();
            var PrimaryKey = "";

            try
            {
                // Key properties are put in both lists, so KeyCounter is subtracted later to tell
                // whether any non-key value was found.
                var KeyCounter = 0;
                // For each property in the queryresult, map the property name with its ID
                foreach (var property in classobj.Properties)
                {
                    // If neither WMI source is given, the value stays 0; mgmtBaseObject takes
                    // precedence when both are present.
                    dynamic propertyValue = 0;
                    if (mgmtBaseObject != null)
                    {
                        propertyValue = mgmtBaseObject[property.Name];
                    }
                    else if (WmiObject != null)
                    {
                        propertyValue = WmiObject.GetPropertyValue(property.Name);
                    }

                    PluginLog.TraceMsg("Property for {0}:{1} ->{2}", property.Name, propertyValue, classobj.ClassName);

                    var newProperty = new ClassProperty()
                    {
                        Id = property.Id,
                        Val = propertyValue
                    };
                    // Property types other than Dynamic, Static and Key are added to neither list.
                    switch (property.Type)
                    {
                       case PropertyType.Dynamic:
                            dynamicProperties.Add(newProperty);
                            break;
                        case PropertyType.Static:
                            staticProperties.Add(newProperty);
                            break;
                        case PropertyType.Key:
                            staticProperties.Add(newProperty);
                            dynamicProperties.Add(newProperty);
                            KeyCounter++;
                            // Each key value is followed by a colon; for key values "C" and 5 this
                            // builds "C:5:".
                            PrimaryKey = PrimaryKey + Convert.ToString(propertyValue) + ":";
                            break;
                    }
                }
                // Example: two keys plus one static property give 3 - 2 = 1, so a result is
                // queued; with keys alone the count is 0 and nothing is queued.
                if (staticProperties.Count - KeyCounter > 0)
                {
                    var result = new ClassInstanceQueryResult()
                    {
                        T = DateTime.UtcNow,
                        ClassId = classobj.ClassId,
                        Properties = staticProperties,
                        PrimaryKey = ""
                    };

                    AddResultInToQueue(PropertyType.Static, classobj.PushInterval, result);

                    if (VdaDataCollectionConfig.isAutomation)
                    {
                        var responseBody = JsonConvert.SerializeObject(result);
                        PluginLog.TraceMsg("Payload during static properties collection  {0}", responseBody);
                    }
                }

                if (dynamicProperties.Count - KeyCounter > 0)
                {
                    var result = new ClassInstanceQueryResult()
                    {
                        T = DateTime.UtcNow,
                        ClassId = classobj.ClassId,
                        Properties = dynamicProperties,
                    };

                    if (!string.IsNullOrEmpty(PrimaryKey))
                    {
                        // Drops the trailing colon, turning "C:5:" into "C:5".
                        result.PrimaryKey = PrimaryKey.Substring(0, PrimaryKey.Length - 1);
                    }

                    AddResultInToQueue(PropertyType.Dynamic, classobj.PushInterval, result);

                    if (VdaDataCollectionConfig.isAutomation)
                    {
                        var responseBody = JsonConvert.SerializeObject(result);
                        PluginLog.TraceMsg("Payload during dynamic properties collection  {0}", responseBody);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed property read or serialization is logged, and the rest of the work for
                // this instance is dropped without rethrowing.
                PluginLog.TraceErr("Exception " + e.Message);
            }
        }

        public bool PushData(PropertyType type, int pushInterval)
        {
            if (VdaDataCollectionConfig.isAutomation)
            {
                PluginLog.TraceEntryExit("In PushData for pushing data type {0} PushInterval: {1}", type, pushInterval);
            }

            try
            {
                // A key missing from the primary dictionary, such as an interval never passed to
                // InitializeQueues, means nothing is sent.
                var key = new Tuple<PropertyType, int>(type, pushInterval);

                if (PrimaryResultDataQueue.ContainsKey(key))
                {
                    PluginLog.TraceEntryExit("PushData: Key is present in queue data type {0} PushInterval: {1}", type, pushInterval);

                    ClassInstanceQueryResult[] queuedResults;
                    lock (queueLock)
                    {
                        // Marking the primary complete closes it to adds, so AddResultInToQueue
                        // routes new results to the secondary until the primary is replaced.
                        PrimaryResultDataQueue[key].CompleteAdding();

                        //Convert ClassInstanceQueryResult to Array
                        queuedResults = PrimaryResultDataQueue[key].ToArray();

                        //After conversion of ClassInstanceQueryResult to Array, reset the queue
                        ResetQueue(type, pushInterval, QueueType.Primary);

                        // Must follow ResetQueue: the new primary accepts adds, so results held in
                        // the secondary move into it instead of back into the secondary.
                        CopyDataFromSecondaryQueue(type, pushInterval);
                    }

                    //Aggregate the Datapoints only in case of dynamic property
                    if (type == PropertyType.Dynamic)
                    {
                        var aggregatedResults = DataAggregator.Instance.GetAggregatedData(queuedResults);
                        SendResultPayload(aggregatedResults);
                    }
                    else
                    {
                        SendResultPayload(queuedResults);
                    }
                     return true;

                }
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("PushData failed with exception: {0}", e.Message);
            }
            return true;
        }

        /// <summary>
        /// Returns false when the add fails or throws, for example when the key was never
        /// initialized or the chosen collection is completed or disposed; the failure is logged,
        /// not rethrown.
        /// </summary>
        private bool AddResultInToQueue(PropertyType type, int pushInterval, ClassInstanceQueryResult classInstance)
        {
            bool addResult = false;
            PluginLog.TraceMsg("AddResultInToQueue with type: {0}, pushInterval : {1}", type, pushInterval);
            try
            {

                var key = new Tuple<PropertyType, int>(type, pushInterval);

                lock (queueLock)
                {
                    // A completed primary means a push is taking its snapshot, so the result goes
                    // to the secondary queue instead.
                    if (PrimaryResultDataQueue[key].IsAddingCompleted)
                    {
                        addResult = SecondaryResultQueue[key].TryAdd(classInstance);
                    }
                    else
                    {
                        addResult = PrimaryResultDataQueue[key].TryAdd(classInstance);
                    }
                }

                if (!addResult)
                {
                    var result = JsonConvert.SerializeObject(classInstance);
                    PluginLog.TraceErr("Failed to add {0} to result ", result);
                }
                return addResult;
            }
            catch (Exception e)
            {
                PluginLog.TraceErr("Failed to add to result, Exception: {0} ", e.Message);
                addResult = false;
            }
            return addResult;
        }

        /// <summary>
        /// Disposing and replacing the collection gives the key a fresh queue that accepts adds
        /// again; an unknown key is left as is.
        /// </summary>
        private void ResetQueue(PropertyType type, int pushInterval, QueueType queueType)
        {
            PluginLog.TraceMsg("ResetQueue with type: {0}, pushInterval : {1}, QueueType :{2}", type, pushInterval, queueType.ToString());
            var key = new Tuple<PropertyType, int>(type, pushInterval);
            if (queueType == QueueType.Primary)
            {
                if (PrimaryResultDataQueue.ContainsKey(key))
                {
                    PrimaryResultDataQueue[key].Dispose();
                    PrimaryResultDataQueue[key] = new BlockingCollection<ClassInstanceQueryResult>();
                }
            }
            else
            {
                if (SecondaryResultQueue.ContainsKey(key))
                {
                    SecondaryResultQueue[key].Dispose();
                    SecondaryResultQueue[key] = new BlockingCollection<ClassInstanceQueryResult>();
                }
            }
        }

        private void CopyDataFromSecondaryQueue(PropertyType type, int pushInterval)
        {
            PluginLog.TraceMsg("CopyDataFromSecondaryQueue with type: {0}, pushInterval : {1}", type, pushInterval);
            var key = new Tuple<PropertyType, int>(type, pushInterval);
            // Closes the secondary so no more results enter it while it is being drained and
            // replaced.
            SecondaryResultQueue[key].CompleteAdding();
            while (SecondaryResultQueue[key].TryTake(out ClassInstanceQueryResult instance))
            {
                AddResultInToQueue(type, pushInterval, instance);
            }
            ResetQueue(type, pushInterval, QueueType.Secondary);
        }

        /// <summary>
        /// Splits the serialized results into payloads whose ASCII byte count stays below
        /// maxPayloadSizeinKb * 1000, raising the event once per payload.
        /// </summary>
        private void SendResultPayload(ICollection<ClassInstanceQueryResult> results)
        {
            var responseBody = new List<object>();
            int payloadsize = 0;
            PluginLog.TraceMsg("SendResultPayload: Total Instance results for this push interval :{0} ", results.Count.ToString());
            foreach (ClassInstanceQueryResult result in results)
            {
                // Each result is stored as a JSON string after ResolveKeys maps its property
                // names, so payload entries are already-serialized text.
                var resultJsonString = JsonConvert.SerializeObject(PropertyRenameContractResolver.ResolveKeys(result), Formatting.None);

                var resultsize = Encoding.ASCII.GetByteCount(resultJsonString);

                payloadsize += resultsize;

                // Example with a 1 KB limit (1000 bytes): results of 600 and 500 bytes give a
                // running total of 600, which is kept, then 1100, so the 600-byte batch is sent
                // and a new batch starts at 500.
                if (payloadsize < (VdaDataCollectionConfig.maxPayloadSizeinKb * 1000))
                {
                    responseBody.Add(resultJsonString);
                }
                else
                {
                    var data = new VdaAnalyticsData()
                    {
                        M = Environment.MachineName,
                        V = VdaDataCollectionConfig.configversion,
                        PushIntervalResult = new List<object>(responseBody)
                    };

                    OnWmiDataCollected(data);
                    responseBody.Clear();
                    // The running size restarts with the result that did not fit, and that result
                    // opens the next batch.
                    payloadsize = resultsize;
                    responseBody.Add(resultJsonString);
                }
            }
            // Sends whatever is left over; an empty input raises no event.
            if (responseBody.Count > 0)
            {
                var data = new VdaAnalyticsData()
                {
                    M = Environment.MachineName,
                    V = VdaDataCollectionConfig.configversion,
                    PushIntervalResult = responseBody
                };
                OnWmiDataCollected(data);
            }
        }

        private void OnWmiDataCollected(VdaAnalyticsData eArgs)
        {
            // With no subscribers, the payload is discarded.
            VdaWmiDataCollected?.Invoke(eArgs);
        }
    }
}
