namespace Obrotro.Fma.Sdk.ServiceCommon
{
    using System.Collections.Concurrent;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Security.Principal;
    using Obrotro.Diagnostics.Tracing;
    using Registry;
    using Utilities;
    using VirtualSiteProvider;
    using Utilities.Service;
    using IInterServiceManager = InterServiceManager.IInterServiceManager;

    /// <summary>
    /// DesiredSiteState - the state a virtual site is requested to be in
    /// </summary>
    internal enum DesiredSiteState
    {
        /// <summary>
        /// The order is significant: Inactive = 0 and Active = 1 are reused as the values of
        /// CurrentSiteState and, through that, of VirtualSiteManagerState.
        /// </summary>
        Inactive,
        Active
    }

    /// <summary>
    /// CurrentSiteState - Keep track of each Virtual Site current state
    /// </summary>
    public enum CurrentSiteState
    {
        /// <summary>
        /// Inactive - Site objects (de)initialized - SiteServices may be running
        /// </summary>
        Inactive   = (int)DesiredSiteState.Inactive,
        /// <summary>
        /// Active - Site objects initialized - SiteServices running
        /// </summary>
        Active     = (int)DesiredSiteState.Active,
        /// <summary>
        /// SiteServices are stopping
        /// Site objects are still active, but will stop soon.
        /// </summary>
        SiteServicesStopping,
        /// <summary>
        /// Site Services are stopped
        /// Site objects are still active, but are no longer used
        /// </summary>
        SiteServicesStopped,
        /// <summary>
        /// Service is stopping; perform orderly shutdown of site objects
        /// </summary>
        Stopping
    }

    /// <summary>
    /// VirtualSiteManagerStates - keep track of the singleton itself
    /// </summary>
    public enum VirtualSiteManagerState
    {
        /// <summary>
        /// VirtualSiteManager is shutting down
        /// </summary>
        ClosingDown = (int)CurrentSiteState.Stopping,
        /// <summary>
        /// VirtualSiteManager is uninitialized
        /// </summary>
        Uninitialized = (int)CurrentSiteState.Inactive,
        /// <summary>
        /// VirtualSiteManager is initialized
        /// </summary>
        Initialized = (int)CurrentSiteState.Active,
        /// <summary>
        /// VirtualSiteManager is created on a single virtual site
        /// instance (in Multi tenant)
        /// </summary>
        SingleVirtualSite = 2,
        /// <summary>
        /// VirtualSiteManager is created across multiple virtual sites
        /// (single-tenant)
        /// </summary>
        MultipleVirtualSites = 3
    }

    /// <summary>
    /// FMA VirtualSiteManager modes of operation
    /// </summary>
    public enum VirtualSiteManagerMode
    {
        /// <summary>
        /// None means there is no virtual site manager. It is the default mode until virtual site type is set to one of single/multi tenant.
        /// </summary>
        None = 0,
        
        /// <summary>
        /// Each instance of FMA is created for a specific site and cannot be changed until the instance gets shutdown.
        /// </summary>
        SingleTenant = 1,

        /// <summary>
        /// Support upto max of "SubscriptionMonitor.LatestSubsMonitorEwt.SitesPerAgent.Count" to be hosted in a single
        /// instance of FMA
        /// </summary>
        MultiTenant = 2,

        Single = SingleTenant,

        Multi = MultiTenant,
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.ServiceRegistration
{
    using InterServiceManager.Types;

    /// <summary>
    /// Status indicates whether an operation succeeded, or set of operations (create, update, delete, create or update) fulfilled
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Unknown indicates that the operation may be in progress or a fallback status indicator
        /// </summary>
        Unknown,
        
        /// <summary>
        /// AlreadExists indicates that an operation returned a duplicate status result
        /// </summary>
        AlreadyExists,
        
        /// <summary>
        /// Failed indicates that an operation completed with a failure status result
        /// </summary>
        Failed,
        
        /// <summary>
        /// Success indicate that an operation completed successfully
        /// </summary>
        Success,
        
        /// <summary>
        /// Unavailable indicates an operation where a valid status returned from an enhanced client is unreachable
        /// </summary>
        Unavailable,
        
        /// <summary>
        /// Disabled - the operation is disabled, e.g, registration backend feature toggle is turned off.
        /// </summary>
        Disabled,

        /// <summary>
        /// Failure indicates that the operation failed
        /// </summary>
        Failure
    }
}

namespace Obrotro.Fma.Sdk.ServiceCommon.Settings
{
    using VirtualSiteProvider;

