/*
 * Session payload plus failure code and category, serialized as failureCode and failureCategory
 * beside the inherited fields.
 */
using Obrotro.Monitor.Common;
using Newtonsoft.Json;

namespace Obrotro.Monitor.Repository.Helpers
{
    public class SessionFailedPayload : SessionPayload
    {
        [JsonProperty(PropertyName = "failureCode")]
        public int FailureCode { get; set; }

        [JsonProperty(PropertyName = "failureCategory")]
        public int FailureCategory { get; set; }
    }
}
