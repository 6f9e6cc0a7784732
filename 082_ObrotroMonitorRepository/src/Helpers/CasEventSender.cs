/*
 * Turns monitoring data into analytics payloads and hands them either to an event-hub client or to
 * blob storage. The SendToEventHub overloads wrap each payload with the site's customer id, the
 * fixed "xd" value and the payload type; the generic overload takes payloads already wrapped. Each
 * overload then adds them to an AsyncDataQueue whose callback forwards batches to
 * ICasEventHubClient, so the actual send is left to the queue. SendToBlobStorage writes
 * newline-separated JSON to a time-stamped folder and can announce the upload through the same
 * event-hub path. VirtualSiteContext should be set before sending, since customer id and site id
 * are read from it on each call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.WorkspaceAnalytics.CasEventHubClient;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Obrotro.WorkspaceAnalytics.CasConfigClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class CasEventSender : ICasEventSender
    {
        private const string LineSeparator = "\n";
        private const string CommaSeparator = ",";
        private ICasEventHubClient eventHub;
        private ICasBlobClient blobClient;
        private IConfigStoreClient configStore;
        /// <summary>
        /// Maps the three sync payload types to their blob folder names; SendToBlobStorage rejects
        /// any other payload type.
        /// </summary>
        private Dictionary<string, string> blobFolderMapping;
        /// <summary>
        /// Maps the same three sync types to the event type announced after an upload. Its keys
        /// match blobFolderMapping, so a type that passes the folder lookup always finds its upload
        /// event.
        /// </summary>
        private Dictionary<string, string> uploadEventMapping;

        /// <summary>
        /// Returns -1 when no event-hub client was supplied, otherwise the client's own value.
        /// </summary>
        public int CheckTokenStatus
        {
            get
            {
                return eventHub == null ? -1 : eventHub.CheckTokenStatus;
            }
        }

        public CasEventSender(IConfigStoreClient configStore, ICasEventHubClient eventHub, ICasBlobClient blobClient)
        {
            // Keys come from ToString() on enum members, so callers must pass payloadType strings
            // spelled exactly like those members.
            blobFolderMapping = new Dictionary<string, string>()
            {
                { MonitorEventPayloadType.SessionSync.ToString(), "ActiveSessions"},
                { MonitorEventPayloadType.MachineSync.ToString(), "ActiveMachines"},
                { MonitorEventPayloadType.ApplicationSync.ToString(), "ActiveApplications"},
            };

            uploadEventMapping = new Dictionary<string, string>()
            {
                { MonitorEventPayloadType.SessionSync.ToString(), MonitorEventPayloadType.SessionsUploadedToBlob.ToString()},
                { MonitorEventPayloadType.MachineSync.ToString(), MonitorEventPayloadType.MachinesUploadedToBlob.ToString()},
                { MonitorEventPayloadType.ApplicationSync.ToString(), MonitorEventPayloadType.ApplicationsUploadedToBlob.ToString()},
            };
            
            this.configStore = configStore;
            this.eventHub = eventHub;
            this.blobClient = blobClient;
        }

        public MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }

        /// <summary>
        /// Converts one entity to a JObject through CasEventHubPayload, built with the config
        /// store, customer id and payload type, then queues it through the JObject overload.
        /// </summary>
        public void SendToEventHub(string payloadType, EntityBase entity)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg<string>("SendToEventHub PayloadType: {0}", payloadType);
            ICasEventHubPayload casEventPayload = new CasEventHubPayload(configStore, CasEventSenderHelper.GetCustomerId(this.VirtualSiteContext), payloadType);
            JObject payload = casEventPayload.ToEventHubPayload(entity, this.VirtualSiteContext as IVirtualSiteFeatureCheck);
            this.SendToEventHub(payloadType, payload);
        }

        /// <summary>
        /// Builds one JObject covering the whole entity list, tagged with objectType, and queues it
        /// as a single payload.
        /// </summary>
        public void SendToEventHub(string payloadType, IList<EntityBase> entities, MonitorEventObjectType objectType)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg<string>("SendToEventHub PayloadType: {0}", payloadType);
            ICasEventHubPayload casEventPayload = new CasEventHubPayload(configStore, CasEventSenderHelper.GetCustomerId(this.VirtualSiteContext), payloadType);
            JObject payload = casEventPayload.ToEventHubPayload(entities, objectType, this.VirtualSiteContext as IVirtualSiteFeatureCheck);

            this.SendToEventHub(payloadType, payload);
        }

        public void SendToEventHub(string payloadType, JObject payload)
        {
            IPayloadData<JObject> casPayload = new PayloadData<JObject>(CasEventSenderHelper.GetCustomerId(VirtualSiteContext), "xd", payloadType, payload);
            
            // The queue comes from GetInstance with the site context and 250; its callback skips
            // null batches and sends the rest to the event hub.
            AsyncDataQueue<IPayloadData<JObject>> queue = AsyncDataQueue<IPayloadData<JObject>>.GetInstance(items => 
            {
                if (items != null)
                {
                    this.eventHub.SendDataToCasEventHub<JObject>(items);
                }
            }, this.VirtualSiteContext, 250);

            queue.Add(casPayload);
        }

        /// <summary>
        /// Same as the JObject overload but keeps the payload as a JToken, so arrays and other
        /// non-object tokens can be queued.
        /// </summary>
        public void SendToEventHub(string payloadType, JToken payload)
        {
            IPayloadData<JToken> casPayload = new PayloadData<JToken>(CasEventSenderHelper.GetCustomerId(VirtualSiteContext), "xd", payloadType, payload);

            AsyncDataQueue<IPayloadData<JToken>> queue = AsyncDataQueue<IPayloadData<JToken>>.GetInstance(items =>
            {
                if (items != null)
                {
                    this.eventHub.SendDataToCasEventHub<JToken>(items);
                }
            }, this.VirtualSiteContext, 250);

            queue.Add(casPayload);
        }

        /// <summary>
        /// Each item becomes its own queued payload, and an empty list queues nothing.
        /// JObject.FromObject throws for an item that serializes to a non-object value such as a
        /// plain string, and this happens before anything is added to the queue.
        /// </summary>
        public void SendToEventHub(string payloadType, IList<object> payloadList)
        {
            List<IPayloadData<JObject>> casPayloadList = new List<IPayloadData<JObject>>();
            foreach(var item in payloadList)
            {
                casPayloadList.Add(new PayloadData<JObject>(
                    CasEventSenderHelper.GetCustomerId(VirtualSiteContext),
                    "xd",
                    payloadType,
                    JObject.FromObject(item)));
            }

            AsyncDataQueue<IPayloadData<JObject>> queue = AsyncDataQueue<IPayloadData<JObject>>.GetInstance(items =>
            {
                if (items != null)
                {
                    this.eventHub.SendDataToCasEventHub<JObject>(items);
                }
            }, this.VirtualSiteContext, 250);
            queue.AddRange(casPayloadList);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("SendToEventHub : Adding {0} {1} to SenderQueue", casPayloadList.Count, payloadType);
        }

        /// <summary>
        /// Throws before uploading when payloadType has no folder mapping. Example: SessionSync at
        /// Unix time 1234 is written to ActiveSessions/1234/1234.json.
        /// </summary>
        public void SendToBlobStorage(string payloadType, IList<object> payloadList, bool notifyEventHub)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg<string>("SendToBlobStorage PayloadType: {0} started", payloadType);
            // get unix timestamp
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            // Truncated to whole seconds; the folder and the file name use this same value.
            long unixTime = (long)t.TotalSeconds;
            string folderName = null;
            blobFolderMapping.TryGetValue(payloadType, out folderName);
            if(folderName == null)
            {
                throw new Exception(string.Format(CultureInfo.InvariantCulture, "Failed to find blobFolderMapping for {0}", payloadType));
            }
            string destinationFolder = folderName + "/" + unixTime.ToString(CultureInfo.InvariantCulture);
            string fileName = unixTime + ".json";
            string path = destinationFolder + "/" + fileName;
            List<string> payloadNewLineSeparatedList = new List<string>();
            
            foreach (var item in payloadList)
            {
                // Formatting.None keeps each record on one line, so the joined UTF-8 text holds
                // exactly one JSON record per line.
                payloadNewLineSeparatedList.Add(JObject.FromObject(item).ToString(Newtonsoft.Json.Formatting.None));
            }

            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(String.Join(LineSeparator, payloadNewLineSeparatedList)));
            //upload to blob storage
            this.blobClient.UploadFromStream(stream, path);

            if (notifyEventHub)
            {
                // The notification carries the folder, not the file path, along with the blob
                // endpoint, container, site id and a sortable UTC timestamp.
                var eventHubContent = new
                {
                    SiteId = FeatureCheck.GetSiteId(this.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString(),
                    Timestamp = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture),
                    Endpoint = this.blobClient.Endpoint,
                    Container = this.blobClient.ContainerName,
                    Path = destinationFolder
                };
                JObject payload = JObject.FromObject(eventHubContent);

                string uploadEvent;
                uploadEventMapping.TryGetValue(payloadType, out uploadEvent);

                if(eventHubContent == null)
                {
                    throw new Exception(string.Format(CultureInfo.InvariantCulture, "Failed to find uploadEventMapping for {0}", payloadType));
                }
                // The announcement is queued like any other JObject payload under the mapped event
                // type, e.g. SessionSync becomes SessionsUploadedToBlob.
                this.SendToEventHub(uploadEvent, payload);
            }
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg<string>("SendToBlobStorage PayloadType: {0} completed", payloadType);
        }

        /// <summary>
        /// The wrapping fields come from the caller rather than from VirtualSiteContext, though the
        /// context is still passed to GetInstance.
        /// </summary>
        public void SendToEventHub<T>(Collection<IPayloadData<T>> payloadList) where T : class
        {
            AsyncDataQueue<IPayloadData<T>> queue = AsyncDataQueue<IPayloadData<T>>.GetInstance(items =>
            {
                if (items != null)
                {
                    this.eventHub.SendDataToCasEventHub<T>(items);
                }

            }, this.VirtualSiteContext, 250);

            queue.AddRange(payloadList);
        }
    }
}
