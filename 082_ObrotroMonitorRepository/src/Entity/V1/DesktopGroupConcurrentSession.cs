using System;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// The concurrent sessions of a desktop group at a time in the V1 summaries, as load evaluator usage.
    /// </summary>
    public class DesktopGroupConcurrentSession
    {
        public long Id { get; set; }

        public DateTime Time { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public int CheckLoadEvaluatorUsageCount { get; set; }
    }
}
