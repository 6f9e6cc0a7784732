namespace Obrotro.Fenvavel.BrokerAgent
{

    /// <summary>
    /// This enum determines the DDC registration strategy for the WorkerAgent and ListOfDDCsProvider.
    /// It is stored in registry value "Site\WorkerAgentFarmDiscovery". If the registry value does not
    /// exist then the default AutofindFarmDiscovery is assumed.
    /// </summary>
    public enum FarmDiscoveryMethod
    {
        /// <summary>
        /// Indicates that there is no DDC discovery mechanism operating. This means the only DDC's with
        /// which VDA is registered are those dynamically received as COM Anycast commands from DDC's.
        /// If this value is in the registry then the WorkerAgent will omit launching the ListOFDDCsProvider exe.
        /// </summary>
        NoDiscovery = 0,

        /// <summary>
        /// Indicates that the more advanced AD-OU DDC discovery mechanism in which VDA subscribes to a particular
        /// AD OU should be used. If this value is in the registry then the ListOFDDCsProvider exe will query the
        /// subscribed AD OU for DDC details. This value represents the default DDC discovery mechanism.
        /// </summary>
        OuBaseFarm = 1,

        /// <summary>
        /// Indicates the discovery strategy is based upon partial Registry settings. If this value is in the registry then the
        /// ListOFDDCsProvider will exe query the HKLM\Software\Policies\Obrotro\ControllerRegistration\DDCList registry key
        /// for DDC fqdn values with corresponding port and SID values.
        /// 
        /// This strategy removes the time and forest constraint of a OuBaseFarm strategy but is a more labour intensive
        /// config task because VDA needs local ADMIN privileges to do a partial registry update.
        /// </summary>
        RegistryBasedFarm = 2,

        /// <summary>
        /// Indicates the discovery strategy is based upon a complete set of DDC sids obtained from AD. This configuration
        /// works when its not possible to get the configured OU-SID from the local forest. The OU-SID runs into issues 
        /// operating across a trust boundary.
        /// </summary>
        AutoListOfDDCs = 3,

        /// <summary>
        /// Indicates the discovery strategy is based upon an ini file like the one ListOFDDCs finder creates. We need this
        /// for non-domain joined VDAs.
        /// </summary>
        IniFileListOfDDCs = 4
    }
}
