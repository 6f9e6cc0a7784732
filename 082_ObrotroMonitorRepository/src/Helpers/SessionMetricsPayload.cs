/*
 * Holds one ICA round-trip-time sample for a session read from JSON through JsonProperty names.
 * The session, machine and desktop group ids are Guids here, so each must be a valid Guid string.
 */
using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a session's ICA round-trip time.
    /// </summary>
    public class SessionMetricsPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "sessionKey")]
        public Guid SessionKey { get; set; }

        [JsonProperty(PropertyName = "machineId")]
        public Guid MachineId { get; set; }

        [JsonProperty(PropertyName = "machineName")]
        public string MachineName { get; set; }

        [JsonProperty(PropertyName = "desktopGroupId")]
        public Guid DesktopGroupId { get; set; }

        [JsonProperty(PropertyName = "desktopGroupName")]
        public string DesktopGroupName { get; set; }

        /// <summary>
        /// A non-nullable int, so when the key is absent the sample deserializes with 0.
        /// </summary>
        [JsonProperty(PropertyName = "icaRttMS")]
        public int IcaRttMS { get; set; }

        [JsonProperty(PropertyName = "userSid")]
        public string UserSid { get; set; }

        [JsonProperty(PropertyName = "userName")]
        public string UserName { get; set; }

        /// <summary>
        /// The session state is kept as a raw int code.
        /// </summary>
        [JsonProperty(PropertyName = "sessionState")]
        public int SessionState { get; set; }
    }
}
