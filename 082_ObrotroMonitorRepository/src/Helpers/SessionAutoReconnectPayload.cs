/*
 * Holds one session auto-reconnect event read from JSON via JsonProperty names. SessionKey is a
 * Guid, so the sessionKey value must parse as one or deserialization fails.
 */
using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a session's automatic reconnects.
    /// </summary>
    public class SessionAutoReconnectPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "sessionKey")]
        public Guid SessionKey { get; set; }

        [JsonProperty(PropertyName = "userSid")]
        public string UserSid { get; set; }

        [JsonProperty(PropertyName = "userName")]
        public string UserName { get; set; }

        /// <summary>
        /// A long, so connection ids beyond the int range still fit.
        /// </summary>
        [JsonProperty(PropertyName = "connectionId")]
        public long ConnectionId { get; set; }

        /// <summary>
        /// An absent count deserializes as 0, the same value as a session with no reconnects.
        /// </summary>
        [JsonProperty(PropertyName = "autoReconnectCount")]
        public int AutoReconnectCount { get; set; }

        [JsonProperty(PropertyName = "autoReconnectType")]
        public int AutoReconnectType { get; set; }
    }
}
