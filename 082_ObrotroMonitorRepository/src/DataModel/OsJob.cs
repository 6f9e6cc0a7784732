using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// A cloud job on the operating system of a session's machine.
    /// </summary>
    public class OsJob
    {
        public long Id { get; set; }

        public int Priority { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
