using System.Collections.Generic;
using System.Net;
using System.ServiceModel.Description;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.BrokerAgent;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.Protocol.Constants;
using Obrotro.Fma.Sdk.EventLog;
using IRegistryKey = Obrotro.Fma.Sdk.Registry.IRegistryKey;
using System;
using System.Collections.ObjectModel;

namespace Obrotro.Fenvavel.BrokerAgent
{
    /// <summary>
    /// Read access to the agent's registry and policy settings plus the persisted registration
    /// state that several of the properties also write back.
    /// </summary>
    public interface IInformationManager : IDisposable
    {
        string RegistryPolicyName { get; }
        IRegistryKey RegistryReadKey { get; }
        IRegistryKey PolicyRegistryReadKey { get; }

        string OrganizationalUnitGuid { get; }

        int StartupRetryDelayInSeconds { get; }

        int MaxStartupRetryDelayDeltaInSeconds { get; }

        int MaxRegistrationRetryPeriodInSeconds { get; }

        int DesktopOUTimerInterval { get; }

        /// <summary>
        /// Nullable, so null stands for "no settings version recorded", which is distinct from
        /// version 0.
        /// </summary>
        int? CurrentSettingsVersion { get; set; }

        string RegisteredDdcFqdn { get; set; }

        string RegisteredDdcIp { get; set; }

        IADSupportProvider AdProvider { get; set; }

        string ComputerDnsName { get; }

        string AnycastIpAddressList { get; }

        string MulticastIpAddressList { get; }

        string UnicastIpAddressList { get; }

        void UpdateAnycastIpAddressList();
        void UpdateMulticastIpAddressList();
        void UpdateUnicastIpAddressList();
        void UpdateComputerDnsIPAddressList();

        /// <summary>
        /// Filled by UpdateComputerDnsIPAddressList; the address-list strings above are likewise
        /// refreshed by their matching Update methods.
        /// </summary>
        IList<IPAddress> ComputerDnsIpAddressList { get; }

        string ComputerIPAddressList { get; }

        string ComputerSID { get; }

        int PortNumber { get; }

        IEventLogManager EventLogManager { get; }

        /// <summary>
        /// Settable, unlike most settings here, because it holds state learned during registration
        /// rather than configuration.
        /// </summary>
        string FarmBaseOUGuid { get; set; }

        bool ResynchroniseTimeOnFailedRegister { get; }

        bool RegistryOverridesAutoUpdate { get; set; }

        string SessionSupport { get; set; }
        string PersistUserChanges { get; set; }
        
        bool EnableAutoUpdateOfControllers { get; }

        int MaxRegistrationsBeforeBackoff { get; }

        bool DisableIdleSessionReporting { get; }

        string DesktopId { get; set; }

        string ControllerData { get; set; }

        IList<ServiceReference> NotificationManagerWcfServices { get; set; }

        string LastNotificationSent { get; set; }

        /// <summary>
        /// Indicates HA Mode is active
        /// </summary>
        bool HighAvailabilityActive { get; }

        /// <summary>
        /// the registered time in High Availability mode.
        /// If VDA don't get registration cmd by this valid time.
        /// It will stop HA and register to Controller again.
        /// </summary>
        TimeSpan HighAvailabilityRegistrationTimeout { get; }

        /// <summary>
        /// the time duration waiting before register again in HA mode.
        /// will start register if a session disconnect or not receive any request
        /// </summary>
        TimeSpan HighAvailabilityListeningPeriod { get; }

        /// <summary>
        /// Time period to cleanup the command queue. If its not set return the default value.
        /// </summary>
        TimeSpan CommandQueueCleanupTimePeriod { get; }

        /// <summary>
        /// Control the Persistence and Loading of the WorkerSettings Object
        /// </summary>
        WorkerSettings BrokerWorkerSettings { get; set; }

