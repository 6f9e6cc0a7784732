/*
 * Holds one hypervisor alert read from JSON through JsonProperty names. HypervisorId is a Guid, so
 * its value must parse as a Guid, and a JSON null for it fails deserialization.
 */
using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a hypervisor alert.
    /// </summary>
    public class HypervisorAlertsPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "host")]
        public string Host { get; set; }

        [JsonProperty(PropertyName = "hypervisorId")]
        public Guid HypervisorId { get; set; }

        [JsonProperty(PropertyName = "hypervisorName")]
        public string HypervisorName { get; set; }

        [JsonProperty(PropertyName = "metric")]
        public int Metric { get; set; }

        [JsonProperty(PropertyName = "severity")]
        public int Severity { get; set; }

        /// <summary>
        /// The trigger level and value are nullable doubles, so an alert without them keeps null,
        /// while the trigger period and interval stay as unparsed strings.
        /// </summary>
        [JsonProperty(PropertyName = "triggerLevel")]
        public double? TriggerLevel { get; set; }

        [JsonProperty(PropertyName = "triggerPeriod")]
        public string TriggerPeriod { get; set; }

        [JsonProperty(PropertyName = "triggerInterval")]
        public string TriggerInterval { get; set; }

        [JsonProperty(PropertyName = "triggerValue")]
        public double? TriggerValue { get; set; }
    }
}
