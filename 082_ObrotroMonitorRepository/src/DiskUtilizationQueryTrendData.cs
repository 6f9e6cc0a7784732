/*
 * Internal row of one machine's disk figures for a date: average and peak IOPS and average
 * latency.
 */
using System;

namespace Obrotro.Monitor.Repository
{
    internal class DiskUtilizationQueryTrendData
    {
        public DateTime Date { get; set; }
        public Guid MachineId { get; set; }
        public double AvgIOPS { get; set; }
        public long PeakIOPS { get; set; }
        public double AvgLatency { get; set; }
    }
}
