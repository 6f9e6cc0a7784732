using System;
using Obrotro.Monitor.Model.V1;

namespace Obrotro.Monitor.Repository.Entity.V1
{
    /// <summary>
    /// A connection of a desktop group in the V1 summaries, with its load evaluator usage.
    /// </summary>
    public class DesktopGroupConnection
    {
        public long Id { get; set; }

        public DateTime Month { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public long? UserId { get; set; }

        public int CheckLoadEvaluatorUsageCount { get; set; }
    }
}
