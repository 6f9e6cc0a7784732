/*
 * One date's machine counts: powered on, powered off, registered, under maintenance and total;
 * this type has no DataServiceKey attribute.
 */
using System;
using System.Data.Services.Common;

namespace Obrotro.Monitor.Repository
{
public class MachinesOverviewTrend
    {
        public DateTime Date { get; set; }
        public int PoweredOnMachinesCount { get; set; }
        public int PoweredOffMachinesCount { get; set; }
        public int RegisteredMachinesCount { get; set; }
        public int UnderMaintenanceMachinesCount { get; set; }
        public int TotalMachinesCount { get; set; }
    }
}
