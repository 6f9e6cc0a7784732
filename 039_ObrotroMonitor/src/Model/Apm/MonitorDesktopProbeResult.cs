using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.Model.Apm
{
    /// <summary>
    /// The outcome of one desktop probe run, with the result of each stage.
    /// </summary>
    public class MonitorDesktopProbeResult
    {
        /// <summary>
        /// Gets or sets the UserName. Required.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the ProbeStartTime.
        /// </summary>
        public DateTime ProbeStartTime { get; set; }

        /// <summary>
        /// Gets or sets the PendingSessionMapping value. Set to True if machine to session mapping was unable to be done.
        /// </summary>
        public bool PendingSessionMapping { get; set; }

        /// <summary>
        /// Gets or sets the DesktopBrokerId. Required.
        /// </summary>
        public string DesktopBrokerId { get; set; }
        
        /// <summary>
        /// Gets or sets the RuleId. Required.
        /// </summary>
        public int RuleId { get; set; }

        /// <summary>
        /// Gets or sets the EndpointId. Required.
        /// </summary>
        public int EndPointId { get; set; }

        /// <summary>
        /// Gets or sets the FinalResult.
        /// </summary>
        public bool FinalResult { get; set; }

        /// <summary>
        /// Gets or sets the StageResults collection.
        /// </summary>
        public IList<MonitorStageResult> StageResults { get; set; }
    }
}
