/*
 * Registry key paths and value names for the broker agent, gathered in one place. Most paths under
 * Software or SYSTEM are relative and need a hive chosen by the caller, while the ...WithRoot
 * constants, CseLocation and CredentialSelectorPluginsKey carry HKEY_LOCAL_MACHINE inside the
 * string. The plain names without backslashes are looked up under whatever key the caller opens. A
 * few constants are built by concatenating others at compile time. Because every member is const,
 * referencing assemblies copy the strings in when they are compiled, so a changed string only
 * reaches them after they are rebuilt.
 */
namespace Obrotro.Fenvavel.BrokerAgent
{
    public static class RegistryNames
    {
        public const string VdaRegistryRoot = @"Software\Obrotro\VirtualDesktopAgent";
        public const string VdaPolicyRegistryRoot = @"Software\Policies\Obrotro\VirtualDesktopAgent";
        public const string LoadManagementPolicyRegistryRoot = @"Software\Policies\Obrotro\LoadManagement";
        /// <summary>
        /// DisplayVersion, the standard Windows uninstall value, is the string held in
        /// VdaVersionValue.
        /// </summary>
        public const string VdaVersionRegistryRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent";
        public const string VdaVersionValue = "DisplayVersion";
        public const string VdaSessionDataStorageRoot = @"SessionData";
        /// <summary>
        /// Unlike the roots above, this path already starts with the HKEY_LOCAL_MACHINE hive name,
        /// so it is a full path, not a subkey.
        /// </summary>
        public const string CseLocation = @"HKEY_LOCAL_MACHINE\Software\Obrotro\GroupPolicy";
        public const string CseLocationValueName = @"CseClientDllName";
        /// <summary>
        /// Also a full path with hive, and under a differently spelled vendor subkey than
        /// VdaRegistryRoot.
        /// </summary>
        public const string CredentialSelectorPluginsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent\Authentication\HdxCredentialSelectorPlugins";

        // Registry values
        public const string State = "State";
        public const string State2 = "State2";
        public const string EventLogControl = "EventLogControl";
        public const string ServiceStartup = "ServiceStartUp";
        public const string ObtainingControllerList = "ObtainingControllerList";
        public const string Registration = "Registration";
        /// <summary>
        /// Several constants here store a string that differs from their own name:
        /// ControllerDNSResolution, UnauthorizedController, BrokeredSessionState and
        /// PortIcaConnection, so search by the string.
        /// </summary>
        public const string ControllerNameResolution = "ControllerDNSResolution";
        public const string ControllerAuthorization = "UnauthorizedController";
        public const string BrokeredSession = "BrokeredSessionState";
        public const string IcaConnection = "PortIcaConnection";
        public const string LoadRuleIndexes = "LoadRuleIndexes";
        /// <summary>
        /// UseSuppliedLoadIndexValues stores just "UseValues".
        /// </summary>
        public const string UseSuppliedLoadIndexValues = "UseValues";
        public const string StartupRetryDelaySec = @"StartUpRetryDelaySec"; // note odd capitalization -to improve readability use VDARegNames::StartupRetryDelaySec instead
        public const string MaxStartupRetryDelayDeltaSec = @"MaxStartUpRetryDelayDeltaSec"; // note odd capitalization -to improve readability use VDARegNames::MaxStartupRetryDelayDeltaSec instead;
        public const string MaxRegistrationRetryPeriodSec = @"MaxRegistrationRetryPeriodSec"; // note odd capitalization -to improve readability use VDARegNames::MaxRegistrationRetryPeriodSec instead;
        /// <summary>
        /// Stores "FarmGUID"; registry value names are case-insensitive on Windows, so casing
        /// differences do not change lookups.
        /// </summary>
        public const string FarmGuid = @"FarmGUID";
        public const string WorkerAgentDebugStartupDelayMs = @"WorkerAgentDebugStartupDelayMS";
        /// <summary>
        /// ListOfControllers stores "ListOfDDCs"; ListOfSids stores "ListOfSIDs".
        /// </summary>
        public const string ListOfControllers = @"ListOfDDCs";
        public const string ListOfSids = @"ListOfSIDs";
        public const string ControllerRegistrarPort = @"ControllerRegistrarPort";
        public const string RegistrarEndpointPattern = @"RegistrarEndpointPattern";
        /// <summary>
        /// The stored name is shortened to Resync, so it does not match the constant's spelling.
        /// </summary>
        public const string ResynchroniseTimeOnFailedRegister = @"ResyncTimeOnFailedRegister"; // note odd capitalization -to improve readability use VDARegNames::ResynchroniseTimeOnFailedRegister instead;
        public const string SuppressRepeatedMessage = "SuppressRepeatedMessage";
        public const string SuppressThresholdCount = "SuppressThresholdCount";
        public const string ThresholdWindowDurationMinutes = "ThresholdWindowDurationMinutes";
        /// <summary>
        /// RemoveSuppressQuietDurationMinutes stores "UnsuppressQuietDurationMinutes".
        /// </summary>
        public const string RemoveSuppressQuietDurationMinutes = "UnsuppressQuietDurationMinutes";
        /// <summary>
        /// Stores "SupportMultipleForest", without the Environment suffix.
        /// </summary>
        public const string SupportMultipleForestEnvironment = "SupportMultipleForest";
        public const string SupportMultipleForestDdcLookup = "SupportMultipleForestDdcLookup";

