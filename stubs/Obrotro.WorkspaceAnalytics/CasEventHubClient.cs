// Stand-in for the event hub and blob clients of the cloud analytics client library
// (Obrotro.WorkspaceAnalytics.CasEventHubClient), whose cloud service these machines cannot reach. The event hub
// client posts the payloads as JSON to the address in appSettings "CasEventHubAddress"; the blob client puts each
// upload under the container address in appSettings "CasBlobContainerAddress". Neither signs in. Only the members
// that the Monitor's data repository (082) calls are here.
namespace Obrotro.WorkspaceAnalytics.CasEventHubClient
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Obrotro.WorkspaceAnalytics.CasInterfaces;
    using Obrotro.WorkspaceAnalytics.Common;
    using Obrotro.WorkspaceAnalytics.Common.CustomExceptions;

    /// <summary>What the event hub client stamps on every payload it sends, and how many go in one post.</summary>
    public class PayloadProperties
    {
        public string EventVersion { get; set; }

        public string EventProductVersion { get; set; }

        public string ProductEdition { get; set; }

        public string EventProduct { get; set; }

        public int EventHubBatchSize { get; set; }
    }

    public class PayloadData<T> : IPayloadData<T>
    {
        public PayloadData(string customerId, string source, string payloadType, T payload)
        {
            this.customerId = customerId;
            this.source = source;
            this.payloadType = payloadType;
            this.payload = payload;
        }

        public string customerId { get; private set; }

        public string source { get; private set; }

        public string payloadType { get; private set; }

        public T payload { get; private set; }

        public int retryCount { get; set; }
    }

    /// <summary>
    /// Hands out one event hub client and one blob client per customer, built again when the caller invalidates
    /// the cache.
    /// </summary>
    public static class CasClientFactory
    {
        public const string EventHubAddressSetting = "CasEventHubAddress";
        public const string BlobContainerAddressSetting = "CasBlobContainerAddress";
        private static readonly object SyncObject = new object();
        private static readonly Dictionary<Tuple<string, string>, ICasEventHubClient> EventHubClients = new Dictionary<Tuple<string, string>, ICasEventHubClient>();
        private static readonly Dictionary<Tuple<string, string>, ICasBlobClient> BlobClients = new Dictionary<Tuple<string, string>, ICasBlobClient>();

        /// <summary>The client posts to address, or, when that is empty, to the appSettings address.</summary>
        public static ICasEventHubClient GetCasEventHubClient(string customerId, string customerInfoIdentifierId, PayloadProperties payloadProperties, bool invalidateCache, string address)
        {
            var key = Tuple.Create(customerId, customerInfoIdentifierId);
            lock (SyncObject)
            {
                ICasEventHubClient client;
                if (invalidateCache || !EventHubClients.TryGetValue(key, out client))
                {
                    client = new CasEventHubClient(payloadProperties, string.IsNullOrEmpty(address) ? Setting(EventHubAddressSetting) : address);
                    EventHubClients[key] = client;
                }

                return client;
            }
        }

        /// <summary>The client puts to address, or, when that is empty, to the appSettings container address.</summary>
        public static ICasBlobClient GetCasBlobClient(string customerId, string customerInfoIdentifierId, bool invalidateCache, string address)
        {
            var key = Tuple.Create(customerId, customerInfoIdentifierId);
            lock (SyncObject)
            {
                ICasBlobClient client;
                if (invalidateCache || !BlobClients.TryGetValue(key, out client))
                {
                    client = new CasBlobClient(string.IsNullOrEmpty(address) ? ConfigurationManager.AppSettings[BlobContainerAddressSetting] : address);
                    BlobClients[key] = client;
                }

                return client;
            }
        }

        private static string Setting(string name)
        {
            string value = ConfigurationManager.AppSettings[name];
            if (string.IsNullOrEmpty(value))
            {
                throw new ConfigurationErrorsException("The appSettings value " + name + " is not set.");
            }

            return value;
        }
    }

    /// <summary>
    /// Posts the payloads to its address, EventHubBatchSize of them a post, as a JSON array of events: each
    /// payload's customer, source and type, the stamped properties, and the payload's JSON.
    /// </summary>
    public class CasEventHubClient : ICasEventHubClient
    {
        private readonly PayloadProperties payloadProperties;
        private readonly string address;

        public CasEventHubClient(PayloadProperties payloadProperties, string address)
        {
            this.payloadProperties = payloadProperties;
            this.address = address;
        }

        public int CheckTokenStatus { get; private set; }

        /// <summary>
        /// Stops at the first post that fails: the payloads of that post and of the ones after it count one more
        /// failed send, and EventSendException tells how the hub answered.
        /// </summary>
        public void SendDataToCasEventHub<T>(Collection<IPayloadData<T>> payloadList) where T : class
        {
            int batchSize = this.payloadProperties.EventHubBatchSize > 0 ? this.payloadProperties.EventHubBatchSize : Math.Max(payloadList.Count, 1);
            for (int sent = 0; sent < payloadList.Count; sent += batchSize)
            {
                List<IPayloadData<T>> batch = payloadList.Skip(sent).Take(batchSize).ToList();
                var request = new WebRequestBase();
                request.CreateRequest(HttpMethod.Post, this.address);
                request.AddContent(new JArray(batch.Select(this.ToEvent)).ToString(Formatting.None));
                HttpStatusCode status = 0;
                Exception failure = null;
                try
                {
                    status = request.GetResponseStatus();
                    this.CheckTokenStatus = (int)status;
                }
                catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
                {
                    failure = e;
                }

                if (failure != null || (int)status < 200 || (int)status > 299)
                {
                    foreach (IPayloadData<T> payload in payloadList.Skip(sent))
                    {
                        payload.retryCount++;
                    }

                    string message = string.Format("Sending {0} events to {1} failed: {2}", payloadList.Count - sent, this.address, failure != null ? failure.Message : status.ToString());
                    WasLoggerHelper.TraceErr("{0}", message);
                    throw new EventSendException(message, status, failure);
                }

                WasLoggerHelper.TraceMsg("Sent {0} events to {1}", batch.Count, this.address);
            }
        }

        private JObject ToEvent<T>(IPayloadData<T> payload)
        {
            return new JObject
            {
                { "customerId", payload.customerId },
                { "source", payload.source },
                { "payloadType", payload.payloadType },
                { "eventVersion", this.payloadProperties.EventVersion },
                { "eventProductVersion", this.payloadProperties.EventProductVersion },
                { "productEdition", this.payloadProperties.ProductEdition },
                { "eventProduct", this.payloadProperties.EventProduct },
                { "payload", payload.payload == null ? null : JToken.FromObject(payload.payload) },
            };
        }
    }

    /// <summary>
    /// Puts each upload at its container address followed by the upload's path. Endpoint is the address's scheme
    /// and host, ContainerName the rest of it.
    /// </summary>
    public class CasBlobClient : ICasBlobClient
    {
        private readonly string address;

        public CasBlobClient(string address)
        {
            this.address = address;
            if (!string.IsNullOrEmpty(address))
            {
                var uri = new Uri(address);
                this.Endpoint = uri.GetLeftPart(UriPartial.Authority);
                this.ContainerName = uri.AbsolutePath.Trim('/');
            }
        }

        public string Endpoint { get; private set; }

        public string ContainerName { get; private set; }

        public void UploadFromStream(Stream stream, string path)
        {
            if (string.IsNullOrEmpty(this.address))
            {
                throw new ConfigurationErrorsException("The appSettings value " + CasClientFactory.BlobContainerAddressSetting + " is not set.");
            }

            string target = this.address.TrimEnd('/') + "/" + path;
            var request = new WebRequestBase();
            request.CreateRequest(HttpMethod.Put, target);
            using (var reader = new StreamReader(stream))
            {
                request.AddContent(reader.ReadToEnd());
            }

            HttpStatusCode status = request.GetResponseStatus();
            if ((int)status < 200 || (int)status > 299)
            {
                throw new HttpRequestException(string.Format("Uploading {0} failed: {1}", target, status));
            }

            WasLoggerHelper.TraceMsg("Uploaded {0}", target);
        }
    }
}
