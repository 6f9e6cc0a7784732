using System;

namespace Obrotro.Monitor.Repository.DataModel
{
    /// <summary>
    /// The logons of a desktop group in one minute or day: the average duration of each step, their summed duration and their count.
    /// </summary>
    public class LogOnDurationDetail
    {
        public long Id { get; set; }

        public DateTime Minute { get; set; }

        public int Granularity { get; set; }

        public Guid DesktopGroupId { get; set; }

        public double? Brokering { get; set; }

        public double? VmStart { get; set; }

        public double? Hdx { get; set; }

        public double? Authentication { get; set; }

        public double? Gpo { get; set; }

        public double? LogonScripts { get; set; }

        public double? ProfileLoad { get; set; }

        public double? Interactive { get; set; }

        public double Duration { get; set; }

        public int LogOns { get; set; }

        public int LogOnCount { get; set; }
    }
}
