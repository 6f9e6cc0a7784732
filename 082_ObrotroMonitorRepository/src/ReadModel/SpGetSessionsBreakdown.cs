using System;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// A row of the GetSessionsBreakdown procedure: the durations of the steps of a session's logon.
    /// </summary>
    public class SpGetSessionsBreakdown
    {
        public DateTime? Time { get; set; }

        public double? Brokering { get; set; }

        public double? VmStart { get; set; }

        public double? Hdx { get; set; }

        public double? Authentication { get; set; }

        public double? Gpo { get; set; }

        public double? LogonScripts { get; set; }

        public double? ProfileLoad { get; set; }

        public double? Interactive { get; set; }
    }
}
