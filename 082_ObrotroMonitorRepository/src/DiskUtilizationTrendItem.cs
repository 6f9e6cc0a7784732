/*
 * One point of a disk utilization trend, keyed by its Date, with average and peak IOPS and average
 * latency.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
    [DataServiceKey("Date")]
    public class DiskUtilizationTrendItem
    {
        public double AverageIops { get; set; }

        public long PeakIops { get; set; }

        public double AverageLatency { get; set; }

        public DateTime Date { get; set; }
    }
}
