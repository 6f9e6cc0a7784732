using System;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// One started or scheduled action of an MSI log.
    /// </summary>
    public class MsiActionDetails
    {
        public string ActionName { get; set; }

        public DateTime ActionStartTime { get; set; }

        public string ActionTarget { get; set; }

        public string ActionType { get; set; }

        public string ActionData { get; set; }
    }
}
