using System;
using System.Collections.Generic;

namespace Obrotro.Monitor.VdaPlugin
{
    public class ProcessInformation
    {
        /// <summary>
        /// Process Id
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Start Time of the process
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Time at which the process information was collected
        /// </summary>
        public DateTime InfoCollectedTime { get; set; }

        /// <summary>
        /// Session key as reported by VDAPlugin
        /// </summary>
        public Guid SessionKey { get; set; }

        /// <summary>
        /// List of browser Names (e.g chrome, iexplore) that the process loaded.
        /// </summary>
        public List<string> BrowserNames { get; set; }
    }

    /// <summary>
    /// Identifies a process by id together with start time, because process ids are reused after a
    /// process exits.
    /// </summary>
    public class ProcessDataKey
    {
        private int ProcessId;
        private DateTime StartTime;

        public ProcessDataKey(int ProcessId, DateTime StartTime)
        {
            this.ProcessId = ProcessId;
            this.StartTime = StartTime;
        }

        public class EqualityComparer : IEqualityComparer<ProcessDataKey>
        {
            public bool Equals(ProcessDataKey x, ProcessDataKey y)
            {
                // Neither argument may be null; a null key throws instead of comparing unequal.
                return x.ProcessId == y.ProcessId && x.StartTime == y.StartTime;
            }

            public int GetHashCode(ProcessDataKey obj)
            {
                // The id hash is multiplied by 397 and XORed with the start time hash, so the two
                // fields' hashes do not simply cancel.
                return obj.ProcessId.GetHashCode() * 397 ^ obj.StartTime.GetHashCode();
            }
        }
    }
}