        /// <summary>
        /// Machine and PolicyMachineEvidence below hold the same string "Machine".
        /// </summary>
        public const string Machine = @"Machine";
        /// <summary>
        /// TruePolicy stores "Policy".
        /// </summary>
        public const string TruePolicy = @"Policy";
        public const string CurrentSettingsVersion = @"CurrentSettingsVersion";
        public const string RegisteredDdcFqdn = @"RegisteredDdcFqdn";
        public const string PolicyInputValues = @"PolicyInputValues";
        public const string PolicyMachineEvidence = @"Machine";
        public const string SessionSupport = "SessionSupport";
        public const string PersistUserChanges = "PersistUserChanges";
        public const string DisableDdcWildcardNameLookup = "DisableDdcWildcardNameLookup";
        /// <summary>
        /// PolicySessionEvidence stores "Session"; PerUserPolicyEvidenceRegistryKey is built from
        /// it.
        /// </summary>
        public const string PolicySessionEvidence = @"Session";
        public const string DesktopOU = @"DesktopOU";
        public const string DesktopGroup = @"DesktopGroup";
        public const string DesktopKind = @"DesktopKind";
        public const string DesktopTags = @"DesktopTags";
        public const string SessionContext = @"SessionContext";
        public const string DesktopOUTimerInterval = @"DesktopOuTimerInterval";
        // Merlin specific Registry values
        public const string AgFarm = @"AGFarm";
        /// <summary>
        /// AgInUse below stores "AGinUse", with a lower-case i.
        /// </summary>
        public const string AgTags = @"AGTags";
        public const string AgInUse = @"AGinUse";

        /// <summary>
        /// Concatenates to "Session\PolicyInputValues\": PolicySessionEvidence, a backslash,
        /// PolicyInputValues and a trailing backslash, so callers append the next subkey name
        /// directly.
        /// </summary>
        public const string PerUserPolicyEvidenceRegistryKey = PolicySessionEvidence + "\\" + PolicyInputValues + "\\";

        // High Availability (HA)
        public const string HighAvailability = @"HighAvailability";
        public const string HaRegistrarTimeout = @"HaRegistrarTimeout";
        /// <summary>
        /// Stored as HaModeTimeEnd, while IInformationManager's matching property is named
        /// HaModeEndTime.
        /// </summary>
        public const string HaModeTimeEnd = @"HaModeTimeEnd";
        public const string HaModeComputerName = @"HaModeComputerName";
        public const string HighAvailabilityPeriod = @"HighAvailabilityPeriod";
        public const string HighAvailabilityListeningPeriod = @"HighAvailabilityListeningPeriod";

