using System;
using Obrotro.Monitor.Model.V2;

namespace Obrotro.Monitor.Repository.LongLivedDataContext
{
    /// <summary>
    /// The logons of a desktop group in one minute: their summed duration and count, and the average duration of each logon step.
    /// </summary>
    public class MinuteLogOnData
    {
        public long Id { get; set; }

        public DateTime Minute { get; set; }

        public virtual DesktopGroup DesktopGroup { get; set; }

        public double Duration { get; set; }

        public int LogOns { get; set; }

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
