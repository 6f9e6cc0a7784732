using System;

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// The machine of a failure summary.
    /// </summary>
    public class MachineDataTransfer
    {
        public Guid Id { get; set; }
    }
}
