using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// A machine that a long-lived session ran on.
    /// </summary>
    public class SessionMachine
    {
        public long Id { get; set; }

        public Guid MachineUid { get; set; }

        public virtual ICollection<SessionApplication> SessionApplications { get; set; }
    }
}
