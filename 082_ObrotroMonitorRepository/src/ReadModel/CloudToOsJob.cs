using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A cloud job on the operating system of a session's machine.
    /// </summary>
    public class CloudToOsJob
    {
        public long JobId { get; set; }

        public string Name { get; set; }

        public int Priority { get; set; }

        public string Status { get; set; }

        public DateTime? JobStartDate { get; set; }

        public DateTime? JobEndDate { get; set; }
    }
}
