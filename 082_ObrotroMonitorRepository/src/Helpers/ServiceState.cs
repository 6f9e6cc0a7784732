/*
 * Json.NET shapes for the analytics service state: ServiceState is read from the GET response, and
 * DisconnectStatePostBody is sent as the POST body.
 */
using Newtonsoft.Json;


namespace Obrotro.Monitor.Repository.Helpers
{    
    public class ServiceState
    {
        [JsonProperty(PropertyName = "type")]
        public string ServiceType { get; set; }

        [JsonProperty(PropertyName = "daysToExpiration")]
        public int DaysToExpiration { get; set; }

        /// <summary>
        /// IsDataSendingEnabled reads only this field and stores it in both caches.
        /// </summary>
        [JsonProperty(PropertyName = "sendDataEnabled")]
        public bool SendDataEnabled { get; set; }

        [JsonProperty(PropertyName = "details")]
        public string Details { get; set; }
    }

    public class DisconnectStatePostBody
    {
        [JsonProperty(PropertyName ="SiteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "SiteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "InstanceId")]
        public string InstanceId { get; set; }

        /// <summary>
        /// AnalyticsServiceHelper always sets this to "Disconnected".
        /// </summary>
        [JsonProperty(PropertyName = "State")]
        public string State { get; set; }
    }

}
