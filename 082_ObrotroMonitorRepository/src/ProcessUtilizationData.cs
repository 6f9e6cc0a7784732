using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
	[DataServiceKey("Id")]
    public class ProcessUtilizationData
    {
        public ProcessUtilizationData()
        {
            // The key is the local creation time, moved on where needed so that each row has its own.
            Id = ServiceKeyTime.Next();
        }
		
		public DateTime Id { get; set; }
		
		public Guid MachineId { get; set; }
		
		public long ProcessKey { get; set; }
		
		public string ProcessName { get; set; }
		
		public Guid SessionId { get; set; }
		
		public string UserName { get; set; }
		
		public string ApplicationName { get; set; }
		
		public int AverageProcessorLoad { get; set; }
		
		public int ProcessorLoadPeak { get; set; }
		
		public long AverageMemoryUtilization { get; set; }
		
		public long MemoryUtilizationPeak { get; set; }
    }
}
