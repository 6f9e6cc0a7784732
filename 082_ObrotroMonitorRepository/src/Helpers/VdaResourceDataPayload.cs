/*
 * Holds one VDA resource utilization sample read from JSON through JsonProperty names. Unlike the
 * event payloads, its dates are DateTime values that Newtonsoft.Json parses on read, and its ids
 * are Guids.
 */
using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a VDA's resource utilization sample.
    /// </summary>
    public class VdaResourceDataPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "machineId")]
        public Guid MachineId { get; set; }

        [JsonProperty(PropertyName = "machineName")]
        public string MachineName { get; set; }

        /// <summary>
        /// The desktop group id is nullable and stays null when its key is absent or null.
        /// MachineId is a plain Guid and fails on a JSON null.
        /// </summary>
        [JsonProperty(PropertyName = "desktopGroupId")]
        public Guid? DesktopGroupId { get; set; }

        [JsonProperty(PropertyName = "desktopGroupName")]
        public string DesktopGroupName { get; set; }

        [JsonProperty(PropertyName = "collectedDate")]
        public DateTime CollectedDate { get; set; }

        [JsonProperty(PropertyName = "percentCpu")]
        public float PercentCpu { get; set; }

        [JsonProperty(PropertyName = "usedMemory")]
        public double UsedMemory { get; set; }

        [JsonProperty(PropertyName = "totalMemory")]
        public double TotalMemory { get; set; }

        /// <summary>
        /// A short, so the count must fit in -32768 to 32767 or reading fails.
        /// </summary>
        [JsonProperty(PropertyName = "sessionCount")]
        public short SessionCount { get; set; }

        [JsonProperty(PropertyName = "createdDate")]
        public DateTime CreatedDate { get; set; }

        [JsonProperty(PropertyName = "modifiedDate")]
        public DateTime ModifiedDate { get; set; }
    }
}
