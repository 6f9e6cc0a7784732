using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Id")]
    public class ResourceUtilizationData
    {
        public ResourceUtilizationData()
        {
            // The key is the local creation time (each row its own), not the sample time; alert counts start at zero.
            Id = ServiceKeyTime.Next();
            WarningAlerts = 0;
            CriticalAlerts = 0;
        }
        
        public DateTime Id { get; set; }
		
        public string MachineId { get; set; }
		
        public string MachineName { get; set; }

        public int TotalSessionCount { get; set; }

        public int AverageProcessorLoad { get; set; }

        public int ProcessorLoadPeak { get; set; }

        public long AverageMemoryUtilization { get; set; }

        public long MemoryUtilizationPeak { get; set; }

        public int WarningAlerts { get; set; }

        public int CriticalAlerts { get; set; }
    }
}
