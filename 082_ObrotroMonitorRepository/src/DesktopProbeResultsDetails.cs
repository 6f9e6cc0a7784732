/*
 * Records one desktop probe run on an endpoint: desktop and group names, start time, stage id as a
 * string and pass or fail as a bool, keyed by the long Id.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class DesktopProbeResultsDetails
    {
        public long Id { get; set; }

        public string DesktopName { get; set; }

        public string DesktopGroupName { get; set; }
		
        public DateTime ProbeStartTime { get; set; }

        public string EndpointName { get; set; }

        public string ProbeResultStageId { get; set; }

        public bool ProbeResult { get; set; }
    }
}