        /// <summary>
        /// Each Suppress flag silences one category of event log message.
        /// </summary>
        bool SuppressServiceStartupMessages { get; }
        bool SuppressObtainedControllerListMessages { get; }
        bool SuppressFailedToRegisterWithAnyControllerMessages { get; }
        bool SuppressPerControllerRegistrationMessages { get; }

        /// <remarks>Not a member of the protocol. We need these settings so we can pass them to the event log manager.</remarks>
        TimeBasedSuppressConfig PerControllerRegistrationTimeBasedSuppressConfig { get; }

        bool SuppressPerControllerNameResolutionMessages { get; }
        bool SuppressPerControllerAuthorizationMessages { get; }

        /// <remarks>Not a member of the protocol. We need these settings so we can pass them to the event log manager.</remarks>
        TimeBasedSuppressConfig ControllerAuthorizationTimeBasedSuppressConfig { get; }

        bool SuppressBrokeredSessionMessages { get; }
        bool SuppressStackConnectionStatusMessages { get; }

        IRegistryKey RegistryKey { get; }

        VdaExecutionMode VdaExecutionModeValue { get; }

        void AddService(ServiceDescription service);

        IEnumerable<ServiceDescription> Services { get; }

        /// <summary>
        /// Indicate Worker agent which Server Connection Worker Id been used before for High Availability Support
        /// </summary>
        string ServerConnectionWorkerId { get; set; }

        /// <summary>
        /// Persisted data for keeping track of HA Mode state
        /// </summary>
        long? HaModeEndTime { get; set; }                   // Time, in ticks, when HA period ends

        /// <summary>
        /// Persisted data for keeping track of HA Mode state
        /// </summary>
        string HaModeComputerName { get; set; }

        /// <summary>
        /// HA Mode Available Time
        /// </summary>
        TimeSpan HaModeAvailableTime { get; }

        /// <summary>
        /// VIA USB Box mode indicator
        /// </summary>
        bool ViaBoxMode { get; }

        /// <summary>
        /// non-Domain Joined VDA mode
        /// </summary>
        bool NonDomainJoinedMode { get; }

        /// <summary>
        /// WebSocket Communication enabled
        /// </summary>
        bool WebSocketEnabled { get; }
        
        /// <summary>
        /// For testing species and training purpose, set this value will force the VDA into a one session mode only.
        /// It doesn't makes sense when VDA is Single Session SKU in registration logic. 
        /// This is multi-session consumer
        /// </summary>
        bool ForceSingleSession { get; }

        /// <summary>
        /// Vda InstanceID for splitting multiple instance on 1 VM
        /// </summary>
        string VdaInstanceId { get; }

        /// <summary>
        /// For testing purposes only. If set, then the ProtocolEngnieProxy sends
        /// "No Credentials" to the ESession, which would cause ESession to post a terminate msg
        /// to the brokeragent
        /// </summary>
        bool IcaNotifyOnly { get; set; }

        bool ForceIpv6Registration { get; }

        /// <summary>
        /// For testing purpose, VDA should not run in a mode where ESession may set policy constructed from IDP: ex. SID impersonator
        /// </summary>
        void ResetPolicyKey();

        /// <summary>
        /// Indicates whether the VDA should continue Multiple Forest Environment logic during registration
        /// </summary>
        bool SupportMultipleForestEnvironment { get; }

        /// <summary>
        /// Indicates  whether the VDA should do Multiple Forest DDC lookup meet NEW customer needs (BC AD, etc)
        /// </summary>
        bool SupportMultipleForestDDCLookup { get; }

        /// <summary>
        ///  DDC list configured in VDA, if any. Used only in multi-forest DDC lookup mode.
        /// </summary>
        string HardCodedControllers { get; }

        /// <summary>
        ///  port for DDCs present in DDC list configured in VDA, if any. Only used when UseHardCodedControllers is true.
        /// </summary>
        int HardCodedControllerPort { get; }

