using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The machine of a session as it was, with its desktop group.
    /// </summary>
    public class MachineSnapshot
    {
        public long Id { get; set; }

        public Guid DesktopGroupId { get; set; }
    }
}
