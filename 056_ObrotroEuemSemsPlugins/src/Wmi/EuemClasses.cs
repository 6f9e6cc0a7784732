/*
 * Defines the WMI classes that publish per-session metrics through
 * System.Management.Instrumentation. The instance classes carry round-trip figures, client and
 * server startup timings, session termination and unresponsive applications. An event class
 * announces which kind of metric changed. Each public field becomes a WMI property with the same
 * name and type, so consumers depend on these exact names.
 */
using System;
using System.Management.Instrumentation;

namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    /// <summary>
    /// The Obrotro_Euem_* classes besides those of EuemOldClasses.cs. Their public fields are the WMI properties
    /// that 012 and 043 read.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_RoundTrip : Obrotro_Euem
    {
        public DateTime Timestamp;
        public uint RoundtripTime;
        public uint NetworkLatency;
        public uint FirstDrawRoundtripDuration;
        public uint FrameCutRoundtripDuration;
        public uint FrameSendRoundtripDuration;
        public uint TriggerRoundtripDuration;
        public uint WDTriggerRoundtripDuration;
        public uint InputBandwidthAvailable;
        public uint InputBandwidthUsed;
        public uint OutputBandwidthAvailable;
        public uint OutputBandwidthUsed;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_ClientStartup : Obrotro_Euem
    {
        public DateTime Timestamp;
        public string ApplicationName;
        public string LaunchType;
        public bool IsSharedSession;
        public DateTime WfIcaTimestamp;
        public DateTime ClientSendTimestamp;
        /// <summary>
        /// The short names stand as published WMI property names. Renaming one breaks every query
        /// that selects it.
        /// </summary>
        public uint SCD;
        public uint SCCD;
        public uint CFDCD;
        public uint AECD;
        public uint BUCC;
        public uint COCD;
        public uint IFDCD;
        public uint LPWD;
        public uint NRCD;
        public uint NRWD;
        public uint RECD;
        public uint REWD;
        public uint SLCD;
        public uint TRWD;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_ServerStartup : Obrotro_Euem
    {
        public DateTime Timestamp;
        public DateTime StartTime;
        public DateTime EndTime;
        public uint SSSD;
        public uint CASD;
        public uint CONSD;
        public uint COSD;
        public uint DMSD;
        public uint LESD;
        public uint PCSD;
        public uint PLSD;
        public uint PNCOSD;
        public uint SCSD;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_SessionTerminate : Obrotro_Euem
    {
        public DateTime Timestamp;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_UnresponsiveApplication : Obrotro_Euem
    {
        public DateTime Timestamp;
        public string ProcessPaths;
        public string UnresponsiveState;
        /// <summary>
        /// ulong maps to the WMI uint64 type.
        /// </summary>
        public ulong WindowCookie;
        public string WindowTitle;
    }

    /// <summary>
    /// Fired after a session's metric changed: UpdateType is the EuemUpdateType of the class that changed.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Event)]
    public class Obrotro_Euem_Updated
    {
        public uint SessionId;
        /// <summary>
        /// Carries an EuemUpdateType as a raw uint; cast it back to read the kind.
        /// </summary>
        public uint UpdateType;
    }

    /// <summary>
    /// Values run from RoundTrip = 0 to UnresponsiveApplication = 8 in declaration order.
    /// Reordering the members changes the numbers the events carry.
    /// </summary>
    public enum EuemUpdateType : uint
    {
        RoundTrip,
        ClientConnect,
        ClientDisconnect,
        SessionTerminate,
        AutoReconnect,
        ClientStartup,
        ServerStartup,
        ApplicationLaunch,
        UnresponsiveApplication
    }
}
