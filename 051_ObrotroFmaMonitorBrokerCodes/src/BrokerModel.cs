/*
 * Holds the data shapes for broker and hypervisor monitoring: one mutable alert record and a set
 * of integer-backed code enumerations. HypervisorAlert gathers an alert's host, hypervisor id,
 * time, metric and severity codes, and optional trigger figures, and it keeps its two time spans
 * as text. The enums carry no behaviour, but their numbers matter because several mix explicit
 * values with members counted on from the one before. Most put Unknown at 0, so an unset field
 * reads as Unknown, but three do not.
 */
namespace Obrotro.Fma.Monitor.BrokerCodes
{
    using System;

    public class HypervisorAlert
    {
        /// <summary>
        /// Copies each argument to its property unchanged, except the two nullable time spans,
        /// which are stored as strings.
        /// </summary>
        public HypervisorAlert(string host, Guid hypervisorId, DateTime raised, HypervisorAlertMetricCode metric, HypervisorAlertSeverityCode severity, double? triggerLevel, TimeSpan? triggerPeriod, TimeSpan? triggerInterval, double? triggerValue)
        {
            Host = host;
            HypervisorId = hypervisorId;
            Raised = raised;
            Metric = metric;
            Severity = severity;
            TriggerLevel = triggerLevel;
            // Nullable ToString gives an empty string when no value is present, so a missing
            // period is stored as "" rather than null, while five minutes becomes "00:05:00".
            TriggerPeriod = triggerPeriod.ToString();
            TriggerInterval = triggerInterval.ToString();
            TriggerValue = triggerValue;
        }

        /// <summary>
        /// Leaves every property at its type default: Metric is Default (0), Severity is Red (0),
        /// HypervisorId is Guid.Empty and the string properties are null.
        /// </summary>
        public HypervisorAlert()
        {
        }

        public string Host { get; set; }

        public Guid HypervisorId { get; set; }

        public DateTime Raised { get; set; }

        public HypervisorAlertMetricCode Metric { get; set; }

        public HypervisorAlertSeverityCode Severity { get; set; }

        public double? TriggerLevel { get; set; }

        public string TriggerPeriod { get; set; }

        public string TriggerInterval { get; set; }

        public double? TriggerValue { get; set; }
    }

    public enum ApplicationFailureCode
    {
        Unknown = 0,
        SessionFailure = 1,
        /// <summary>
        /// These instance limits share names with SessionFailureCode members but not numbers.
        /// MaxTotalInstancesExceeded is 2 here and 21 there, so converting between the two enums by
        /// number does not keep the meaning.
        /// </summary>
        MaxTotalInstancesExceeded = 2,
        MaxPerUserInstancesExceeded = 3,
        LaunchTimeout = 4,
        MaxPerMachineInstancesExceeded = 5
    }

    public enum DeregistrationReasonCode
    {
        /// <summary>
        /// Values fall into bands of hundreds: agent-side reasons start at 0, registration
        /// rejections at 100, broker-side events at 200, errors at 300, hypervisor reasons at 400,
        /// the monitor's own undefined internal error at 500, and registration states at 1000. Unknown is 1002 rather than 0, so a default value reads
        /// as AgentShutdown.
        /// </summary>
        AgentShutdown = 0,
        AgentSuspended = 1,
        AgentRequested = 2,
        IncompatibleVersion = 100,
        AgentAddressResolutionFailed = 101,
        AgentNotContactable = 102,
        AgentWrongActiveDirectoryOU = 103,
        EmptyRegistrationRequest = 104,
        MissingRegistrationCapabilities = 105,
        MissingAgentVersion = 106,
        InconsistentRegistrationCapabilities = 107,
        NotLicensedForFeature = 108,
        UnsupportedCredentialSecurityVersion = 109,
        InvalidRegistrationRequest = 110,
        SingleMultiSessionMismatch = 111,
        FunctionalLevelTooLowForCatalog = 112,
        FunctionalLevelTooLowForDesktopGroup = 113,
        OSNotCompatibleWithDdc = 114,
        PowerOff = 200,
        DesktopRestart = 201,
        DesktopRemoved = 202,
        AgentRejectedSettingsUpdate = 203,
        SendSettingsFailure = 204,
        SessionAuditFailure = 205,
        SessionPrepareFailure = 206,
        ContactLost = 207,
        SettingsCreationFailure = 208,
        MachineDeletedFromSite = 209,
        UnknownError = 300,
        BrokerRegistrationLimitReached = 301,
        None = 400,
        HypervisorReportedFailure = 401,
        HypervisorRateLimitExceeded = 402,
        InternalError500Undefined = 500,
        HardRegistrationPending = 1000,
        SoftRegistered = 1001,
        Unknown = 1002,
        RegistrationNeverAttempted = 1003,
        TemporaryUnregistration = 1004,
        /// <summary>
        /// These four have no explicit value and count on from TemporaryUnregistration, so
        /// ConnectionLost is 1005, NoDeregistration 1006, NotSpecified 1007 and UnknownReasonCode
        /// 1008.
        /// </summary>
        ConnectionLost,
        NoDeregistration,
        NotSpecified,
        UnknownReasonCode,
    }