        public const string  LastNegotiatedCredentialSecurityAlgorithm = @"LastNegotiatedCredentialSecurityAlgorithm";
        /// <summary>
        /// LastNegotiatedCbpVersion stores "LastNegotiatedCBPVersion" with upper-case CBP.
        /// </summary>
        public const string LastNegotiatedCbpVersion = @"LastNegotiatedCBPVersion";    
        public const string LastNegotiatedSessionMode = @"LastNegotiatedSessionMode";    
        public const string LastRegistrationEvent = @"LastRegistrationEvent";
        public const string LastRegistrationEventTime = @"LastRegistrationEventTime";        
        public const string AcceptLeasedConnectionsOnlyIfUnRegistered = "AcceptLeasedConnectionsOnlyIfUnRegistered";
        public const string ViaBoxMode = @"ViaBoxMode";
        public const string NonDomainJoinedMode = @"NonDomainJoinedMode";
        public const string CommandQueueCleanupPeriod = @"CommandQueueCleanupPeriod";
        public const string OverrideCbpCheck = @"OverrideCbpCheck";
        public const string ForceSingleSession = @"ForceSingleSession";
        public const string IcaNotifyOnly = @"IcaNotifyOnly";
        public const string ForceIpv6Registration = @"ForceIpv6Registration";
        /// <summary>
        /// Despite KeyName, this is a single name with no path separators.
        /// </summary>
        public const string RemoteFxRegistryKeyName = "RemoteFxEnable";
        public const string BrokeredRdpEnable = "BrokeredRdpEnable";
        public const string UseCnameLookup = "UseCnameLookup";
        public const string CNameSuppressOrgFqdnLookup = "CNameSuppressOrgFqdnLookup";
        /// <summary>
        /// MaxNumSessions stores "MaximumNumberOfSessions"; CpuUsage below stores "CPUUsage".
        /// </summary>
        public const string MaxNumSessions = "MaximumNumberOfSessions";
        public const string ConcurrentLogonsTolerance = "ConcurrentLogonsTolerance";
        public const string CpuUsage = "CPUUsage";
        public const string CpuUsageExcludedProcessPriority = "CpuUsageExcludedProcessPriority";
        public const string DiskUsage = "DiskUsage";
        public const string MemoryUsage = "MemoryUsage";
        /// <summary>
        /// BaseloadMemory stores "MemoryUsageBaseLoad".
        /// </summary>
        public const string BaseloadMemory = "MemoryUsageBaseLoad";
        // Legacy registry paths
        public const string TerminalServicesKeyName = @"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services";
        /// <summary>
        /// Prefixes the hive, giving HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows
        /// NT\Terminal Services for calls that take the hive inside the path string; the bare form
        /// suits calls on an opened hive.
        /// </summary>
        public const string TerminalServicesKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + TerminalServicesKeyName;
        public const string TerminalServerKeyName = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        /// <summary>
        /// Same hive-prefix pattern as above, applied to the Terminal Server key;
        /// WinLogonKeyNameWithRoot follows it too.
        /// </summary>
        public const string TerminalServerKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + TerminalServerKeyName;
        /// <summary>
        /// Repeats VdaRegistryRoot's text literally instead of concatenating it, so a change to the
        /// root does not carry over here.
        /// </summary>
        public const string PvdKeyName = @"Software\Obrotro\VirtualDesktopAgent\PvdStatus";
        public const string WinLogonKeyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        public const string WinLogonKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + WinLogonKeyName;
        /// <summary>
        /// Holds fDenyTSConnections, the standard Windows value name under the Terminal Server key.
        /// </summary>
        public const string RemoteDesktopDisabled = @"fDenyTSConnections";
        public const string WinStationsDisabled = "WinStationsDisabled";
        public const string TsServerDrainMode = "TSServerDrainMode";

        // Agent-specific Registry values
        public const string EnableAutoUpdateOfControllers = "EnableAutoUpdateOfControllers";
        public const string RegistryOverridesAutoUpdate = "RegistryOverridesAutoUpdate";
        public const string MaxRegistrationsBeforeBackoff = "MaxRegistrationsBeforeBackoff";
        public const string IdentityLocation = "IdentityLocation";
        public const string DisableIdleSessionReporting = "DisableIdleSessionReporting";
        public const string SuppressReg = @"SuppressReg";
        public const string RebootRequired = @"RebootRequired";
        public const string SkylightMode = @"SkylightMode";

        // HKLM trigger
        public const string ReRegisterNow = @"Software\Obrotro\VirtualDesktopAgent\ReRegisterNow";

        // HKLM trigger
        public const string PingNow = @"Software\Obrotro\VirtualDesktopAgent\PingNow";

        // Legacy Session Ids (no longer supported)
        public const string LegacySessionIds = @"LegacySessionIds";

        //FR registration values
        public const string FastRegistration = @"FastRegistration";

        // Disconnect Timeout values
        public const string DisconnectExpirationTimeoutSeconds = @"DisconnectExpirationTimeoutSeconds";
        public const string RegistrationFailureFallbackCount = @"RegistrationFailureFallbackCount";

        // Websocket keys
        public const string WebSocketKeyName = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
        /// <summary>
        /// Full-hive form of WebSocketKeyName, which sits under the service's
        /// SYSTEM\CurrentControlSet\Services entry rather than Software.
        /// </summary>
        public const string WebSocketKeyNameWithRoot = @"HKEY_LOCAL_MACHINE\" + WebSocketKeyName;
        public const string PrivateKey = @"PrivateKey";
        public const string PrivateKeyTimeStamp = @"PrivateKeyTimeStamp";
        public const string VdaHostId = @"VdaHostId";
        public const string SiteAddress = @"SiteAddress";
        public const string CustomerId = @"CustomerId";
        /// <summary>
        /// Short names such as Enabled and Connected are only distinct within the WebSocket key.
        /// </summary>
        public const string WebSocketEnabled = @"Enabled";
        public const string WebSocketConnected = @"Connected";
        public const string VirtualSiteId = @"VirtualSiteId";
    }
}