        /// <summary>
        /// Setting to allow network admins to disable the DDC-HOST registration with the Wildcard CNAME
        /// </summary>
        bool DisableDDCWildcardLookup { get; }

        /// <summary>
        /// Expected ADSID values for TLS validation in multi-forest DDC lookup
        /// </summary>
        ReadOnlyCollection<string> HardCodedSids { get; }

        /// <summary>
        ///  Optional value that defines how to contact registrars within non-AD domains
        /// </summary>
        string EndpointPattern { get; }

        /// <summary>
        /// List of DDCs received from DDC
        /// </summary>
        ReadOnlyCollection<string> ProcessIniFileListOfDDCs { get; }

        /// <summary>
        /// List of ADSIDs received from DDC.
        /// </summary>
        ReadOnlyCollection<string> ProcessIniFileListOfSids { get; }

        /// <summary>
        /// This is to indicate that the VDA will receive list of DDCs from DDC of Registration.
        /// policy is true, no matter more or less, just overwrite the corresponding persisted file
        /// First time will create the persisted file
        /// </summary>
        bool MxPolicyFarm { get; set; }

        /// <summary>
        /// Indicate where to save Persistent Data
        /// </summary>
        string PersistentDataLocation { get; }

        /// <summary>
        /// Indicating whether GPU and RemoteFX feature is enabled for the VDA
        /// </summary>
        bool RemoteFxEnabled { get; }

        /// <summary>
        /// Indicating whether Brokered RDP feature is enabled for the VDA
        /// </summary>
        bool BrokeredRdpEnabled { get; }

        /// <summary>
        /// Indicating VDA OS type
        /// </summary>
        string OsType { get; }

        /// <summary>
        /// Indicating whether VDA is client SKU
        /// </summary>
        bool IsClientOS { get; }

        /// <summary>
        /// Indicating the OS version on the VDA
        /// </summary>
        string OsVersion { get; }

        /// <summary>
        /// Indicating the BrokerAgent version on the VDA
        /// </summary>
        string BrokerAgentVersion { get; }

        /// <summary>
        /// Indicating the VDA version on the VDA
        /// </summary>
        string VdaVersion { get; }

        /// <summary>
        /// Indicating maximum number of icons to fetch from the applications
        /// </summary>
        int MaxIconsToFetch { get; }

        /// <summary>
        /// Function indicating whether we want to do the CNAME lookup for the DDCs
        /// </summary>
        bool UseCnameLookup { get; }

        /// <summary>
        /// True if we want to suppress the lookup of the fqdns with Org Ident
        /// </summary>
        bool CNameSuppressOrgFqdnLookup { get; }

        /// <summary>
        /// Queries the policy defined IPv6 settings on the VDA
        /// </summary>
        bool QueryIpv6Settings(out string ipv6SubnetMask);

        /// <summary>
        /// Flag indicating whether the Skylight mode needs to be enabled (Win10)
        /// </summary>
        bool SkylightMode { get; }

        /// <summary>
        /// Flag indicating whether the LicenseConcentrator property is set, determining how the VDA communicates with the LL Service
        /// </summary>
        bool LicenseConcentratorMode { get; }

        /// <summary>
        /// These three Set properties record the outcome of the last negotiation so that it can be
        /// read back, for example after a restart.
        /// </summary>
        int LastNegotiatedCredentialSecurityAlgorithm { get; set; }
        CbpVersion LastNegotiatedCbpVersion { get; set; }
        SessionBrokeringMode LastNegotiatedSessionMode { get; set; }
        bool AcceptLeasedConnectionsOnlyIfUnRegistered { get; }
        bool FastRegistration { get; }
        /// <summary>
        /// The type is TimeSpan despite the name ending in Seconds.
        /// </summary>
        TimeSpan DisconnectExpirationTimeoutSeconds { get; }
        int RegistrationFailureFallbackCount { get; }
        LogonType LogonType { get; }
    }
}