    /// <summary>
    /// Kind of a failure log entry.
    /// </summary>
    public enum FailureType
    {
        Unknown = 0,
        Connection = 1
    }

    public enum FunctionalLevelCode
    {
        Unknown = 0,
        /// <summary>
        /// The levels after Unknown are numbered by counting: L5 is 1, L7 is 2, and so on up to
        /// L7_20 at 7.
        /// </summary>
        L5,
        L7,
        L7_6,
        L7_7,
        L7_8,
        L7_9,
        L7_20,
        /// <summary>
        /// Set to 7, the value L7_20 already holds, so the two compare equal and converting 7 back
        /// to a name may yield either one.
        /// </summary>
        LMAX = 7
    }

    public enum HypervisorAlertMetricCode
    {
        // ReSharper disable once InconsistentNaming
        ConnectionUnavailable = -1,
        /// <summary>
        /// Default is 0 and ConnectionUnavailable sits below it at -1. The rest count up from 1 for
        /// Cpu to 7 for PowerMetric.
        /// </summary>
        Default,
        Cpu,
        Memory,
        Network,
        Disk,
        HostConnection,
        HostReboot,
        PowerMetric,
    }

    public enum HypervisorAlertSeverityCode
    {
        /// <summary>
        /// Red is 0, so an unset severity reads as Red rather than Default, which is 2.
        /// </summary>
        Red,
        Yellow,
        Default
    }

    public enum MachineFaultStateCode
    {
        /// <summary>
        /// -1 asks for every fault state code in the failure queries.
        /// </summary>
        NotSet = -1,
        Unknown = 0,
        None = 1,
        FailedToStart = 2,
        StuckOnBoot = 3,
        Unregistered = 4,
        MaxCapacity = 5,
        /// <summary>
        /// Counted on from MaxCapacity: NoFault is 6, AllFaultStateCodes 7, NotFaulted 8,
        /// FMSState_Undefined 9, FMSState_Completed 10 and Failure 11.
        /// </summary>
        NoFault,
        AllFaultStateCodes,
        NotFaulted,
        FMSState_Undefined,
        FMSState_Completed,
        Failure,
    }

    public enum PowerActionReasonCode
    {
        Unknown = 0,
        Reset = 1,
        Pvd = 2,
        Schedule = 3,
        Launch = 4,
        Admin = 5,
        Untaint = 6,
        Policy = 7,
        IdlePool = 8
    }

    public enum PowerActionTypeCode
    {
        Unknown = 0,
        PowerOn = 1,
        PowerOff = 2,
        Shutdown = 3,
        Reset = 4,
        Restart = 5,
        Suspend = 6,
        Resume = 7,
        /// <summary>
        /// Counted on from Resume, so StartVm is 8.
        /// </summary>
        StartVm,
    }

    public enum PowerStateCode
    {
        Unknown = 0,
        Unavailable = 1,
        Off = 2,
        On = 3,
        Suspended = 4,
        TurningOn = 5,
        TurningOff = 6,
        Suspending = 7,
        Resuming = 8,
        Unmanaged = 9,
        NotSupported = 10,
        /// <summary>
        /// Counted on from NotSupported, so Starting is 11.
        /// </summary>
        Starting,
    }

    public enum PvdStateCode
    {
        Unknown = 0,
        None = 1,
        Preparing = 2,
        /// <summary>
        /// Follows Preparing and so is 3.
        /// </summary>
        PreparingImage,
    }

    public enum SessionDisconnectCode
    {
        Unknown = 0,
        UserInitiated = 1
    }

    public enum SessionFailureCode
    {
        Unknown = 0,
        None = 1,
        SessionPreparation = 2,
        RegistrationTimeout = 3,
        ConnectionTimeout = 4,
        Licensing = 5,
        Ticketing = 6,
        Other = 7,
        GeneralFail = 8,
        MaintenanceMode = 9,
        ApplicationDisabled = 10,
        LicenseFeatureRefused = 11,
        NoDesktopAvailable = 12,
        SessionLimitReached = 13,
        DisallowedProtocol = 14,
        ResourceUnavailable = 15,
        ActiveSessionReconnectDisabled = 16,
        NoSessionToReconnect = 17,
        SpinUpFailed = 18,
        Refused = 19,
        ConfigurationSetFailure = 20,
        MaxTotalInstancesExceeded = 21,
        MaxPerUserInstancesExceeded = 22,
        CommunicationError = 23,
        MaxPerMachineInstancesExceeded = 24,
        MaxPerEntitlementInstancesExceeded = 25,
        NoMachineAvailable = 100,
        MachineNotFunctional = 101,
        /// <summary>
        /// Counted on from MachineNotFunctional, so NoFailure is 102, a different value from None,
        /// which is 1.
        /// </summary>
        NoFailure,
    }

    public enum SessionSupportCode
    {
        Unknown = 0,
        SingleSession = 1,
        MultiSession = 2,
        /// <summary>
        /// MultipleConcurrent is 3 and None is 4, so None is not the default and an unset value
        /// reads as Unknown.
        /// </summary>
        MultipleConcurrent,
        None,
    }

    public enum WindowsConnectionSettingCode
    {
        Unknown = 0,
        LogonEnabled = 1,
        Draining = 2,
        DrainingUntilRestart = 3,
        LogonDisabled = 4
    }
}
