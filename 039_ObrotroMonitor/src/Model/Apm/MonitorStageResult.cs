namespace Obrotro.Monitor.Model.Apm
{
    /// <summary>
    /// The result of one probe stage, with its name, pass flag, log and duration.
    /// </summary>
    public class MonitorStageResult
    {
        /// <summary>
        /// Gets or sets the StageEnumStr. Required.
        /// </summary>
        public string StageEnumStr { get; set; }

        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// Gets or sets the StageLog.
        /// </summary>
        public string StageLog { get; set; }

        /// <summary>
        /// Gets or sets the TimeTaken.
        /// </summary>
        public int TimeTaken { get; set; }
    }
}
