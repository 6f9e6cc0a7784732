using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class ApplicationProbeResultsDetails
    {
        public long Id { get; set; }

        public string ApplicationName { get; set; }
		
        public DateTime ProbeStartTime { get; set; }

        public string EndpointName { get; set; }

        /// <summary>
        /// The stage is held as text; ProbeResult gives pass or fail.
        /// </summary>
        public string ProbeResultStageId { get; set; }

        public bool ProbeResult { get; set; }
    }
}
