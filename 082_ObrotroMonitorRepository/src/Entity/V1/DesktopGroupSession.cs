using System;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// A user session of a desktop group in the V1 summaries, with its load evaluator usage and session count.
    /// </summary>
    public class DesktopGroupSession
    {
        public long Id { get; set; }

        public DateTime SummaryDate { get; set; }

        public DateTime Month { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public virtual HostedMachine HostedMachine { get; set; }

        public long? UserId { get; set; }

        public int CheckLoadEvaluatorUsageCount { get; set; }

        public int SessionCountValue { get; set; }
    }
}
