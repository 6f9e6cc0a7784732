/*
 * Ties a rule id, which is the key, to an execution time and one desktop given by broker id and
 * name.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("RuleId")]
    public class EndpointDesktopConfig
    {
        public EndpointDesktopConfig()
        {
        }

        public int RuleId { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string DesktopBrokerId { get; set; }
        public string DesktopName { get; set; }
    }
}
