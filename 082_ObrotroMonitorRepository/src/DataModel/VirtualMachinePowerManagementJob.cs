using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A power management job of a session's virtual machine.
    /// </summary>
    public class VirtualMachinePowerManagementJob
    {
        public long Id { get; set; }

        public int Priority { get; set; }

        public string DisplayName { get; set; }

        public string Status { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
