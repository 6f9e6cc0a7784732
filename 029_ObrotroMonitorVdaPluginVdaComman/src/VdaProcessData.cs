using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Obrotro.Monitor.VdaPlugin.VdaCommands
{
    /// <summary>
    /// Now is nullable so it is only sent when the sender sets it.
    /// </summary>
    public class VdaProcessData : VdaEventPayload
    {
        /// <summary>
        /// Nullable Now property which is passed along with metric data(Scalability metrics uses it.)
        /// </summary>
        public DateTime? Now
        {
            get;
            set;
        }
        /// <summary>
        /// Collection of ProcessData for each process.
        /// </summary>
        public List<ProcessData> ProcessInfo
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One process sample; SessionId and ApplicationName may be absent.
    /// </summary>
    public class ProcessData
    {
        /// <summary>
        /// Process Identifier.
        /// </summary>
        public uint ProcessID
        {
            get;
            set;
        }
        /// <summary>
        /// Name of the process.
        /// </summary>
        public String Name
        {
            get;
            set;
        }
        /// <summary>
        /// Application name, the process belongs to.This is Nullable and for some processes it could be missing.
        /// </summary>
        public String ApplicationName
        {
            get;
            set;
        }
        /// <summary>
        /// Creation Date of the process.
        /// </summary>
        public DateTime CreationDate
        {
            get;
            set;
        }
        /// <summary>
        ///  Session Id of the initiated process.
        /// </summary>
        public Nullable<Guid> SessionId
        {
            get;
            set;
        }
        /// <summary>
        ///  Percentage of PorcessorTime used by the process over time. 
        /// </summary>
        public float PercentCPU { get; set; }

        /// <summary>
        /// Percentage of memory used by the process over time
        /// </summary>
        public float PercentMemory { get; set; }

        public override string ToString()
        {
            // Invariant culture keeps the trace output the same across machine locales; null names
            // are shown as "(null)" and a missing SessionId as an empty Guid.
            return string.Format(CultureInfo.InvariantCulture,
                "ProcessInfo ProcessID: '{0}', Name: '{1}', CreationDate: '{2}', SessionId: '{3}', PercentProcessorTime: '{4}', WorkingSetPrivate: '{5}', ApplicationName: '{6}'",
                new object[]
                {
                    ProcessID.ToString(),
                    Name ?? "(null)",
                    CreationDate.ToString("G"),
                    SessionId.HasValue ? SessionId : Guid.Empty,
                    PercentCPU.ToString(),
                    PercentMemory.ToString(),
                    ApplicationName ?? "(null)"
                });
        }
    }
}
