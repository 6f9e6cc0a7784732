/*
 * One trend point keyed by Date, with processor load and memory use as a percentage, both as ints.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Date")]
    public class ProcessUtilizationTrendItem
    {
        public int ProcessorLoad { get; set; }

        public int MemoryUtilizationInPercentage { get; set; }

        public DateTime Date { get; set; }
    }
}
