/*
 * Holds one MCS catalog image-update event read from JSON via JsonProperty names. Every field is a
 * flat string, number or flag, with no parsing beyond what Newtonsoft.Json does.
 */
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a catalog's image update by MCS.
    /// </summary>
    public class McsCatalogImageUpdatedCasPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "eventTime")]
        public string EventTime { get; set; }

        [JsonProperty(PropertyName = "catalogId")]
        public string CatalogId { get; set; }

        [JsonProperty(PropertyName = "catalogName")]
        public string CatalogName { get; set; }

        [JsonProperty(PropertyName = "allocationType")]
        public int AllocationType { get; set; }

        /// <summary>
        /// Nullable, so an absent or null value stays distinct from false.
        /// </summary>
        [JsonProperty(PropertyName = "isMachinePhysical")]
        public bool? IsMachinePhysical { get; set; }

        [JsonProperty(PropertyName = "persistentUserChanges")]
        public int PersistentUserChanges { get; set; }

        /// <summary>
        /// Here sessionSupport is a plain int: an absent key gives 0, and a JSON null fails
        /// deserialization, unlike the nullable form in the broker payloads.
        /// </summary>
        [JsonProperty(PropertyName = "sessionSupport")]
        public int SessionSupport { get; set; }

        [JsonProperty(PropertyName = "provisioningSchemeId")]
        public string ProvisioningSchemeId { get; set; }
    }
}
