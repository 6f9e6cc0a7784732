using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a session start (and the base of a session change): the common session fields with the session type and support and the connection's brokering and start dates.
    /// </summary>
    public class SessionStartPayload : SessionPayload
    {
        [JsonProperty(PropertyName = "sessionType")]
        public int SessionType { get; set; }

        [JsonProperty(PropertyName = "sessionSupport")]
        public int SessionSupport { get; set; }

        [JsonProperty(PropertyName = "vmStartStartDate")]
        public string VMStartStartDate { get; set; }

        [JsonProperty(PropertyName = "vmStartEndDate")]
        public string VMStartEndDate { get; set; }

        [JsonProperty(PropertyName = "brokeringDate")]
        public string BrokeringDate { get; set; }

        [JsonProperty(PropertyName = "brokeringDuration")]
        public long? BrokeringDuration { get; set; }

        [JsonProperty(PropertyName = "establishmentDate")]
        public string EstablishmentDate { get; set; }

        [JsonProperty(PropertyName = "serverSessionValidateDate")]
        public string ServerSessionValidateDate { get; set; }
    }
}
