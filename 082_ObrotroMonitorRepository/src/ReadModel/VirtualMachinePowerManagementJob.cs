using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A power management job of a session's virtual machine.
    /// </summary>
    public class VirtualMachinePowerManagementJob
    {
        public long JobId { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public string Status { get; set; }

        public DateTime? JobStartDate { get; set; }

        public DateTime? JobEndDate { get; set; }
    }
}
