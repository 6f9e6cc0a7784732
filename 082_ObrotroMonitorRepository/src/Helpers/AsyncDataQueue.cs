using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.WorkspaceAnalytics.Common.CustomExceptions;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// This class represents a shared queue for a given object type. This class implements the multithreaded collection
    /// queue
    /// </summary>
    /// <typeparam name="T">The type of the object to be queued.</typeparam>
    public class AsyncDataQueue<T> : MultithreadedCollectionQueue<T> where T : class
    {
        private static object syncObject = new object();
        /// <summary>
        /// One queue per virtual site id and the runtime type name of the processItems delegate,
        /// shared across all callers.
        /// </summary>
        private static readonly Dictionary<Tuple<Guid, string>, AsyncDataQueue<T>> dataQueueMap = new Dictionary<Tuple<Guid, string>, AsyncDataQueue<T>>();
        /// <summary>
        /// Single shared queue used only when no virtual site context is given.
        /// </summary>
        private static AsyncDataQueue<T> instance;

        private Action<System.Collections.ObjectModel.Collection<T>> processItems;

        private MonitorVirtualSiteContextBase virtualSiteContext;

        /// <summary>
        /// Get Data Queue instance for Virtual site 
        /// </summary>
        /// <param name="processItems"></param>
        /// <param name="virtualSiteContext"></param>
        /// <param name="maxQueueItems"></param>
        /// <param name="period"></param>
        /// <returns></returns>
        public static AsyncDataQueue<T> GetInstance(Action<Collection<T>> processItems, MonitorVirtualSiteContextBase virtualSiteContext, int maxQueueItems = 250, TimeSpan? period = null)
        {
            if (virtualSiteContext == null)
            {
                //most stuff in this service works off the virtual site context which is not avaialable. For such cases only, we will save all the data in the same queue
                lock (syncObject)
                {
                    if (instance != null)
                    {
                        // A later caller's delegate replaces the earlier one, and the earlier
                        // maxQueueItems and period are kept.
                        instance.processItems = processItems;
                    }
                    else
                    {
                        lock (syncObject)
                        {
                            instance = new AsyncDataQueue<T>
                            {
                                MaxQueueItemsBeforeProcessing = maxQueueItems,
                                CheckPeriod = period ?? new TimeSpan(0, 0, 1),
                                processItems = processItems,
                                virtualSiteContext = virtualSiteContext
                            };
                        }
                    }
                    return instance;
                }
            }
            else
            {
                lock (syncObject)
                {
                    AsyncDataQueue<T> siteQueue;
                    // The key uses the delegate's type name, and for Action<Collection<T>> this is
                    // the same for every delegate, so within one site all callers share the queue.
                    dataQueueMap.TryGetValue(Tuple.Create(virtualSiteContext.VirtualSiteId, processItems.GetType().ToString()), out siteQueue);
                    if (siteQueue != null)
                    {
                        // The newest delegate wins for this site; the batch size and period stay
                        // as first set.
                        siteQueue.processItems = processItems;
                        return siteQueue;
                    }

                    lock (syncObject)
                    {
                        siteQueue = new AsyncDataQueue<T>
                        {
                            MaxQueueItemsBeforeProcessing = maxQueueItems,
                            CheckPeriod = period ?? new TimeSpan(0, 0, 1),
                            processItems = processItems,
                            virtualSiteContext = virtualSiteContext
                        };
                        // Add is reached only after the lookup under the same lock finds nothing,
                        // so the key is never a duplicate here.
                        dataQueueMap.Add(Tuple.Create(virtualSiteContext.VirtualSiteId, processItems.GetType().ToString()), siteQueue);
                    }
                    return siteQueue;
                }
            }
        }

        /// <summary>
        /// Constructor to instantiate a shared queue for the specified object type.
        /// </summary>
        private AsyncDataQueue()
        {
            // Messages and errors go through the data-processing trace source.
            this.MessageLogger = new Logger(StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg);
            this.ErrorLogger = new Logger(StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr);
        }

        /// <summary>
        /// Null items are dropped without notice.
        /// </summary>
        public void Add(T item)
        {
            if (item != null)
            {
                this.AddToQueue(item);
            }
        }

        /// <summary>
        /// A null list is ignored, but each item goes to the queue without a null check, unlike
        /// Add.
        /// </summary>
        public void AddRange(IList<T> items)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    this.AddToQueue(item);
                }
            }
        }

        /// <summary>
        /// This method needs to be implemented by the derived class to consume data.
        /// the derived classes must guarantee that this method is not long running and returns relatively quickly.
        /// </summary>
        /// <param name="data"></param>
        protected override void ProcessData(Collection<T> data)
        {
            if (this.processItems != null && data != null)
            {
                try
                {
                    // Any exception other than EventSendException goes up to the base queue.
                    this.processItems.Invoke(data);
                }
                catch (EventSendException ex)
                {
                    // Only error code 106 with HTTP 401 is retried; other EventSendExceptions are
                    // logged and the batch is dropped.
                    if(ex.ErrorCode == 106 && ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to send events {0}", ex.Message);
                        // The exact type is compared, so T must be the interface itself; an
                        // implementing class goes to the unknown-type branch.
                        if (typeof(T) == typeof(IPayloadData<JObject>))
                        {
                            SendFailedEvents<JObject>(data);
                        }
                        else if (typeof(T) == typeof(IPayloadData<JToken>))
                        {
                            SendFailedEvents<JToken>(data);
                        }
                        else
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Unknown type: {0} to handle", typeof(T));
                        }
                    }
                    else
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to send events {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Resends the batch once through a sender obtained with true for the site context,
        /// skipping items with retryCount of 2 or more.
        /// </summary>
        private void SendFailedEvents<ObjectType>(Collection<T> data) where ObjectType : class
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TracePerformance("Sending Failed Events again num events: {0}", data.Count);
            ICasEventSender eventSender = CasEventSenderHelper.GetEventSender(this.virtualSiteContext, true);
            Collection<IPayloadData<ObjectType>> payload = new Collection<IPayloadData<ObjectType>>();
            foreach (T message in data)
            {
                var expiredMessage = message as IPayloadData<ObjectType>;
                // Items that do not match IPayloadData<ObjectType> are left out, as are those
                // already retried twice, for example retryCount 2.
                if (expiredMessage != null && expiredMessage.retryCount < 2)
                {
                    payload.Add(expiredMessage);
                }
            }
            // The payload is sent even if it is empty, and a failure here reaches the caller
            // because it is outside the try.
            eventSender.SendToEventHub(payload);
        }
    }
}
