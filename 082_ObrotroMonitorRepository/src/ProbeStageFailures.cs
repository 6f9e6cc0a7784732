/*
 * For one probe stage, the count of failures set against the total count of probes.
 */
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("ProbeStageId")]
    public class ProbeStageFailures
    {
        public int ProbeStageId { get; set; }

        public long ProbeStageFailuresCount { get; set; }

        public long TotalProbeCount { get; set; }
		
    }
}
