using System;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of an application fault or error on a VDA.
    /// </summary>
    public class ApplicationFailuresPayload
    {
        [JsonProperty(PropertyName = "siteId")]
        public string SiteId { get; set; }

        [JsonProperty(PropertyName = "siteName")]
        public string SiteName { get; set; }

        [JsonProperty(PropertyName = "machineId")]
        public Guid MachineId { get; set; }

        [JsonProperty(PropertyName = "machineName")]
        public string MachineName { get; set; }

        [JsonProperty(PropertyName = "desktopGroupId")]
        public Guid DesktopGroupId { get; set; }

        [JsonProperty(PropertyName = "desktopGroupName")]
        public string DesktopGroupName { get; set; }

        [JsonProperty(PropertyName = "processName")]
        public string ProcessName { get; set; }

        [JsonProperty(PropertyName = "applicationPath")]
        public string ApplicationPath { get; set; }

        [JsonProperty(PropertyName = "eventReportedDate")]
        public string EventReportedDate { get; set; }

        [JsonProperty(PropertyName = "version")]
        public string Version { get; set; }

        [JsonProperty(PropertyName = "failureType")]
        public string FailureType { get; set; }
    }
}
