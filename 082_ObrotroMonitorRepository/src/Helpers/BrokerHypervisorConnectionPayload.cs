using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a hypervisor connection change.
    /// </summary>
    public class BrokerHypervisorConnectionPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        [JsonProperty(PropertyName = "hypervisorName")]
        public string HypervisorName { get; set; }

        [JsonProperty(PropertyName = "lifecycleState")]
        public int LifecycleState { get; set; }
    }
}
