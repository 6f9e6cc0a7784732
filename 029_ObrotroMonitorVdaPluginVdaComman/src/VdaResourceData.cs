using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// One machine-wide resource sample, together with per-session round-trip values.
    /// </summary>
    public class VdaResourceData : VdaEventPayload
    {
        /// <summary>
        /// time at which the resource count commands were triggered.
        /// </summary>
        public DateTime Now
        {
            get;
            set;
        }
        /// <summary>
        /// Total Used memory on the system at any given time point.
        /// </summary>
        public double UsedMemory
        {
            get;
            set;
        }
        /// <summary>
        /// Total  memory on the system at any given time point.
        /// </summary>
        public double TotalMemory
        {
            get;
            set;
        }
        /// <summary>
        /// Percent cpu usage at any point of time.
        /// </summary>
        public float PercentCPU
        {
            get;
            set;
        }
        /// <summary>
        /// Total count of sessions on the machine(Active+Disconnected).
        /// </summary>
        public int TotalSession
        {
            get;
            set;
        }

        /// <summary>
        /// List of IcaRttMs datapoints for each session.
        /// </summary>
        public List<IcaRttData> IcaRttMS
        {
            get;
            set;
        }
    }

    public class IcaRttData
    {
        /// <summary>
        /// Ica round trip time for every session.
        /// </summary>
        public ulong IcaRttMs { get; set; }
        /// <summary>
        /// SessionId for which the Ica Round trip time value has been captured.
        /// </summary>
        public Guid SessionId { get; set; }

        public override string ToString()
        {
            // Invariant culture keeps the trace text the same regardless of locale.
            return string.Format(CultureInfo.InvariantCulture,
                "IcaRtt SessionId: '{0}', Value: '{1}'",
                SessionId.ToString(),
                IcaRttMs.ToString());
        }
    }
}
