namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the steps of a Logon.
    /// </summary>
    public enum LogOnStep
    {
        /// <summary>
        /// The Total Logon Time.
        /// </summary>
        Total,

        /// <summary>
        /// The Brokering Duration.
        /// </summary>
        Brokering,

        /// <summary>
        /// The vmStart Duration.
        /// </summary>
        VMStart,

        /// <summary>
        /// The hdx Duration.
        /// </summary>
        Hdx,

        /// <summary>
        /// The authentication Duration.
        /// </summary>
        Authentication,

        /// <summary>
        /// The gpos Duration.
        /// </summary>
        Gpos,

        /// <summary>
        /// The LogOnScripts Duration.
        /// </summary>
        LogOnScripts,

        /// <summary>
        /// The ProfileLoad Duration.
        /// </summary>
        ProfileLoad,

        /// <summary>
        /// The Interactive Session Duration.
        /// </summary>
        Interactive,
        Gpo,
        LogonScripts,
        BrokerAssignment,
        VmStart,
        Session,
        VM,
        LogOnScript,
        LogonWorkflow,
        Broker,
        HDX,
        Authenticaion,
        GPO,
        LogonScript,
        Overall,
        LogonTransition,
        EndUserDeviceToObrotro,
        BrokerageInfrastructure,
        WindowsBoot,
        HdxConnection,
        AuthenticationInteraction,
        GroupPolicyApplication,
        WindowsProfile,
        BrokerLogOn,
        UserProfileSelection,
        GroupPolicy,
        ExecutingShell,
        LogOnDuration,
        BrokeringDuration,
        VMStartDuration,
        HdxConnectionDuration,
        AuthenticationDuration,
        GpoApplicationDuration,
        LogonScriptsDuration,
        ProfileLoadDuration,
        InteractiveDuration,
        LogonStep,
        HDXDuration,
        GPO_Duration,
        LogonScriptDuration,
        PreSessionBrokering,
        StartToEnumeration,
        BrokerCreateDelay,
        Pluginprep,
        InteractiveSessionStartup,
    }
}
