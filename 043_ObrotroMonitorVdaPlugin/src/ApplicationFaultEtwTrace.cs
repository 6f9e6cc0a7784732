/*
 * Holds the details of one application fault event (identity, process, timing, version,
 * description and fault level) plus a retry counter, which the constructor starts at zero, and a
 * fixed limit constant of three.
 */
using System;

namespace Obrotro.Monitor.VdaPlugin
{
    public class ApplicationFaultEtwTrace
    {
       public const int MAXRETRYCOUNT = 3;
       public ApplicationFaultEtwTrace()
        {
          this.RetryCount = 0;
        }

        public string ApplicationName { get; set; }
        public int ProcessId { get; set; }
        public string ApplicationPath { get; set; }
        public DateTime ApplicationStartTime { get; set; }
        public DateTime EventLoggedTime { get; set; }
        public Version ApplicationVersion { get; set; }
        public string EventDescription { get; set; }
        public int FaultLevel { get; set; }
        public int RetryCount { get; set; }
     }
}
