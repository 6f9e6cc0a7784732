/*
 * Exposes the agent's configuration and host facts to the rest of the broker agent, mostly as
 * read-on-demand registry settings. Most settings are looked up first under a policy key and then
 * under a non-policy key, falling back to a constant default; CheckForPolicyRegistryKey and
 * CheckForRegistryKey open those keys lazily when they are still null. Some values are cached
 * after the first read and never re-read, while others are read on every access. A few properties
 * write state back into State, State2 or the policy subkey named by RegistryPolicyName. Network
 * address lists are snapshotted from the interfaces and from DNS, each under its own lock, and the
 * computer SID comes either from AD or from a virtual SID built from an instance id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel.Description;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.Common;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.Fma.Sdk.EventLog;
using IRegistryKey = Obrotro.Fma.Sdk.Registry.IRegistryKey;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.RalveVan;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Implentation of <see cref="IInformationManager"/> for accessing various computer and broker constants
    /// </summary>
    public sealed class InformationManager : IInformationManager, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Used by ResynchroniseTimeOnFailedRegister only when neither the policy key nor the
        /// non-policy key holds ResyncTimeOnFailedRegister.
        /// </summary>
        private const bool DefaultResyncTimeOnFailedRegister = true;

        /// <summary>
        /// Fixed INI file read by ProcessIniFileListOfDDCs and ProcessIniFileListOfSids through
        /// GetPrivateProfileString.
        /// </summary>
        private const string PersonalityIniFileSpec = @"c:\personality.ini";

        /// <summary>
        /// Section name inside the INI file; the two member names below serve both as INI keys and
        /// as registry value names in HardCodedControllers and HardCodedSids.
        /// </summary>
        private const string VdaDataSection = "VdaData";
        private const string ListOfDdcsMember = "ListOfDDCs";
        private const string ListOfSidsMember = "ListOfSIDs";

        /// <summary>
        /// Returned by HardCodedControllerPort when ControllerRegistrarPort is absent, or not a
        /// DWORD, in both keys.
        /// </summary>
        private const int DefaultControllerRegistrarPort = 80;

        /// <summary>
        /// Seconds. Also passed as the GetValue default, so an absent StartUpRetryDelaySec also
        /// yields 600.
        /// </summary>
        private const int DefaultStartUpRetryDelaySeconds = 600;

        private const int DefaultMaxStartUpRetryDelayDeltaSeconds = 240;

        /// <summary>
        /// Seconds; the cap read by MaxRegistrationRetryPeriodInSeconds when no registry value
        /// overrides it.
        /// </summary>
        private const int DefaultMaxRegistrationRetryPeriodSeconds = 120;

        /// <summary>
        /// Milliseconds: 30 * 60 * 1000 = 1,800,000, that is 30 minutes, the starting value of
        /// DesktopOUTimerInterval.
        /// </summary>
        private const int DefaultDesktopOUTimerIntervalMilliseconds = 30 * 60 * 1000;

        /// <summary>
        /// The high-availability defaults use different units: 300 is turned into seconds, 30 into
        /// whole days, and 24 * 60 * 60 = 86,400 into seconds (one day) by their respective
        /// getters.
        /// </summary>
        private const int DefaultHaRegistrationTimeout = 300; //seconds

        private const int DefaultHaAvailabilityPeriod = 30; //days

        private const int DefaultHaListeningPeriod = 24 * 60 * 60; //seconds, one day

        /// <summary>
        /// Minutes, because CommandQueueCleanupTimePeriod converts it with TimeSpan.FromMinutes, so
        /// the default period is 20 minutes.
        /// </summary>
        private const int DefaultCmdqueueCleanupPeriod = 20;

        // Maximum number of events per Controller per control time span
        private const int CDefaultSuppressThresholdCount = 3;
        // Time frame for event tracking
        private const int CDefaultThresholdWindowDurationInMinutes = 2;
        // Time frame with no events from a Controller before ending a suppression period (no events during suppression either)
        private const int CDefaultRemoveSuppressQuietDurationInMinutes = 10;

        /// <summary>
        /// Seconds; DisconnectExpirationTimeoutSeconds turns 120 into a two-minute TimeSpan.
        /// </summary>
        private const int DefaultDisconnectExpirationTimeout = 120; // seconds

        /// <summary>
        /// Default returned by RegistrationFailureFallbackCount when no DWORD is found in either
        /// key.
        /// </summary>
        private const int DefaultRegistrationFailureFallbackCount = 7;

        /// <summary>
        /// Default for MaxRegistrationsBeforeBackoff, which consults only the non-policy key.
        /// </summary>
        private const int DefaultMaxRegistrationsBeforeBackoff = 10;


        /// <summary>
        /// These five values are captured once in the constructor and never refreshed for the life
        /// of the instance.
        /// </summary>
        private readonly string m_OSType;
        private readonly string m_OSVersion;
        private readonly bool m_IsClientOS;
        private readonly string m_BrokerAgentVersion;
        private readonly string m_VdaVersion;

        /// <summary>
        /// EventLogControl subkeys opened once in the constructor; either may stay null when the
        /// key is missing or the open fails, and ReadBooleanEventControlConfig and
        /// ReadTimeBasedEventControlConfig then skip that source.
        /// </summary>
        private readonly IRegistryKey m_EventLogRegistryKey;
        private readonly IRegistryKey m_PolicyEventLogRegistryKey;
        /// <summary>
        /// Filled through AddService and handed out as-is by Services, so callers see later
        /// additions.
        /// </summary>
        private readonly List<ServiceDescription> m_WorkerServices;
        private bool m_Disposed;
        private bool m_PolicyRegistryErrorLogged;
        /// <summary>
        /// Holds the last successfully parsed SID list; HardCodedSids returns it unchanged when a
        /// later read throws.
        /// </summary>
        private ReadOnlyCollection<string> m_HardCodedSids;

        private string m_EndpointPattern;
        /// <summary>
        /// Holds the last port computed; HardCodedControllerPort returns it when a read throws,
        /// which is 0 before any read has succeeded.
        /// </summary>
        private int m_HardCodedControllerPort;
        /// <summary>
        /// The interval flag is set only after a read completes, so a failed read is retried on the
        /// next access, while the resync flag makes that value permanent after its first read.
        /// </summary>
        private bool m_DesktopOuTimerIntervalQueried;
        private int m_DesktopOuTimerInterval;
        private bool m_ResynchroniseTime;
        private bool m_ResynchroniseTimeQueried;

        /// <summary>
        /// Null means the value has not been read yet; each getter fills its field once through
        /// ReadBooleanEventControlConfig and returns the cached value afterwards.
        /// </summary>
        private bool? m_SuppressServiceStartupMessages;
        private bool? m_SuppressObtainedControllerListMessages;
        private bool? m_SuppressNotRegisteredWithAnyControllerMessages;
        private bool? m_SuppressPerControllerRegistrationMessages;
        private bool? m_SuppressPerControllerNameResolutionMessages;
        private bool? m_SuppressPerControllerUnauthorizedMessages;
        private bool? m_SuppressBrokeredSessionStatusMessages;
        private bool? m_SuppressStackConnectionStatusMessages;
        /// <summary>
        /// Null until first read; the matching getter then builds and caches the configuration for
        /// the life of the instance.
        /// </summary>
        private TimeBasedSuppressConfig m_UnauthorizedControllerTimeBasedConfig;
        private TimeBasedSuppressConfig m_PerControllerRegistrationTimeBasedConfig;
        /// <summary>
        /// Backing store for ComputerSID; seeded by the constructor in simulated modes, filled from
        /// AD on demand, or overwritten with VirtualSid in non-domain-joined mode.
        /// </summary>
        private string m_WorkerSID;
        private string m_PersistentDataLocation;

        /// <summary>
        /// Cached only once non-empty, so an absent registry value is looked up again on each
        /// VdaInstanceId read.
        /// </summary>
        private string m_VdaInstanceId;
        private string m_VirtualSid;
        /// <summary>
        /// Zero means not yet read; MaxIconsToFetch never leaves it at zero after its first read.
        /// </summary>
        private int m_MaxIconsToFetch;
        private const int DefaultMaxIconsToFetch = 4;

        #region IP Addresses
        /// <summary>
        /// Each address list has its own lock: the Update methods replace the list under the lock,
        /// and the string getters format it under the same lock, so a reader never sees a list
        /// while it is being refilled.
        /// </summary>
        private object m_AnycastIpAddressListLock = new object();
        private IList<IPAddressInformation> m_AnycastIpAddressList = new List<IPAddressInformation>();

        private object m_MulticastIpAddressListLock = new object();
        private IList<MulticastIPAddressInformation> m_MulticastIpAddressList = new List<MulticastIPAddressInformation>();

        private object m_UnicastIpAddressListLock = new object();
        private IList<UnicastIPAddressInformation> m_UnicastIpAddressList = new List<UnicastIPAddressInformation>();

        private object m_ComputerDnsIpAddressListLock = new object();
        private IList<IPAddress> m_ComputerDnsIpAddressList = new List<IPAddress>();
        /// <summary>
        /// Cache for ComputerIPAddressList only; it is filled by its own DNS lookup and is
        /// independent of m_ComputerDnsIpAddressList.
        /// </summary>
        private string m_ComputerDnsIpAddressString = string.Empty;

        #endregion IP Addresses

        #endregion

        #region Constructors

        /// <summary>
        /// Either registry key may be null; the lazy Check methods open the default locations on
        /// first use. In modes other than Normal, portNumber and computerSid are injected instead
        /// of being discovered.
        /// </summary>
        public InformationManager(IRegistryKey registryKey, IRegistryKey policyRegistryKey, VdaExecutionMode vdaExecMode, int portNumber, string computerName, string computerSid)
        {
            RegistryKey = registryKey;
            PolicyRegistryReadKey = policyRegistryKey;

            m_WorkerServices = new List<ServiceDescription>();

            m_OSType = AgentSupportMethods.OSVersion;
            m_OSVersion = Environment.OSVersion.VersionString;
            m_IsClientOS = AgentSupportMethods.IsClientOS;

            Version brokerAgentVersion = Assembly.GetExecutingAssembly().GetName().Version;
            m_BrokerAgentVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", brokerAgentVersion.Major, brokerAgentVersion.Minor, brokerAgentVersion.Build, brokerAgentVersion.Revision);

            // Get the VDA version and if not found continue without failing.
            using (var uninstallKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Obrotro Virtual Desktop Agent"))
            {
                // When the uninstall entry is missing, m_VdaVersion stays null and the following
                // check substitutes the broker agent version.
                if (uninstallKey != null)
                    m_VdaVersion = (string)uninstallKey.GetValue("DisplayVersion");
            }

            if (string.IsNullOrEmpty(m_VdaVersion))
            {
                m_VdaVersion = m_BrokerAgentVersion;
            }

            // A failure here is only logged, leaving m_EventLogRegistryKey null so that event-log
            // settings fall back to policy values or defaults.
            try
            {
                if (registryKey != null)
                {
                    m_EventLogRegistryKey = registryKey.OpenSubkey("EventLogControl");
                }
            }
            catch (Exception exception)
            {
                Log.TraceErr("Cannot open or failed to find Event Log Control registry key. Error Details {0}", exception);
            }

            // Takes the initial address snapshots; these lists change only when a caller invokes
            // the Update methods again.
            UpdateAnycastIpAddressList();
            UpdateMulticastIpAddressList();
            UpdateUnicastIpAddressList();
            UpdateComputerDnsIPAddressList();

            try
            {
                if (policyRegistryKey != null)
                {
                    m_PolicyEventLogRegistryKey = policyRegistryKey.OpenSubkey("EventLogControl");
                }
            }
            catch (Exception exception)
            {
                Log.TraceErr("Cannot open or failed to find Policy Event Log Control registry key. Error Details: {0}", exception);
            }

            // With both sources null, every event-log suppression setting resolves to its
            // hard-coded default.
            if (m_EventLogRegistryKey == null && m_PolicyEventLogRegistryKey == null)
            {
                Log.TraceMsg("Event log control registry key is not present, so defaults will be used");
            }

            // Reads the registry once and stores the result in the settable IcaNotifyOnly
            // property; later registry changes are not seen through it.
            IcaNotifyOnly = IcaNotifyOnlyInternal;

            // The setter also writes the location as the IdentityLocation string value under the
            // State2 subkey of RegistryKey.
            PersistentDataLocation = AgentSupportMethods.PersistentDataLocation;

            // In simulated modes the injected SID goes through the private ComputerSID setter, so
            // the getter skips its AD lookup while that value is non-empty.
            if (vdaExecMode != VdaExecutionMode.Normal)
            {
                PortNumber = portNumber;
                ComputerSID = computerSid;
                AoTracing.AoTraceInfo("Setting Simulated ComputerSID {0}", string.IsNullOrEmpty(computerSid) ? "<EMPTY>" : computerSid);
            }

            // SimulatedSecondary gives each simulated machine its own policy subkey, for example
            // computerName "VM01" gives "Policy\VM01"; CurrentSettingsVersion and
            // RegisteredDdcFqdn read and write under that name, so simulated instances do not
            // overwrite each other.
            if (vdaExecMode == VdaExecutionMode.SimulatedSecondary)
            {
                RegistryPolicyName = "Policy\\" + computerName;
            }
            else
            {
                RegistryPolicyName = "Policy";
            }

            VdaExecutionModeValue = vdaExecMode;
        }
        #endregion

        public string OsType { get { return m_OSType; } }
        public string OsVersion { get { return m_OSVersion; } }
        public string BrokerAgentVersion { get { return m_BrokerAgentVersion; } }
        public string VdaVersion { get { return m_VdaVersion; } }
        public bool IsClientOS { get { return m_IsClientOS; } }

        public string RegistryPolicyName { get; private set; }

        /// <summary>
        /// Returns the same object as RegistryKey, including one opened lazily by
        /// CheckForRegistryKey.
        /// </summary>
        public IRegistryKey RegistryReadKey { get { return RegistryKey; } }

        public IRegistryKey PolicyRegistryReadKey { get; private set; }

        /// <summary>
        /// A non-empty FarmGUID in the policy key wins; an empty string there falls through to the
        /// non-policy key, and the result is null when RegistryKey cannot be opened.
        /// </summary>
        public string OrganizationalUnitGuid
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    var guid = PolicyRegistryReadKey.GetValue("FarmGUID") as string;
                    if (!string.IsNullOrEmpty(guid))
                    {
                        return guid;
                    }
                }
                if (RegistryKey == null)
                {
                    return null;
                }
                return RegistryKey.GetValue("FarmGUID") as string;
            }
        }
        /// <summary>
        /// Policy first, then the non-policy key, then false. A value that is not a DWORD, such as
        /// a string, becomes null through "as int?" and is treated as absent.
        /// </summary>
        public bool SupportMultipleForestEnvironment
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("SupportMultipleForest") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("SupportMultipleForest") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Same precedence as the flags above, but any exception thrown while opening or reading is
        /// logged and the getter returns false.
        /// </summary>
        public bool SupportMultipleForestDDCLookup
        {
            get
            {
                var supportMultipleForestLookup = false;
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    if (PolicyRegistryReadKey != null)
                    {
                        var value = PolicyRegistryReadKey.GetValue("SupportMultipleForestDdcLookup") as int?;
                        if (value != null)
                        {
                            return value != 0;
                        }
                    }

                    if (RegistryKey != null)
                    {
                        var value = RegistryKey.GetValue("SupportMultipleForestDdcLookup") as int?;
                        return value != null && value != 0;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("SupportMultipleForestDDCLookup - Exception {0}", e);
                }
                return supportMultipleForestLookup;
            }
        }

        /// <summary>
        /// Returns the raw controller list string without splitting it; an empty policy value falls
        /// through to the non-policy key, and an exception yields whatever was read before it,
        /// possibly null.
        /// </summary>
        public string HardCodedControllers
        {
            get
            {
                string controllers = null;
                try
                {
                    Log.TraceEntryExit("HardCodedControllers - entry");
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    if (PolicyRegistryReadKey != null)
                    {
                        controllers = PolicyRegistryReadKey.GetValue(ListOfDdcsMember) as string;
                    }
                    if (string.IsNullOrEmpty(controllers) && RegistryKey != null)
                    {
                        controllers = RegistryKey.GetValue(ListOfDdcsMember) as string;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("HardCodedControllers - Exception {0}", e);
                }

                Log.TraceEntryExit("HardCodedControllers - exiting");
                return controllers;
            }
        }

        /// <summary>
        /// Splits on spaces and drops empty entries, so " sidA  sidB " yields the two entries sidA
        /// and sidB. An empty or absent value returns null without touching the cached list.
        /// </summary>
        public ReadOnlyCollection<string> HardCodedSids
        {
            get
            {
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    string sidsString = null;

                    if (PolicyRegistryReadKey != null)
                    {
                        sidsString = PolicyRegistryReadKey.GetValue(ListOfSidsMember) as string;
                    }

                    if (string.IsNullOrEmpty(sidsString) && RegistryKey != null)
                    {
                        sidsString = RegistryKey.GetValue(ListOfSidsMember) as string;
                    }

                    if (string.IsNullOrEmpty(sidsString))
                    {
                        return null;
                    }

                    List<string> sidsList = (from sid in sidsString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) select sid.Trim()).ToList();
                    m_HardCodedSids = new ReadOnlyCollection<string>(sidsList);
                }
                catch (Exception e)
                {
                    Log.TraceErr("HardCodedControllers - Exception {0}", e);
                }

                return m_HardCodedSids;
            }
        }

        /// <summary>
        /// Precedence is policy, then the non-policy key, then port 80; the computed value is
        /// stored so that a failing read still returns the last good port.
        /// </summary>
        public int HardCodedControllerPort
        {
            get
            {
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    int? port = null;

                    if (PolicyRegistryReadKey != null)
                    {
                        port = PolicyRegistryReadKey.GetValue("ControllerRegistrarPort") as int?;
                    }

                    if (port == null && RegistryKey != null)
                    {
                        port = RegistryKey.GetValue("ControllerRegistrarPort") as int?;
                    }

                    m_HardCodedControllerPort = port ?? DefaultControllerRegistrarPort;

                }
                catch (Exception e)
                {
                    Log.TraceErr("HardCodedControllers - Exception {0}", e);
                }

                return m_HardCodedControllerPort;
            }
        }


        /// <summary>
        /// Precedence is policy, then the non-policy key, then false; exceptions are logged and
        /// produce false.
        /// </summary>
        public bool DisableDDCWildcardLookup
        {
            get
            {
                var disableDDCWildcardLookup = false;
                try
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();

                    if (PolicyRegistryReadKey != null)
                    {
                        int? value = PolicyRegistryReadKey.GetValue("DisableDdcWildcardNameLookup") as int?;
                        if (value != null)
                            return value != 0;
                    }

                    if (RegistryKey != null)
                    {
                        int? value = RegistryKey.GetValue("DisableDdcWildcardNameLookup") as int?;
                        disableDDCWildcardLookup = value != null && value != 0;
                        return disableDDCWildcardLookup;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("DisableDnsWildcardLookup - Exception {0}", e);
                }
                return disableDDCWildcardLookup;
            }
        }

        /// <summary>
        /// Can be set either through, Administrative Template(PolicyRegistryKey) or AutoStore (RegistryKey)
        ///  Can be overwritten by configuring the registry value.
        /// </summary>
        public bool EnableAutoUpdateOfControllers
        {
            // Unlike most flags here, the default is true, both when the value is absent and when
            // neither key can be opened.
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("EnableAutoUpdateOfControllers") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("EnableAutoUpdateOfControllers") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    //if registry key is not set, default behavior is to enable
                    return true;
                }
                return true;
            }
        }

        /// <summary>
        /// If set to 0 ,FENVAVEL settings can overwrite the autoupdate and Default behavior is 
        /// RegistryOverridesAutoUpdate = false
        /// this is done to give priority to Machine Catalog settings
        /// </summary>
        public bool RegistryOverridesAutoUpdate
        {
            // Reads only the non-policy key; absent or non-DWORD values give false.
            get
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("RegistryOverridesAutoUpdate") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    return false;
                }
                return false;
            }
            set
            {
                // Opens the machine agent key writable each time rather than using RegistryKey,
                // and stores the flag as 1 or 0.
                using (IRegistryKey machineKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent", true))
                {
                    machineKey.SetValue("RegistryOverridesAutoUpdate", value ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Only the non-policy key is consulted; a null RegistryKey makes the lookup produce null,
        /// and any non-int value is ignored, so both cases return 10.
        /// </summary>
        public int MaxRegistrationsBeforeBackoff
        {
            get
            {
                CheckForRegistryKey();
                int maxRegistrationsBeforeBackoff = DefaultMaxRegistrationsBeforeBackoff;
                object maxRegistrationsBeforeBackoffObj = RegistryKey?.GetValue("MaxRegistrationsBeforeBackoff", DefaultMaxRegistrationsBeforeBackoff);

                if (maxRegistrationsBeforeBackoffObj is int)
                {
                    maxRegistrationsBeforeBackoff = (int)maxRegistrationsBeforeBackoffObj;
                }

                return maxRegistrationsBeforeBackoff;
            }
        }

        /// <summary>
        /// Reads SessionSupport from the root of RegistryKey and returns null for an absent or
        /// empty value.
        /// </summary>
        public string SessionSupport
        {
            get
            {
                string sessionSupport = null;
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    String value = RegistryKey.GetValue("SessionSupport", null) as string;
                    if (!String.IsNullOrEmpty(value))
                    {
                        sessionSupport = value;
                    }
                }

                return sessionSupport;
            }

            // Writes under the State subkey and does nothing in SimulatedSecondary mode, so
            // simulated secondaries never record this value.
            set
            {
                if (VdaExecutionModeValue != VdaExecutionMode.SimulatedSecondary)
                {
                    CheckForRegistryKey();
                    if (RegistryKey != null)
                    {
                        using (var key = RegistryKey.OpenSubkey("State", true))
                        {
                            key.SetValue("SessionSupport", value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads from the root of RegistryKey and returns null for an absent or empty value.
        /// </summary>
        public string PersistUserChanges
        {
            get
            {
                string persistUserChanges = null;
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    String value = RegistryKey.GetValue("PersistUserChanges", null) as string;
                    if (!String.IsNullOrEmpty(value))
                    {
                        persistUserChanges = value;
                    }
                }
                return persistUserChanges;
            }

            // Writes under the State subkey; unlike SessionSupport, this setter is not gated on
            // the execution mode.
            set
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (var key = RegistryKey.OpenSubkey("State", true))
                    {
                        key.SetValue("PersistUserChanges", value);
                    }
                }
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool DisableIdleSessionReporting
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("DisableIdleSessionReporting") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("DisableIdleSessionReporting") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Value in milliseconds. The default is assigned before the reads, so a read that throws
        /// leaves 1,800,000 in place; a success caches the result for the life of the instance.
        /// </summary>
        public int DesktopOUTimerInterval
        {
            get
            {
                if (!m_DesktopOuTimerIntervalQueried)
                {
                    try
                    {
                        m_DesktopOuTimerInterval = DefaultDesktopOUTimerIntervalMilliseconds;
                        CheckForPolicyRegistryKey();
                        CheckForRegistryKey();
                        int? desktopOuTimerInterval = null;

                        if (PolicyRegistryReadKey != null)
                        {
                            desktopOuTimerInterval = PolicyRegistryReadKey.GetValue("DesktopOuTimerInterval") as int?;
                        }

                        if (desktopOuTimerInterval == null && RegistryKey != null)
                        {
                            desktopOuTimerInterval = RegistryKey.GetValue("DesktopOuTimerInterval") as int?;
                        }

                        if (desktopOuTimerInterval != null)
                        {
                            m_DesktopOuTimerInterval = desktopOuTimerInterval.Value;
                        }

                        m_DesktopOuTimerIntervalQueried = true;
                    }
                    catch
                    {
                        Log.TraceMsg("InformationManager: Failed to read desktopOuTimerInterval, using default value.");
                    }
                }

                return m_DesktopOuTimerInterval;
            }
        }

        /// <summary>
        /// Re-read on every access; an empty policy value falls through to the non-policy key, and
        /// the field keeps the last value that was read.
        /// </summary>
        public string EndpointPattern
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    m_EndpointPattern = PolicyRegistryReadKey.GetValue("RegistrarEndpointPattern") as string;
                }

                if (string.IsNullOrEmpty(m_EndpointPattern) && RegistryKey != null)
                {
                    m_EndpointPattern = RegistryKey.GetValue("RegistrarEndpointPattern") as string;
                }
                return m_EndpointPattern;
            }
        }

        /// <summary>
        /// Reads up to 1024 characters from the INI file; a positive return means text was copied.
        /// The text is split on commas, spaces and semicolons, so "ddc1, ddc2;ddc3" gives three
        /// entries. Returns null when nothing is found or on error.
        /// </summary>
        public ReadOnlyCollection<string> ProcessIniFileListOfDDCs
        {
            get
            {
                ReadOnlyCollection<string> list = null;
                try
                {
                    Log.TraceEntryExit("ProcessIniFileListOfDDCs - entry");
                    StringBuilder sb = new StringBuilder(1024);
                    if (WinApi32.GetPrivateProfileString(VdaDataSection, ListOfDdcsMember, "", sb, 1024, PersonalityIniFileSpec) > 0)
                    {
                        string controllers = sb.ToString();
                        if (string.IsNullOrEmpty(controllers))
                        {
                            return null;
                        }
                        list = new ReadOnlyCollection<string>((from s in controllers.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries) select s.Trim()).ToList());
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("ProcessIniFileListOfDDCs - Exception {0}", e);
                }

                Log.TraceEntryExit("ProcessIniFileListOfDDCs - exiting");
                return list;
            }
        }

        /// <summary>
        /// Same INI parsing as the controller list, using the ListOfSIDs key and the same three
        /// separators.
        /// </summary>
        public ReadOnlyCollection<string> ProcessIniFileListOfSids
        {
            get
            {
                ReadOnlyCollection<string> sidCollection = null;
                try
                {
                    Log.TraceEntryExit("ProcessIniFileListOfSids - entry");
                    StringBuilder sb = new StringBuilder(1024);
                    if (WinApi32.GetPrivateProfileString(VdaDataSection, ListOfSidsMember, "", sb, 1024, PersonalityIniFileSpec) > 0)
                    {
                        string sidString = sb.ToString();
                        if (string.IsNullOrEmpty(sidString))
                        {
                            return null;
                        }
                        sidCollection = new ReadOnlyCollection<string>((from s in sidString.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries) select s.Trim()).ToList());
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("ProcessIniFileListOfSids - Exception {0}", e);
                }

                Log.TraceEntryExit("ProcessIniFileListOfSids - exiting");
                return sidCollection;
            }
        }

        /// <summary>
        /// Non-policy key only; the GetValue default makes an absent value 600, and a non-DWORD
        /// value also leaves the default.
        /// </summary>
        public int StartupRetryDelayInSeconds
        {
            get
            {
                CheckForRegistryKey();
                int startupRetryDelayInSeconds = DefaultStartUpRetryDelaySeconds;
                if (RegistryKey != null)
                {
                    int? retryDelaySec = RegistryKey.GetValue("StartUpRetryDelaySec", DefaultStartUpRetryDelaySeconds) as int?;

                    if (retryDelaySec != null) startupRetryDelayInSeconds = (int)retryDelaySec;
                }

                return startupRetryDelayInSeconds;
            }
        }

        /// <summary>
        /// Non-policy key only; an absent or non-DWORD value yields the 240-second default.
        /// </summary>
        public int MaxStartupRetryDelayDeltaInSeconds
        {
            get
            {
                CheckForRegistryKey();
                int maxStartUpRetryDelayDeltaInSeconds = DefaultMaxStartUpRetryDelayDeltaSeconds;
                if (RegistryKey != null)
                {
                    int? maxRetryDelayDeltaSec = RegistryKey.GetValue("MaxStartUpRetryDelayDeltaSec", DefaultMaxStartUpRetryDelayDeltaSeconds) as int?;

                    if (maxRetryDelayDeltaSec != null) maxStartUpRetryDelayDeltaInSeconds = (int)maxRetryDelayDeltaSec;
                }

                return maxStartUpRetryDelayDeltaInSeconds;
            }
        }

        /// <summary>
        /// Non-policy key only; an absent or non-DWORD value yields the 120-second default.
        /// </summary>
        public int MaxRegistrationRetryPeriodInSeconds
        {
            get
            {
                CheckForRegistryKey();
                int maxRegistrationRetryPeriodInSeconds = DefaultMaxRegistrationRetryPeriodSeconds; // maximum registration retry interval
                if (RegistryKey != null)
                {
                    int? maxRegRetryPeriodSec = RegistryKey.GetValue("MaxRegistrationRetryPeriodSec", DefaultMaxRegistrationRetryPeriodSeconds) as int?;

                    if (maxRegRetryPeriodSec != null) maxRegistrationRetryPeriodInSeconds = (int)maxRegRetryPeriodSec;
                }

                return maxRegistrationRetryPeriodInSeconds;
            }
        }

        /// <summary>
        /// Read from the RegistryPolicyName subkey, which differs per simulated secondary; returns
        /// null when that subkey or value is missing.
        /// </summary>
        public int? CurrentSettingsVersion
        {
            get
            {
                CheckForRegistryKey();
                int? setting = null;
                if (RegistryKey != null)
                {
                    using (IRegistryKey key = RegistryKey.OpenSubkey(RegistryPolicyName))
                    {
                        if (key != null)
                        {
                            setting = key.GetValue("CurrentSettingsVersion") as int?;
                        }
                    }
                }
                return setting;
            }
            // Opens the same subkey writable and stores the value there.
            set
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (IRegistryKey key = RegistryKey.OpenSubkey(RegistryPolicyName, true))
                    {
                        key.SetValue("CurrentSettingsVersion", value);
                    }
                }
            }
        }

        /// <summary>
        /// Stored under the RegistryPolicyName subkey, so in SimulatedSecondary mode each simulated
        /// computer keeps its own value.
        /// </summary>
        public string RegisteredDdcFqdn
        {
            get
            {
                CheckForRegistryKey();
                string setting = null;
                if (RegistryKey != null)
                {
                    using (IRegistryKey key = RegistryKey.OpenSubkey(RegistryPolicyName))
                    {
                        if (key != null)
                        {
                            setting = key.GetValue("RegisteredDdcFqdn") as string;
                        }
                    }
                }

                return setting;
            }
            set
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (IRegistryKey key = RegistryKey.OpenSubkey(RegistryPolicyName, true))
                    {
                        key.SetValue("RegisteredDdcFqdn", value);
                    }
                }
            }
        }

        /// <summary>
        /// Kept only in memory and never persisted, unlike RegisteredDdcFqdn.
        /// </summary>
        public string RegisteredDdcIp { get; set; }

        /// <summary>
        /// Resolved once with policy, then the non-policy key, then the true default; later
        /// registry changes are not seen by this instance.
        /// </summary>
        public bool ResynchroniseTimeOnFailedRegister
        {
            get
            {
                if (!m_ResynchroniseTimeQueried)
                {
                    CheckForPolicyRegistryKey();
                    CheckForRegistryKey();
                    int? resyncTimeOnFailedRegister = null;
                    if (PolicyRegistryReadKey != null)
                    {
                        resyncTimeOnFailedRegister = PolicyRegistryReadKey.GetValue("ResyncTimeOnFailedRegister") as int?;
                    }

                    if (resyncTimeOnFailedRegister == null && RegistryKey != null)
                    {
                        resyncTimeOnFailedRegister = RegistryKey.GetValue("ResyncTimeOnFailedRegister") as int?;
                    }

                    if (resyncTimeOnFailedRegister.HasValue)
                    {
                        m_ResynchroniseTime = (resyncTimeOnFailedRegister.Value != 0);
                    }
                    else
                    {
                        m_ResynchroniseTime = DefaultResyncTimeOnFailedRegister;
                    }
                    m_ResynchroniseTimeQueried = true;
                }

                return m_ResynchroniseTime;
            }
        }

        /// <summary>
        /// Assigned in the constructor and replaced by CheckForRegistryKey when it is still null.
        /// </summary>
        public IRegistryKey RegistryKey { get; private set; }

        public IEventLogManager EventLogManager { get; set; }

        #region EventLogManager Helpers

        /// <summary>
        /// Builds a fresh object on each call because the read helpers assign into the properties
        /// of the default they receive; sharing one instance would carry registry values into later
        /// defaults.
        /// </summary>
        private static TimeBasedSuppressConfig ConstructDefaultTimeBasedConfig()
        {
            return new TimeBasedSuppressConfig(CDefaultSuppressThresholdCount, TimeSpan.FromMinutes(CDefaultThresholdWindowDurationInMinutes), TimeSpan.FromMinutes(CDefaultRemoveSuppressQuietDurationInMinutes));
        }

        /// <summary>
        /// Sets result to the default first, then overrides it when the group subkey holds
        /// SuppressRepeatedMessage. It returns true once the subkey has been read, even if the
        /// value is absent, so that source wins. Any failure is logged and returns false, and the
        /// caller then moves on to the next source.
        /// </summary>
        private static bool TryReadBooleanFromEventRegistry(IRegistryKey eventLogControlRegistryKeyRoot, string eventGroupKeyName, bool defaultValue, out bool result)
        {
            bool regFound = false;

            result = defaultValue;
            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    using (IRegistryKey eventLogControl = eventLogControlRegistryKeyRoot.OpenSubkey(eventGroupKeyName))
                    {
                        int? regResult = eventLogControl.GetValue("SuppressRepeatedMessage") as int?;
                        if (regResult != null)
                        {
                            result = (((int)regResult) != 0);
                            Log.TraceMsg("Obtained value {0} for registry value {1}\\{2}", result, eventLogControl, "SuppressRepeatedMessage");
                        }
                        regFound = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.TraceErr("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot, eventGroupKeyName, exception);
            }

            return regFound;
        }

        /// <summary>
        /// Each of the three values falls back to its default when it is absent. For example, a
        /// subkey holding only SuppressThresholdCount = 5 produces a count of 5, a 2-minute window
        /// and a 10-minute quiet period. Returns true once the subkey has been read.
        /// </summary>
        private static bool TryReadTimeBasedSuppressConfigFromEventRegistry(IRegistryKey eventLogControlRegistryKeyRoot, string eventGroupKeyName, TimeBasedSuppressConfig defaultValue, out TimeBasedSuppressConfig result)
        {
            bool regFound = false;
            result = defaultValue;
            try
            {
                if (eventLogControlRegistryKeyRoot != null)
                {
                    using (IRegistryKey eventLogControl = eventLogControlRegistryKeyRoot.OpenSubkey(eventGroupKeyName))
                    {
                        int? thresholdCount = eventLogControl.GetValue("SuppressThresholdCount", CDefaultSuppressThresholdCount) as int?;
                        if (thresholdCount != null)
                        {
                            result.SuppressThresholdCount = (int)thresholdCount;
                        }

                        int? windowDurationMinutes = eventLogControl.GetValue("ThresholdWindowDurationMinutes", CDefaultThresholdWindowDurationInMinutes) as int?;
                        if (windowDurationMinutes != null)
                        {
                            result.ThresholdWindowDuration = TimeSpan.FromMinutes(((int)windowDurationMinutes));
                        }

                        int? quietPeriodMinutes = eventLogControl.GetValue("UnsuppressQuietDurationMinutes", CDefaultRemoveSuppressQuietDurationInMinutes) as int?;
                        if (quietPeriodMinutes != null)
                        {
                            result.RemoveSuppressQuietDuration = TimeSpan.FromMinutes((int)quietPeriodMinutes);
                        }
                        regFound = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Log.TraceErr("Cannot read registry key {0}\\{1}, Error details {2}", eventLogControlRegistryKeyRoot, eventGroupKeyName, exception);
            }

            return regFound;
        }

        /// <summary>
        /// Tries the policy EventLogControl key, then the non-policy one. When both fail, result
        /// still holds defaultValue, because each attempt assigns the default before reading.
        /// </summary>
        private bool ReadBooleanEventControlConfig(string registryKey, string settingsName, bool defaultValue)
        {
            Log.TraceMsg("{0} not yet determined; reading from registry", settingsName);
            bool result;
            if (TryReadBooleanFromEventRegistry(m_PolicyEventLogRegistryKey, registryKey, defaultValue, out result))
            {
                Log.TraceMsg("Setting {0} to {1} from policy based settings", settingsName, result);
            }
            else
                if (TryReadBooleanFromEventRegistry(m_EventLogRegistryKey, registryKey, defaultValue, out result))
                {
                    Log.TraceMsg("Setting {0} to {1} from non-policy settings", settingsName, result);
                }
                else
                {
                    Log.TraceMsg("Setting {0} to default {1}", settingsName, result);
                }

            return result;
        }

        /// <summary>
        /// Same two-source order as the boolean reader; each attempt gets its own default object,
        /// so a failed policy read cannot leave modified values behind for the second attempt.
        /// </summary>
        private TimeBasedSuppressConfig ReadTimeBasedEventControlConfig(string registryKey, string settingsName)
        {
            TimeBasedSuppressConfig result;
            if (TryReadTimeBasedSuppressConfigFromEventRegistry(m_PolicyEventLogRegistryKey, registryKey, ConstructDefaultTimeBasedConfig(), out result))
            {
                Log.TraceMsg("Setting {0} to {1} from policy based settings", settingsName, result);
            }
            else
                if (TryReadTimeBasedSuppressConfigFromEventRegistry(m_EventLogRegistryKey, registryKey, ConstructDefaultTimeBasedConfig(), out result))
                {
                    Log.TraceMsg("Setting {0} to {1} from non-policy settings", settingsName, result);
                }
                else
                {
                    Log.TraceMsg("Setting {0} to default {1}", settingsName, result);
                }

            return result;
        }
        #endregion

        /// <summary>
        /// Group ServiceStartUp, default true; cached after the first read.
        /// </summary>
        public bool SuppressServiceStartupMessages
        {
            get
            {
                if (!m_SuppressServiceStartupMessages.HasValue)
                {
                    m_SuppressServiceStartupMessages = ReadBooleanEventControlConfig("ServiceStartUp", "Suppress Service Startup Messages Configuration", true);
                }
                return m_SuppressServiceStartupMessages.Value;
            }
        }

        /// <summary>
        /// Group ObtainingControllerList, default true; cached after the first read.
        /// </summary>
        public bool SuppressObtainedControllerListMessages
        {
            get
            {
                if (!m_SuppressObtainedControllerListMessages.HasValue)
                {
                    m_SuppressObtainedControllerListMessages = ReadBooleanEventControlConfig("ObtainingControllerList", "Suppress Obtained Controller List Messages Configuration", true);
                }
                return m_SuppressObtainedControllerListMessages.Value;
            }
        }

        /// <summary>
        /// Reads the Registration group, like SuppressPerControllerRegistrationMessages, but caches
        /// its result in a separate field.
        /// </summary>
        public bool SuppressFailedToRegisterWithAnyControllerMessages
        {
            get
            {
                if (!m_SuppressNotRegisteredWithAnyControllerMessages.HasValue)
                {
                    m_SuppressNotRegisteredWithAnyControllerMessages = ReadBooleanEventControlConfig("Registration", "Suppress Failed to registry with any controller messages Configuration", true);
                }
                return m_SuppressNotRegisteredWithAnyControllerMessages.Value;
            }
        }

        public bool SuppressPerControllerRegistrationMessages
        {
            get
            {
                if (!m_SuppressPerControllerRegistrationMessages.HasValue)
                {
                    m_SuppressPerControllerRegistrationMessages = ReadBooleanEventControlConfig("Registration", "Suppress per controller registration messages Configuration", true);
                }
                return m_SuppressPerControllerRegistrationMessages.Value;
            }
        }

        /// <summary>
        /// Time-based thresholds from the Registration group; the object is built on first access
        /// and then reused.
        /// </summary>
        public TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig
        {
            get
            {
                if (m_PerControllerRegistrationTimeBasedConfig == null)
                {
                    m_PerControllerRegistrationTimeBasedConfig = ReadTimeBasedEventControlConfig("Registration", "Suppress per controller registration messages Configuration");
                }
                return m_PerControllerRegistrationTimeBasedConfig;
            }
        }

        /// <summary>
        /// Group ControllerDNSResolution, default true; cached after the first read.
        /// </summary>
        public bool SuppressPerControllerNameResolutionMessages
        {
            get
            {
                if (!m_SuppressPerControllerNameResolutionMessages.HasValue)
                {
                    m_SuppressPerControllerNameResolutionMessages = ReadBooleanEventControlConfig("ControllerDNSResolution", "Suppress per controller name resolution messages Configuration", true);
                }
                return m_SuppressPerControllerNameResolutionMessages.Value;
            }
        }

        /// <summary>
        /// Group UnauthorizedController, default true; cached after the first read.
        /// </summary>
        public bool SuppressPerControllerAuthorizationMessages
        {
            get
            {
                if (!m_SuppressPerControllerUnauthorizedMessages.HasValue)
                {
                    m_SuppressPerControllerUnauthorizedMessages = ReadBooleanEventControlConfig("UnauthorizedController", "Suppress per controller authorization messages Configuration", true);
                }
                return m_SuppressPerControllerUnauthorizedMessages.Value;
            }
        }

        /// <summary>
        /// Reads thresholds from the UnauthorizedController group, building the object once and
        /// caching it.
        /// </summary>
        public TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig
        {
            get
            {
                if (m_UnauthorizedControllerTimeBasedConfig == null)
                {
                    m_UnauthorizedControllerTimeBasedConfig = ReadTimeBasedEventControlConfig("UnauthorizedController", "Time based per controller authorization messages suppression configuration");
                }
                return m_UnauthorizedControllerTimeBasedConfig;
            }
        }

        /// <summary>
        /// The only suppression flag in this class whose default is false.
        /// </summary>
        public bool SuppressBrokeredSessionMessages
        {
            get
            {
                if (!m_SuppressBrokeredSessionStatusMessages.HasValue)
                {
                    m_SuppressBrokeredSessionStatusMessages = ReadBooleanEventControlConfig("BrokeredSessionState", "Suppress brokered session messages Configuration", false);
                }
                return m_SuppressBrokeredSessionStatusMessages.Value;
            }
        }

        /// <summary>
        /// Group PortIcaConnection, default true; cached after the first read.
        /// </summary>
        public bool SuppressStackConnectionStatusMessages
        {
            get
            {
                if (!m_SuppressStackConnectionStatusMessages.HasValue)
                {
                    m_SuppressStackConnectionStatusMessages = ReadBooleanEventControlConfig("PortIcaConnection", "Suppress stack connection status messages Configuration", true);
                }
                return m_SuppressStackConnectionStatusMessages.Value;
            }
        }

        #region Dispose

        /// <summary>
        /// This dispose is present to make resharper happy.
        /// </summary>
        ~InformationManager()
        {
            // Dispose(false) does nothing, because all cleanup in Dispose(bool) happens under the
            // disposing branch.
            Dispose(false);
        }
        #endregion

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The m_Disposed guard makes repeated Dispose calls no-ops; this disposes the two key
        /// properties, which may be keys opened lazily rather than the ones passed in.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Free other state (managed objects).
                if (m_Disposed)
                {
                    return;
                }
                m_Disposed = true;
                if (RegistryKey != null)
                {
                    RegistryKey.Dispose();
                }
                if (PolicyRegistryReadKey != null)
                {
                    PolicyRegistryReadKey.Dispose();
                }
            }
        }
        #endregion

        public IADSupportProvider AdProvider { get; set; }

        /// <summary>
        /// Resolves the local host through DNS on every access; a SocketException is logged and
        /// yields an empty string.
        /// </summary>
        public string ComputerDnsName
        {
            get
            {
                string fqdn = string.Empty;
                try
                {
                    fqdn = Dns.GetHostEntry(string.Empty).HostName;
                }
                catch (SocketException ex)
                {
                    Log.TraceErr("Error occurred while getting the ip address of the local machine. Error : {0}", ex.Message);
                }

                return fqdn;
            }
        }

        public string AnycastIpAddressList
        {
            get
            {
                lock (m_AnycastIpAddressListLock)
                {
                    if (m_AnycastIpAddressList.Count > 0)
                    {
                        return m_AnycastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Same formatting as the anycast list, taken from the multicast snapshot under its own
        /// lock.
        /// </summary>
        public string MulticastIpAddressList
        {
            get
            {
                lock (m_MulticastIpAddressListLock)
                {
                    if (m_MulticastIpAddressList.Count > 0)
                    {
                        return m_MulticastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Same formatting as the anycast list, taken from the unicast snapshot under its own lock.
        /// </summary>
        public string UnicastIpAddressList
        {
            get
            {
                lock (m_UnicastIpAddressListLock)
                {
                    if (m_UnicastIpAddressList.Count > 0)
                    {
                        return m_UnicastIpAddressList.Select(addr => addr.Address.ToString()).Aggregate((current, addr) => current + ", " + addr);
                    }

                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Assigns a new empty list before enumerating the interfaces, so a failure partway through
        /// leaves only the addresses collected before the exception; the old list is discarded
        /// either way.
        /// </summary>
        public void UpdateAnycastIpAddressList()
        {
            lock (m_AnycastIpAddressListLock)
            {
                m_AnycastIpAddressList = new List<IPAddressInformation>();

                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPAddressInformationCollection ipAddressCollection = ni.GetIPProperties().AnycastAddresses;
                        if (ipAddressCollection != null)
                        {
                            foreach (IPAddressInformation ipAddressInformation in ipAddressCollection)
                            {
                                m_AnycastIpAddressList.Add(ipAddressInformation);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.TraceErr("InformationManager.UpdateAnycastIpAddressList - Exception: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Rebuilt from every interface's multicast addresses, with the same partial-list behaviour
        /// on failure as the anycast update.
        /// </summary>
        public void UpdateMulticastIpAddressList()
        {
            lock (m_MulticastIpAddressListLock)
            {
                m_MulticastIpAddressList = new List<MulticastIPAddressInformation>();

                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        MulticastIPAddressInformationCollection ipAddressCollection = ni.GetIPProperties().MulticastAddresses;
                        if (ipAddressCollection != null)
                        {
                            foreach (MulticastIPAddressInformation ipAddressInformation in ipAddressCollection)
                            {
                                m_MulticastIpAddressList.Add(ipAddressInformation);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.TraceErr("InformationManager.UpdateMulticastIpAddressList - Exception: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Rebuilt from every interface's unicast addresses, with the same partial-list behaviour
        /// on failure as the anycast update.
        /// </summary>
        public void UpdateUnicastIpAddressList()
        {
            lock (m_UnicastIpAddressListLock)
            {
                m_UnicastIpAddressList = new List<UnicastIPAddressInformation>();

                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        UnicastIPAddressInformationCollection ipAddressCollection = ni.GetIPProperties().UnicastAddresses;
                        if (ipAddressCollection != null)
                        {
                            foreach (UnicastIPAddressInformation ipAddressInformation in ipAddressCollection)
                            {
                                m_UnicastIpAddressList.Add(ipAddressInformation);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Log.TraceErr("InformationManager.UpdateUnicastIpAddressList - Exception: {0}", exception);
                }
            }
        }

        /// <summary>
        /// Unlike the interface lists, this one is replaced only after the DNS lookup succeeds; on
        /// failure the previous list is kept.
        /// </summary>
        public void UpdateComputerDnsIPAddressList()
        {
            lock (m_ComputerDnsIpAddressListLock)
            {
                try
                {
                    IList<IPAddress> addressList = Dns.GetHostEntry(string.Empty).AddressList;
                    m_ComputerDnsIpAddressList = addressList ?? new List<IPAddress>();
                }
                catch (Exception exception)
                {
                    Log.TraceErr("InformationManager.UpdateComputerDnsIPAddressList: Exception: {0}", exception);
                }
            }
        }

        public IList<IPAddress> ComputerDnsIpAddressList
        {
            get
            {
                string dummy;

                // The policy is queried before taking the lock, so the group-policy read is not
                // done while the lock is held.
                bool fHasIpv6 = QueryIpv6Settings(out dummy);

                lock (m_ComputerDnsIpAddressListLock)
                {
                    var newAddressList = new List<IPAddress>();
                    foreach (var address in m_ComputerDnsIpAddressList)
                    {
                        Log.TraceMsg("ip address: {0}", address.ToString());
                        if (fHasIpv6 && (address.AddressFamily == AddressFamily.InterNetworkV6))
                        {
                            // IPv6 address, only add non-Link local and Site local addresses.
                            if (address.IsIPv6LinkLocal == false
                             && address.IsIPv6SiteLocal == false)
                            {
                                newAddressList.Add(address);
                            }
                        }
                        else if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // IPv4 address, add all
                            newAddressList.Add(address);
                        }
                    }

                    return newAddressList;
                }
            }
        }

        /// <summary>
        /// Performs its own DNS lookup instead of using the cached address list, and filters out
        /// link-local and site-local addresses without checking the IPv6 policy. The joined string
        /// is cached once non-empty; an exception is logged and leaves it empty, so the next read
        /// tries again.
        /// </summary>
        public string ComputerIPAddressList
        {
            get
            {
                if (string.IsNullOrEmpty(m_ComputerDnsIpAddressString))
                {
                    try
                    {
                        IList<IPAddress> addressList = Dns.GetHostEntry(string.Empty).AddressList;
                        if (addressList.Count > 0)
                        {
                            m_ComputerDnsIpAddressString = addressList.Where(addr => addr.IsIPv6LinkLocal == false && addr.IsIPv6SiteLocal == false).Select(addr => addr.ToString()).Aggregate((current, addr) => current + ", " + addr);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.TraceErr("InformationManager::ComputerIPAddressList_get - Exception: {0}", exception);
                    }
                }

                return m_ComputerDnsIpAddressString;
            }
        }

        /// <summary>
        /// In non-domain-joined mode, the virtual SID replaces the cached value on every read.
        /// Otherwise the AD lookup runs only while no SID is cached; a failure is traced and the
        /// lookup is retried on the next access.
        /// </summary>
        public string ComputerSID
        {
            get
            {
                if (NonDomainJoinedMode)
                {
                    m_WorkerSID = VirtualSid;
                }
                else if (string.IsNullOrEmpty(m_WorkerSID))
                {
                    // The SID has not been initialised yet so do it now.
                    try
                    {
                        IADSupportProvider provider = ADSupport.ADSupport.CreateProvider();
                        if (provider != null)
                        {
                            // Determine our SID
                            m_WorkerSID = provider.FindThisComputerSid().ToString();
                            AoTracing.AoTraceInfo("Get ComputerSID Successfully obtained Computer SID from AD: {0}", m_WorkerSID);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceMsg("CompterSid: Failed to obtain");
                        AoTracing.AoTraceError("Get ComputerSID Failed: {0}", e.GetType());
                    }
                }
                return m_WorkerSID;
            }

            // Used by the constructor to inject a SID in simulated modes.
            private set
            {
                m_WorkerSID = value;
            }
        }

        public VdaExecutionMode VdaExecutionModeValue { get; private set; }

        public int PortNumber { get; private set; }

        #region Shared global parameters
        /// <summary>
        /// Appends without checking for duplicates.
        /// </summary>
        public void AddService(ServiceDescription service)
        {
            m_WorkerServices.Add(service);
        }

        public IEnumerable<ServiceDescription> Services
        {
            get { return m_WorkerServices; }
        }

        /// <summary>
        /// These shared parameters are plain in-memory values set by other components; none of them
        /// is persisted to the registry.
        /// </summary>
        public string ServerConnectionWorkerId { get; set; }

        public string FarmBaseOUGuid { get; set; }

        public string DesktopId { get; set; }

        public string ControllerData { get; set; }

        public string LastNotificationSent { get; set; }

        public bool MxPolicyFarm { get; set; }

        public IList<ServiceReference> NotificationManagerWcfServices { get; set; }

        #endregion

        public string PersistentDataLocation
        {
            get
            {
                return m_PersistentDataLocation;
            }

            // Besides storing the path, this writes it as the IdentityLocation string under the
            // State2 subkey of RegistryKey.
            private set
            {
                m_PersistentDataLocation = value;
                using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                {
                    state.SetValue("IdentityLocation", value, RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Reads SuppressReg from State2 and returns true for any non-zero value. It does not call
        /// CheckForRegistryKey, so it returns false while RegistryKey is still null.
        /// </summary>
        public bool SuppressRegistration
        {
            get
            {
                if (RegistryKey != null)
                {
                    using (IRegistryKey state = RegistryKey.OpenSubkey("State2"))
                    {
                        int? suppressReg = state.GetValue("SuppressReg") as int?;
                        if (suppressReg != null)
                        {
                            return suppressReg != 0;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True only when RebootRequired is the string "yes" in any letter case; absent or
        /// non-string values give false.
        /// </summary>
        public bool IsRebootRequired
        {
            get
            {
                return RegistryKey != null && String.Compare(RegistryKey.GetValue("RebootRequired") as string, "yes", StringComparison.OrdinalIgnoreCase) == 0;
            }
        }
           
        /// <summary>
        /// Builds a group-policy accessor on each call with its cache setting disabled. It returns
        /// whether IPv6-only controller registration is set, and the netmask is returned only in
        /// that case, otherwise an empty string.
        /// </summary>
        public bool QueryIpv6Settings(out string ipv6SubnetMask)
        {
            RalveVan.VirtualDesktopAgentAccessors RalveVan  =
                                        new RalveVan.VirtualDesktopAgentAccessors(GroupPolicy.Accessors.LockSetting.ENABLED,
                                                                      GroupPolicy.Accessors.CacheSetting.DISABLED);

            bool fHasIpv6 = RalveVan.OnlyUseIPv6ControllerRegistration;
            ipv6SubnetMask = (fHasIpv6) ? RalveVan.ControllerRegistrationIPv6Netmask : string.Empty;

            return fHasIpv6;
        }

        /// <summary>
        /// While the property stays null, every call retries the open; the flag ensures that only
        /// the first failure is logged.
        /// </summary>
        private void CheckForPolicyRegistryKey()
        {
            if (PolicyRegistryReadKey == null)
            {
                try
                {
                    PolicyRegistryReadKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Policies\\Obrotro\\VirtualDesktopAgent");
                }
                catch (Exception e)
                {
                    if (!m_PolicyRegistryErrorLogged)
                    {
                        Log.TraceErr("An error occurred accessing the policy registry key\n{0}", e);
                        m_PolicyRegistryErrorLogged = true;
                    }
                }
            }
        }

        /// <summary>
        /// Closing and clearing the key makes the next setting read reopen it, so policy values
        /// written since then are seen. If Close throws, the key is kept and the flag stops later
        /// open errors from being logged.
        /// </summary>
        public void ResetPolicyKey()
        {
            if (PolicyRegistryReadKey != null)
            {
                try
                {
                    PolicyRegistryReadKey.Close();
                    PolicyRegistryReadKey = null;
                    Log.TraceMsg("Policy registry key closed successfully.");
                }
                catch (Exception e)
                {
                    Log.TraceErr("An error occurred closing the policy registry key\n{0}", e);
                    m_PolicyRegistryErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Retries the open whenever RegistryKey is null and logs every failure, since there is no
        /// once-only flag here.
        /// </summary>
        private void CheckForRegistryKey()
        {
            if (RegistryKey == null)
            {
                try
                {
                    RegistryKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent");
                }
                catch (Exception e)
                {
                    Log.TraceErr("An error occurred accessing the default registry key\n{0}", e);
                }
            }
        }

        /// <summary>
        /// A policy value that is present wins even if the non-policy key also has one. The raw
        /// value is cast to int and read as minutes, so a policy value of 45 gives 45 minutes and
        /// no value gives 20.
        /// </summary>
        public TimeSpan CommandQueueCleanupTimePeriod
        {
            get
            {
                int cmdqueueCleanupPeriod = DefaultCmdqueueCleanupPeriod;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool cmdQueueTimerFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var cmdqueueCleanupValue = PolicyRegistryReadKey.GetValue("CommandQueueCleanupPeriod");
                    if (cmdqueueCleanupValue != null)
                    {
                        cmdqueueCleanupPeriod = (int)cmdqueueCleanupValue;
                        cmdQueueTimerFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && cmdQueueTimerFoundInPolicy == false)
                {
                    var cmdqueueCleanupValue = RegistryKey.GetValue("CommandQueueCleanupPeriod");
                    if (cmdqueueCleanupValue != null)
                    {
                        cmdqueueCleanupPeriod = (int)cmdqueueCleanupValue;
                    }
                }

                return TimeSpan.FromMinutes(cmdqueueCleanupPeriod);
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool HighAvailabilityActive
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("HighAvailability") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("HighAvailability") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// HaRegistrarTimeout, in seconds; the policy value wins when present, and the default of
        /// 300 gives 5 minutes.
        /// </summary>
        public TimeSpan HighAvailabilityRegistrationTimeout
        {
            get
            {
                int haRegistrationTimeout = DefaultHaRegistrationTimeout;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool hardCodedLabelFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var registrationTimeoutValue = PolicyRegistryReadKey.GetValue("HaRegistrarTimeout");
                    if (registrationTimeoutValue != null)
                    {
                        haRegistrationTimeout = (int)registrationTimeoutValue;
                        hardCodedLabelFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && hardCodedLabelFoundInPolicy == false)
                {
                    var registrationTimeoutValue = RegistryKey.GetValue("HaRegistrarTimeout");
                    if (registrationTimeoutValue != null)
                    {
                        haRegistrationTimeout = (int)registrationTimeoutValue;
                    }
                }

                return TimeSpan.FromSeconds(haRegistrationTimeout);
            }
        }

        /// <summary>
        /// Gets or Sets Registry value for last HA mode End time in UTC.
        /// </summary>
        public long? HaModeEndTime
        {
            // The value is stored as a string and parsed with the invariant culture.
            // Convert.ToInt64 of a null string returns 0, so an absent value reads as 0; null is
            // returned only when RegistryKey cannot be opened.
            get
            {
                CheckForRegistryKey();
                long? value = null;
                if (RegistryKey != null)
                {
                    string valueRegistry = RegistryKey.GetValue("HaModeTimeEnd") as string;
                    value = Convert.ToInt64(valueRegistry, CultureInfo.InvariantCulture);
                }
                return value;

            }
            // Opens the machine agent key writable each time and writes there directly, bypassing
            // RegistryKey.
            set
            {
                using (IRegistryKey brokerAgentKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent", true))
                {
                    brokerAgentKey.SetValue("HaModeTimeEnd", value);
                }

            }
        }

        /// <summary>
        /// Time period to check HA mode availability.
        /// </summary>
        public TimeSpan HaModeAvailableTime
        {
            // HighAvailabilityPeriod is read as whole days, so the default of 30 gives a 30-day
            // TimeSpan.
            get
            {
                int haavailabilityPeriod = DefaultHaAvailabilityPeriod; // default 30 days

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool hardCodedLabelFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var availabilityPeriodValue = PolicyRegistryReadKey.GetValue("HighAvailabilityPeriod");
                    if (availabilityPeriodValue != null)
                    {
                        haavailabilityPeriod = (int)availabilityPeriodValue;
                        hardCodedLabelFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && hardCodedLabelFoundInPolicy == false)
                {
                    var availabilityPeriodValue = RegistryKey.GetValue("HighAvailabilityPeriod");
                    if (availabilityPeriodValue != null)
                    {
                        haavailabilityPeriod = (int)availabilityPeriodValue;
                    }
                }

                return new TimeSpan(haavailabilityPeriod, 0, 0, 0);
            }
        }

        /// <summary>
        /// Gets or Sets ComputerName used during HA registration.
        /// </summary>
        public string HaModeComputerName
        {
            // Returns an empty string when RegistryKey cannot be opened, but null when the value
            // is absent or not a string.
            get
            {
                CheckForRegistryKey();
                string valueRegistry = string.Empty;
                if (RegistryKey != null)
                {
                    valueRegistry = RegistryKey.GetValue("HaModeComputerName") as string;
                }
                return valueRegistry;

            }
            set
            {
                using (IRegistryKey brokerAgentKey = new Win32Registry().LocalMachine.OpenSubkey("Software\\Obrotro\\VirtualDesktopAgent", true))
                {
                    brokerAgentKey.SetValue("HaModeComputerName", value);
                }

            }
        }

        /// <summary>
        /// Gets or Sets HA listening Period value. 
        /// </summary>
        public TimeSpan HighAvailabilityListeningPeriod
        {
            // Read in seconds; the default of 86,400 gives TimeSpan(0, 0, 0, 86400), which is one
            // day.
            get
            {
                int haListeningPeriod = DefaultHaListeningPeriod;

                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool hardCodedLabelFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var listeningPeriodValue = PolicyRegistryReadKey.GetValue("HighAvailabilityListeningPeriod");
                    if (listeningPeriodValue != null)
                    {
                        haListeningPeriod = (int)listeningPeriodValue;
                        hardCodedLabelFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && hardCodedLabelFoundInPolicy == false)
                {
                    var listeningPeriodValue = RegistryKey.GetValue("HighAvailabilityListeningPeriod");
                    if (listeningPeriodValue != null)
                    {
                        haListeningPeriod = (int)listeningPeriodValue;
                    }
                }

                return new TimeSpan(0, 0, 0, haListeningPeriod);
            }
        }

        /// <summary>
        /// True only when ViaBoxMode equals the fixed GUID string, ignoring case; every read is
        /// traced.
        /// </summary>
        public bool ViaBoxMode
        {
            get
            {
                bool viaBoxMode = false;
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    string viaBoxModeValue = RegistryKey.GetValue("ViaBoxMode") as string;
                    if (String.Compare(viaBoxModeValue, "E0950AF2-0D29-4BF4-A480-229C35366A13", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        viaBoxMode = true;
                    }
                }
                Log.TraceMsg("ViaBoxMode = {0}", viaBoxMode);
                return viaBoxMode;
            }
        }

        /// <summary>
        /// Read from the service's WebSocket key on every access; a missing key gives false.
        /// </summary>
        public bool NonDomainJoinedMode
        {
            get
            {
                bool nonDomainJoinedMode = false;
                using (var webSocketKey = new Win32Registry().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                {
                    if (webSocketKey != null)
                    {
                        // missing is false, so treat non-zero values as true
                        nonDomainJoinedMode = (int)webSocketKey.GetValue("NonDomainJoinedMode", 0) > 0;
                    }
                }
                Log.TraceMsg("nonDomainJoinedMode = {0}", nonDomainJoinedMode);
                return nonDomainJoinedMode;
            }
        }
        
        /// <summary>
        /// Read from the same WebSocket key as NonDomainJoinedMode on every access; a missing key
        /// gives false.
        /// </summary>
        public bool WebSocketEnabled
        {
            get
            {
                bool webSocketEnabled = false;
                using (var webSocketKey = new Win32Registry().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                {
                    if (webSocketKey != null)
                    {
                        // missing is false, so treat non-zero values as true
                        webSocketEnabled = (int)webSocketKey.GetValue("Enabled", 0) > 0;
                    }
                    Log.TraceMsg("WebSocketEnabled = {0}", webSocketEnabled);
                }
                return webSocketEnabled;
            }
        }

        /// <summary>
        /// Reads VdaHostId from the WebSocket key until a non-empty value has been cached; an
        /// absent key leaves the field unchanged.
        /// </summary>
        public string VdaInstanceId
        {
            get
            {
                if (string.IsNullOrEmpty(m_VdaInstanceId))
                {
                    using (var webSocketKey = new Win32Registry().LocalMachine.OpenSubkey("SYSTEM\\CurrentControlSet\\Services\\ObrotroBrokerAgent\\WebSocket"))
                    {
                        if (webSocketKey != null)
                        {
                            m_VdaInstanceId = (string)webSocketKey.GetValue("VdaHostId", String.Empty);
                        }
                    }
                    Log.TraceMsg("VDAInstanceId = {0}", m_VdaInstanceId);
                }
                return m_VdaInstanceId;
            }
        }

        public string VirtualSid
        {
            get
            {
                Guid instanceIdGuid;
                // This parses the VdaInstanceId property, which reads the registry if the id is
                // not yet cached. If no valid id is found it returns the last value computed,
                // which is null at first.
                if (Guid.TryParse(VdaInstanceId, out instanceIdGuid))
                {
                    m_VirtualSid = BrokerAgentUtilities.ComputerAccountVirtualSid.ToSid(instanceIdGuid);
                }
                Log.TraceMsg("VirtualSid = {0}", m_VirtualSid);
                return m_VirtualSid;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool OverrideCbpCheck
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    var overrideCbpCheck = PolicyRegistryReadKey.GetValue("OverrideCbpCheck") as int?;
                    if (overrideCbpCheck != null)
                    {
                        return overrideCbpCheck != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var overrideCbpCheck = RegistryKey.GetValue("OverrideCbpCheck") as int?;
                    if (overrideCbpCheck != null)
                    {
                        return overrideCbpCheck != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool ForceSingleSession
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? forceSingleSession = PolicyRegistryReadKey.GetValue("ForceSingleSession") as int?;
                    if (forceSingleSession != null)
                    {
                        return forceSingleSession != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var forceSingleSession = RegistryKey.GetValue("ForceSingleSession") as int?;
                    if (forceSingleSession != null)
                    {
                        return forceSingleSession != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Read only by the constructor to seed IcaNotifyOnly; policy first, then the non-policy
        /// key, then false.
        /// </summary>
        private bool IcaNotifyOnlyInternal
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? icaNotifyOnly = PolicyRegistryReadKey.GetValue("IcaNotifyOnly") as int?;
                    if (icaNotifyOnly != null)
                    {
                        return icaNotifyOnly != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var icaNotifyOnly = RegistryKey.GetValue("IcaNotifyOnly") as int?;
                    if (icaNotifyOnly != null)
                    {
                        return icaNotifyOnly != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Starts from the registry value captured at construction; assignments change only this
        /// instance and are not written back.
        /// </summary>
        public bool IcaNotifyOnly { get; set; }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool ForceIpv6Registration
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? ipv6Registration = PolicyRegistryReadKey.GetValue("ForceIpv6Registration") as int?;
                    if (ipv6Registration != null)
                    {
                        return (int)ipv6Registration != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var ipv6Registration = RegistryKey.GetValue("ForceIpv6Registration") as int?;
                    if (ipv6Registration != null)
                    {
                        return (int)ipv6Registration != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool RemoteFxEnabled
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? remoteFxEnable = PolicyRegistryReadKey.GetValue("RemoteFxEnable") as int?;
                    if (remoteFxEnable != null)
                    {
                        return remoteFxEnable != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var remoteFxEnable = RegistryKey.GetValue("RemoteFxEnable") as int?;
                    if (remoteFxEnable != null)
                    {
                        return remoteFxEnable != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads BrokeredRdpEnable, policy first, then the non-policy key, then false.
        /// </summary>
        public bool BrokeredRdpEnabled
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? brodkeredRdpEnabled = PolicyRegistryReadKey.GetValue("BrokeredRdpEnable") as int?;
                    if (brodkeredRdpEnabled != null)
                    {
                        return brodkeredRdpEnabled != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    var brodkeredRdpEnabled = RegistryKey.GetValue("BrokeredRdpEnable") as int?;
                    if (brodkeredRdpEnabled != null)
                    {
                        return brodkeredRdpEnabled != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool UseCnameLookup
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("UseCnameLookup") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("UseCnameLookup") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool CNameSuppressOrgFqdnLookup
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();
                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("CNameSuppressOrgFqdnLookup") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("CNameSuppressOrgFqdnLookup") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Policy first, then the non-policy key, then false.
        /// </summary>
        public bool SkylightMode
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? skylightMode = PolicyRegistryReadKey.GetValue("SkylightMode") as int?;
                    if (skylightMode != null)
                    {
                        return skylightMode != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? skylightMode = RegistryKey.GetValue("SkylightMode") as int?;
                    if (skylightMode != null)
                    {
                        return skylightMode != 0;
                    }
                }
                return false;
            }
        }

        public bool LicenseConcentratorMode
        {
            // Requires both SkylightMode and a non-empty controller list, so SkylightMode = 1 with
            // no ListOfDDCs value gives false.
            get { return SkylightMode && !string.IsNullOrEmpty(HardCodedControllers); }
        }

        /// <summary>
        /// Gets and Sets BrokerWorkerSettings
        /// </summary>
        public WorkerSettings BrokerWorkerSettings { get; set; }

        /// <summary>
        /// Gets and Sets the number of icons to be fetched for applications
        /// </summary>
        public int MaxIconsToFetch
        {
            // Read once, without calling CheckForRegistryKey, and cached. A stored 0, or a null
            // RegistryKey, becomes the default of 4, so the field is non-zero after the first call
            // and never re-read.
            get
            {
                if (m_MaxIconsToFetch == 0)
                {
                    if (RegistryKey != null)
                    {
                        m_MaxIconsToFetch = (int)RegistryKey.GetValue("MaxIconsToFetch", DefaultMaxIconsToFetch, RegistryValueOptions.None);
                    }
                    if (m_MaxIconsToFetch == 0)
                    {
                        m_MaxIconsToFetch = DefaultMaxIconsToFetch;
                    }
                }
                return m_MaxIconsToFetch;
            }
        }

        /// <summary>
        /// Gets and Sets the accept Leased Connections Only If UnRegistered link with VDA.
        /// </summary>
        public bool AcceptLeasedConnectionsOnlyIfUnRegistered
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("AcceptLeasedConnectionsOnlyIfUnRegistered") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }

                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("AcceptLeasedConnectionsOnlyIfUnRegistered") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets and Sets the LastNegotiatedCredentialSecurityAlgorithm.
        /// </summary>
        public int LastNegotiatedCredentialSecurityAlgorithm
        {
            // Opens State2 writable even for reading. Convert.ToInt32 accepts a DWORD or a numeric
            // string, and 0 is returned when the key cannot be opened.
            get
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                    {
                        object algIdValue = state.GetValue("LastNegotiatedCredentialSecurityAlgorithm", 0, RegistryValueOptions.None);
                        if (algIdValue != null)
                        {
                            return Convert.ToInt32(algIdValue, CultureInfo.InvariantCulture);
                        }
                    }
                }
                return 0;
            }

            // Stored as a DWORD under State2.
            set
            {
                using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                {
                    state.SetValue("LastNegotiatedCredentialSecurityAlgorithm", value, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// Gets or Sets LastNegotiatedSessionMode.
        /// </summary>
        public SessionBrokeringMode LastNegotiatedSessionMode
        {
            // Stored as the enum name; parsing ignores case. Absent or unparseable values, or an
            // unopenable key, give UnInitialized.
            get
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                    {
                        SessionBrokeringMode mode;
                        object value = state.GetValue("LastNegotiatedSessionMode", null, RegistryValueOptions.None);
                        if (value != null && Enum.TryParse<SessionBrokeringMode>((string)value, true, out mode))
                        {
                            return mode;
                        }
                    }
                }
                return SessionBrokeringMode.UnInitialized;
            }

            // Writes value.ToString(), the form the getter parses back.
            set
            {
                using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                {
                    state.SetValue("LastNegotiatedSessionMode", value.ToString(), RegistryValueKind.String);
                }
            }
        }

        /// <summary>
        /// Gets or Sets LastNegotiatedCbpVersion.
        /// </summary>
        public CbpVersion LastNegotiatedCbpVersion
        {
            // Stored as the enum name and parsed ignoring case; when nothing usable is found the
            // getter falls back to CBPv1_5.
            get
            {
                CheckForRegistryKey();
                if (RegistryKey != null)
                {
                    using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                    {
                        CbpVersion version;
                        object value = state.GetValue("LastNegotiatedCBPVersion", null, RegistryValueOptions.None);
                        if (value != null && Enum.TryParse<CbpVersion>((string)value, true, out version))
                        {
                            return version;
                        }
                    }
                }
                // assume backward comptibility scenario, and this is resolved.
                return CbpVersion.CBPv1_5;
            }

            set
            {
                using (IRegistryKey state = RegistryKey.OpenSubkey("State2", true))
                {
                    state.SetValue("LastNegotiatedCBPVersion", value.ToString(), RegistryValueKind.String);
                }
            }
        }


        /// <summary>
        /// Defaults to true when neither key holds a DWORD.
        /// </summary>
        public bool FastRegistration
        {
            get
            {
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                if (PolicyRegistryReadKey != null)
                {
                    int? value = PolicyRegistryReadKey.GetValue("FastRegistration") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }
                if (RegistryKey != null)
                {
                    int? value = RegistryKey.GetValue("FastRegistration") as int?;
                    if (value != null)
                    {
                        return value != 0;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Seconds; a policy value wins when present, and the default of 120 gives two minutes.
        /// </summary>
        public TimeSpan DisconnectExpirationTimeoutSeconds
        {
            get
            {
                int timeoutValue = DefaultDisconnectExpirationTimeout;
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool hardCodedLabelFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var timeoutSeconds = PolicyRegistryReadKey.GetValue("DisconnectExpirationTimeoutSeconds");
                    if (timeoutSeconds != null)
                    {
                        timeoutValue = (int)timeoutSeconds;
                        hardCodedLabelFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && hardCodedLabelFoundInPolicy == false)
                {
                    var timeoutSeconds = RegistryKey.GetValue("DisconnectExpirationTimeoutSeconds");
                    if (timeoutSeconds != null)
                    {
                        timeoutValue = (int)timeoutSeconds;
                    }
                }

                return TimeSpan.FromSeconds(timeoutValue);
            }
        }

        /// <summary>
        /// A policy value wins when present; otherwise the non-policy value is used, then 7.
        /// </summary>
        public int RegistrationFailureFallbackCount
        {
            get
            {
                int fallbackCount = DefaultRegistrationFailureFallbackCount;
                CheckForPolicyRegistryKey();
                CheckForRegistryKey();

                bool hardCodedLabelFoundInPolicy = false;
                if (PolicyRegistryReadKey != null)
                {
                    var fallbackCountReg = PolicyRegistryReadKey.GetValue("RegistrationFailureFallbackCount");
                    if (fallbackCountReg != null)
                    {
                        fallbackCount = (int)fallbackCountReg;
                        hardCodedLabelFoundInPolicy = true;
                    }
                }

                if (RegistryKey != null && hardCodedLabelFoundInPolicy == false)
                {
                    var fallbackCountReg = RegistryKey.GetValue("RegistrationFailureFallbackCount");
                    if (fallbackCountReg != null)
                    {
                        fallbackCount = (int)fallbackCountReg;
                    }
                }

                return fallbackCount;
            }
        }

        /// <summary>
        /// Parses the string from BrokerWorkerSettings ignoring case; missing settings, an empty
        /// string or an unknown name give the enum's default value.
        /// </summary>
        public LogonType LogonType
        {
            get
            {
                LogonType loginType;
                if (BrokerWorkerSettings != null && !string.IsNullOrEmpty(BrokerWorkerSettings.LogonType) &&
                    Enum.TryParse(BrokerWorkerSettings.LogonType, true, out loginType))
                {
                    return loginType;
                }
                return default(LogonType);
            }
        }
    }
}
