/*
 * Two plain records with no DataServiceKey: MachineUsageTrend counts machines on, registered and
 * under maintenance for one Date, and MachineUsageStats gives off and total machine counts for one
 * delivery group.
 */
using System;

namespace Obrotro.Monitor.Repository
{
    public class MachineUsageTrend
    {
        public MachineUsageTrend() { }

        public System.DateTime Date { get; set; }
        public int MachinesOnCount { get; set; }
        public int MachinesRegisteredCount { get; set; }
        public int MachinesUnderMaintenanceCount { get; set; }
    }

    public class MachineUsageStats
    {
        public System.Guid DeliveryGroupId { get; set; }
        public int MachinesOffCount { get; set; }
        public int TotalMachinesCount { get; set; }
    }
}
