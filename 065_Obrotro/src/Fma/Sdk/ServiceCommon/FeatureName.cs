namespace Obrotro.Fma.Sdk.ServiceCommon
{
    /// <summary>
    /// Co-relate all new feature released in FMA Site Services with a feature name
    /// Add this feature name for each new microservice here
    /// Names should end with SingleVirtualSite or MultipleVirtualSites depending on
    /// value returned by the FMAService's GetHostingCapabilities method.
    /// </summary>
    public enum FeatureName
    {
        /// <summary>
        /// Each feature comes in a SingleVirtualSite and a MultipleVirtualSites pair, chosen by the
        /// hosting capability reported. Members are numbered by position, so new ones should go at
        /// the end if the values are persisted.
        /// </summary>
        ADIdentitySingleVirtualSite,

        ADIdentityMultipleVirtualSites,

        AnalyticsSingleVirtualSite,

        AnalyticsMultipleVirtualSites,

        AppLibrarySingleVirtualSite,

        AppLibraryMultipleVirtualSites,

        ConfigurationSingleVirtualSite,

        ConfigurationMultipleVirtualSites,
        
        ConfigurationLoggingSingleVirtualSite,

        ConfigurationLoggingMultipleVirtualSites,

        DelegatedAdminSingleVirtualSite,

        DelegatedAdminMultipleVirtualSites,

        EnvTestSingleVirtualSite,

        EnvTestMultipleVirtualSites,
        
        HostSingleVirtualSite,

        HostMultipleVirtualSites,
        
        MachineCreationSingleVirtualSite,

        MachineCreationMultipleVirtualSites,

        MonitorSingleVirtualSite,

        MonitorMultipleVirtualSites,
        
        /// <summary>
        /// Listens to multiple tenants per virtual machine to enable
        /// 1:many peering agents to provider service across sites 
        /// </summary>
        MtFmaSingleVirtualSite,

        MtFmaMultipleVirtualSites,

        OrchestrationSingleVirtualSite,

        OrchestrationMultipleVirtualSites,

        StorefrontSingleVirtualSite,

        StorefrontMultipleVirtualSites,

        TrustSingleVirtualSite,

        TrustMultipleVirtualSites
    }
}
