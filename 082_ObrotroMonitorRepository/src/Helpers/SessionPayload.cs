/*
 * Data shape for a session event sent as JSON, with each property given a camelCase name by
 * JsonProperty for Json.NET. The siteId, siteName and eventTime names match the keys the
 * config-driven payload builder writes.
 */
using Obrotro.Monitor.Common;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class SessionPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }
        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "sessionKey")]
        public string SessionKey { get; set; }
        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }

        [JsonProperty(PropertyName = "userName")]
        public string UserName { get; set; }

        [JsonProperty(PropertyName = "machineId")]
        public string MachineId { get; set; }

        [JsonProperty(PropertyName = "machineName")]
        public string MachineName { get; set; }

        [JsonProperty(PropertyName = "deliveryGroupId")]
        public string DeliveryGroupId { get; set; }

        [JsonProperty(PropertyName = "deliveryGroupName")]
        public string DeliveryGroupName { get; set; }

        [JsonProperty(PropertyName = "clientName")]
        public string ClientName { get; set; }

        [JsonProperty(PropertyName = "clientAddress")]
        public string ClientAddress { get; set; }

        [JsonProperty(PropertyName = "clientVersion")]
        public string ClientVersion { get; set; }

        [JsonProperty(PropertyName = "clientPlatform")]
        public string ClientPlatform { get; set; }

        [JsonProperty(PropertyName = "connectedViaHostName")]
        public string ConnectedViaHostName { get; set; }

        [JsonProperty(PropertyName = "connectedViaIPAddress")]
        public string ConnectedViaIPAddress { get; set; }

        [JsonProperty(PropertyName = "launchedViaIPAddress")]
        public string LaunchedViaIPAddress { get; set; }

        /// <summary>
        /// Nullable so an unknown value can be sent as JSON null rather than false.
        /// </summary>
        [JsonProperty(PropertyName = "isReconnect")]
        public bool? IsReconnect { get; set; }

        [JsonProperty(PropertyName = "isSecureIca")]
        public bool? IsSecureIca { get; set; }

        [JsonProperty(PropertyName = "protocol")]
        public string Protocol { get; set; }

        /// <summary>
        /// Dates are strings, so the caller picks the text format before setting them.
        /// </summary>
        [JsonProperty(PropertyName = "logOnStartDate")]
        public string LogOnStartDate { get; set; }

        [JsonProperty(PropertyName = "logOnEndDate")]
        public string LogOnEndDate { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "launchedViaHostName")]
        public string LaunchedViaHostName { get; set; }
    }
}
