/*
 * Extends SessionPayload with the session support, domain and disconnect reason of one disconnect,
 * and Newtonsoft.Json reads the inherited members together with these.
 */
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// The JSON shape of a session disconnect.
    /// </summary>
    public class SessionDisconnectPayload : SessionPayload
    {
        [JsonProperty(PropertyName = "sessionSupport")]
        public int SessionSupport { get; set; }

        [JsonProperty(PropertyName = "domainName")]
        public string DomainName { get; set; }

        [JsonProperty(PropertyName = "disconnectReason")]
        public int DisconnectReason { get; set; }
    }
}
