using System;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// A failed connection in the V1 summaries: its failure path and duration, and where it failed.
    /// </summary>
    public class ConnectionFailureSummary
    {
        public long Id { get; set; }

        public DateTime CreatedDate { get; set; }

        public DateTime? StartDate { get; set; }

        public int FailurePath { get; set; }

        public double FailureDuration { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual HostedMachine HostedMachine { get; set; }
    }
}
