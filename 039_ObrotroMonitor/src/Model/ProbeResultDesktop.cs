/*
 * Maps to the ProbeResultDesktop table and mirrors ProbeResult for desktop probes. Here ProbeLogId
 * points to a ProbeLogDesktop row, which the ProbeLogDesktop navigation exposes.
 */
using System;

namespace Obrotro.Monitor.Model
{
    [TableInfo(Name = "ProbeResultDesktop")]
    public class ProbeResultDesktop
    {
        public ProbeResultDesktop()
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

        public virtual ProbeLogDesktop ProbeLogDesktop { get; set; }
    }
}
