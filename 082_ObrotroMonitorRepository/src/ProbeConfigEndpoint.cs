/*
 * One endpoint in a probe configuration, keyed by the int EndpointId, with its name.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("EndpointId")]
    public class ProbeConfigEndpoint
    {
        public ProbeConfigEndpoint()
        {
        }

        public int EndpointId { get; set; }

        public string Name { get; set; }
    }
}
