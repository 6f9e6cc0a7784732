/*
 * Maps to the ProbeResult table and stores one stage outcome of an application probe log. It holds
 * the stage, a pass flag, log text, an integer time taken and a creation date, linked back through
 * ProbeLogId.
 */
using System;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeResult")]
    public class ProbeResult
    {
        public ProbeResult()
        {
        }

        public long Id { get; set; }

        public long ProbeLogId { get; set; }

        public int StageId { get; set; }

        public virtual ProbeStage ProbeStage { get; set; }

        public bool StageResult { get; set; }

        public string StageLog { get; set; }

        public int StageTimeTaken { get; set; }

        public DateTime CreatedDate { get; set; }

        public virtual ProbeLog ProbeLog { get; set; }
    }
}
