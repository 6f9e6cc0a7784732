/*
 * Maps to the ProbeEndPoint table and identifies a client that runs probes by an int Id, address,
 * name and version. It also records its last activity and links to the rules assigned to it and to
 * both application and desktop probe logs.
 */
using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeEndPoint")]
    public class ProbeEndPoint : EntityBase
    {
        public ProbeEndPoint()
        {
        }

        public int Id { get; set; }

        public string ClientAddress { get; set; }

        public string ClientName { get; set; }

        public string Version { get; set; }

        public DateTime LastActivity { get; set; }

        public virtual IList<ProbeRuleEndPoint> ProbeRuleEndpoints { get; set; }

        public virtual IList<ProbeLog> ProbeLogs { get; set; }

        public virtual IList<ProbeLogDesktop> ProbeLogsDesktop { get; set; }
    }
}