    public static class ServiceRegistryConstants
    {
        /// <summary>
        /// ServiceRegistration reads the feature toggle from this key under HKLM when no registry
        /// settings are configured.
        /// </summary>
        public const string ConfigKey = "SOFTWARE\\Obrotro\\Config";

        /// <summary>
        /// A DWORD value under ConfigKey, where 1 enables the feature. A missing value counts as 0,
        /// which is disabled.
        /// </summary>
        public const string FmaServiceRegistrationFeatureValue = "FmaServiceRegistration";

        public const string ServiceRegistrationKey = "SOFTWARE\\Obrotro\\Config\\ServiceRegistry";

        public const string ServiceDiscoveryKey = "SOFTWARE\\Obrotro\\Config\\ServiceDiscovery";

        public const string ConnectionString = "ConnectionString";

        public const string RegistryStoreNameValue = "StoreName";

        public const string RegistryUrlValue = "Url";

        public const string RegistryDiscoveryUrlsValue = "URLs";

        public const string TtlInMinutesValue = "TtlInMinutes";

        public const string Anonymous = "Anonymous";

        /// <summary>
        /// With 5 minutes, the heartbeat period works out to 270 seconds, because 30 seconds are
        /// reserved for retries.
        /// </summary>
        public const int DefaultTtlInMinutesValue = 5;

        public const string ServiceKeyValue = "PrivateKey";

        public const string ServiceNameValue = "ServiceName";

        public const string InstanceIdValue = "InstanceId";

        public const string CustomerIdValue = "TenantId";
    }

    /// <summary>
    /// Each Env constant names an environment variable that pairs with a registry value name of
    /// similar meaning, for example VirtualSiteManagerMode and VIRTUAL_SITE_MGR_MODE.
    /// </summary>
    internal static class SettingsConstants
    {
        internal const string VirtualSiteProviderTypeName = "VirtualSiteProviderType";
        internal const string VirtualSiteProviderTypeEnv = "VIRTUAL_SITE_PROVIDER";
        internal const string AllowSiteAutoEnrollment = "AllowSiteAutoEnrollment";
        internal const string AllowSiteAutoEnrollmentEnv = "SITE_AUTO_ENROLLED";
        internal const string VirtualSiteManagerMode = "VirtualSiteManagerMode";
        internal const string VirtualSiteManagerModeEnv = "VIRTUAL_SITE_MGR_MODE";
        internal const string DataStoreSettingsEnv = "DATA_STORE_SETTINGS";
        internal const string IdentityProviderEnv = "IDENTITY_PROVIDER";
        internal const string IdentityProvider = "IdentityProvider";
        internal const string IdentitySettingsProviderEnv = "IDENTITY_SETTINGS_PROVIDER";
        internal const string IdentitySettingsProvider = "IdentitySettingsProvider";
        internal const string ImsTypeEnv = "ISM_TYPE";
        internal const string Port = "PORT";
        internal const string HostMappedPort = "HOST_MAPPED_PORT";
        internal const string HostAddress = "HOST_ADDRESS";

        internal const string ServicePoolIdValue = "ServicePoolId";

        internal const string ObrotroCloudTrustSettingEnv = "OBROTRO_CLOUD_TRUST_SETTINGS";
        internal const string VirtualSiteSettingsEnv = "VIRTUAL_SITE_SETTINGS";
        internal const string ServiceRegistrySettingEnv = "SERVICE_REGISTRY_SETTINGS";
        internal const string ServiceDiscoverySettingEnv = "SERVICE_DISCOVERY_SETTINGS";
        internal const string IdentityRegistryKey = @"SOFTWARE\Obrotro\Identity\Cws";
        
        /// <summary>
        /// This key holds the same path as ServiceRegistryConstants.ConfigKey and
        /// DataStoreConstants.ConfigKey, so the three must be changed together.
        /// </summary>
        internal const string ConfigKey = @"SOFTWARE\Obrotro\Config";
        internal const string RoutingTemplateUriValue = "RoutingTemplateUri";

        internal const string CustomerElement = @"/[customer]";
    }
    
    /// <summary>
    /// Contains constants related to data store settings
    /// </summary>
    public static class DataStoreConstants
    {
        public const string ConfigKey = "SOFTWARE\\Obrotro\\Config";

        public const string DatastoreUriValue = "DatastoreUri";

        public const string DatastoreControlPlaneId = "DatastoreControlPlaneId";
    }
}
