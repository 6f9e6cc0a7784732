using System;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// The durations of the steps of one connection's logon in the V1 summaries.
    /// </summary>
    public class LogonDurationItem
    {
        public long Id { get; set; }

        public DateTime StartDate { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int ConnectionState { get; set; }

        public double? ConnectionDuration { get; set; }

        public double? LogonDuration { get; set; }

        public double? BrokeringDuration { get; set; }

        public double? MachineCreationDuration { get; set; }

        public double? MachineStartDuration { get; set; }

        public double? DesktopVirtualizationDuration { get; set; }

        public double? DesktopStartDuration { get; set; }

        public double? DirectoryServicesDuration { get; set; }

        public double? ProfileLoadDuration { get; set; }

        public double? GPOsDuration { get; set; }

        public double? LogonScriptsDuration { get; set; }

        public double? MaintenanceModeDuration { get; set; }

        public double? StartDuration { get; set; }

        public double? SessionReconnectionDuration { get; set; }

        public double? CasUserAssignmentDuration { get; set; }
    }
}
