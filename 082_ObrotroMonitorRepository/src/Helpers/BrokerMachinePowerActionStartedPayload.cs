/*
 * Holds one power-action-started event that Newtonsoft.Json reads from JSON, binding each
 * camelCase key to its property through JsonProperty. The ids and EventTime arrive as plain
 * strings and are not parsed here.
 */
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a power action that the broker started on a machine.
    /// </summary>
    public class BrokerMachinePowerActionStartedPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "deliveryGroupId")]
        public string DeliveryGroupId { get; set; }

        [JsonProperty(PropertyName = "deliveryGroupName")]
        public string DeliveryGroupName { get; set; }

        [JsonProperty(PropertyName = "machineId")]
        public string MachineId { get; set; }

        [JsonProperty(PropertyName = "machineName")]
        public string MachineName { get; set; }

        [JsonProperty(PropertyName = "machineSid")]
        public string MachineSid { get; set; }

        /// <summary>
        /// A JSON null or an absent key leaves this null. The non-nullable numbers below take 0
        /// when their key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "sessionSupport")]
        public int? SessionSupport { get; set; }

        /// <summary>
        /// ActionId is a long, so action ids beyond the int range still deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "actionId")]
        public long ActionId { get; set; }

        [JsonProperty(PropertyName = "actionType")]
        public int ActionType { get; set; }

        [JsonProperty(PropertyName = "actionReason")]
        public int ActionReason { get; set; }
    }
}
