/*
 * Declares the WMI instrumentation schema that this assembly publishes. One abstract base class
 * carries SessionID, and four instance classes derive from it and add the fields for application
 * launch, auto-reconnect, client connect and client disconnect. OldInstaller derives from
 * DefaultManagementProjectInstaller and is marked RunInstaller(true), so an install run of the
 * assembly also registers these classes with WMI.
 */
using System;
using System.Management;
using System.Management.Instrumentation;
using System.ComponentModel;
namespace Obrotro.Euem.Sems.Plugins.Wmi
{
    [RunInstaller(true)]
    public class OldInstaller : DefaultManagementProjectInstaller
    {
        public OldInstaller()
            : base()
        {

        }
    }

    /// <summary>
    /// Abstract in WMI, so it is never published on its own; its SessionID field is inherited by
    /// every instance class below.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Abstract)]
    public class Obrotro_Euem
    {
        public uint SessionID;
    }

    /// <summary>
    /// Each instance class appears in WMI as a subclass of Obrotro_Euem and carries SessionID plus
    /// its own public fields.
    /// </summary>
    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_ApplicationLaunch : Obrotro_Euem
    {
        public DateTime Timestamp;
        public uint LaunchId;
        public uint ProcId;
        public string PublishedApplicationName;
        public string ProcessPath;
        public DateTime LaunchRequestTime;
        public DateTime CreateProcessTime;
        public DateTime IdleDetectedTime;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_AutoReconnect : Obrotro_Euem
    {
        public DateTime Timestamp;
        public int ReconnectCount;
        public int ReconnectType;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_ClientConnect : Obrotro_Euem
    {
        public DateTime Timestamp;
        public string UserName;
        public string ClientMachineIP;
        public string ClientMachineName;
        public string WinstationName;
        public int EUEMVersion;
        public int PassthroughClientSessionId;
        public int PassthroughClientSessionTimestamp;
    }

    [InstrumentationClass(InstrumentationType.Instance)]
    public class Obrotro_Euem_ClientDisconnect : Obrotro_Euem
    {
        public DateTime Timestamp;
        public string UserName;
        public string WinstationName;
    }
}
