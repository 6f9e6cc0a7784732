namespace Obrotro.MetaInstaller
{
    using System.CodeDom.Compiler;

    [GeneratedCode("FeatureTableGenerator", "1.0.0.0")]
    internal class FeatureToggle : IFeatureToggle
    {
        public bool CatalogTags
        {
            get
            {
                return true;
            }
        }

        public bool SessionRecordingControl
        {
            get
            {
                return true;
            }
        }

        public bool AzureClassicPlugin
        {
            get
            {
                return true;
            }
        }

        public bool AzureClassicPluginDisabled
        {
            get
            {
                return false;
            }
        }

        public bool CloudPlatformPluginDisabled
        {
            get
            {
                return false;
            }
        }

        public bool AzureRMPlugin
        {
            get
            {
                return true;
            }
        }

        public bool AzureRmPluginOnly
        {
            get
            {
                return false;
            }
        }

        public bool HideHybridUseBenefit
        {
            get
            {
                return false;
            }
        }

        public bool ShowDetailedProvisioningErrorMessage
        {
            get
            {
                return true;
            }
        }

        public bool HideCreateConnectionToolsOption
        {
            get
            {
                return false;
            }
        }

        public bool HideAzureRMWriteBackCache
        {
            get
            {
                return false;
            }
        }

        public bool HidePhysicalMachines
        {
            get
            {
                return false;
            }
        }

        public bool HidePVS
        {
            get
            {
                return false;
            }
        }

        public bool HideExistingMachinesPrepared
        {
            get
            {
                return false;
            }
        }

        public bool HideAzureChina
        {
            get
            {
                return false;
            }
        }

        public bool AzureUsGovernment
        {
            get
            {
                return true;
            }
        }

        public bool AzureGermany
        {
            get
            {
                return true;
            }
        }

        public bool AppDisk
        {
            get
            {
                return true;
            }
        }

        public bool BriveTor
        {
            get
            {
                return true;
            }
        }

        public bool DesktopExperiencePooledVDI
        {
            get
            {
                return true;
            }
        }

        public bool CustomRole
        {
            get
            {
                return true;
            }
        }

        public bool ConfigurationLogging
        {
            get
            {
                return true;
            }
        }

        public bool SingleUserMode
        {
            get
            {
                return true;
            }
        }

        public bool MultiSessionDesktops
        {
            get
            {
                return true;
            }
        }

        public bool SingleSessionDesktops
        {
            get
            {
                return true;
            }
        }

        public bool MultiSessionApplications
        {
            get
            {
                return true;
            }
        }

        public bool SingleSessionApplications
        {
            get
            {
                return true;
            }
        }

        public bool HistoricalMonitorData
        {
            get
            {
                return true;
            }
        }

        public bool OneMonthMonitorDataRetention
        {
            get
            {
                return true;
            }
        }

        public bool CloudHostedMachines
        {
            get
            {
                return true;
            }
        }

        public bool HdxInsightIntegration
        {
            get
            {
                return true;
            }
        }

        public bool RemotePC
        {
            get
            {
                return true;
            }
        }

        public bool ProfileManagement
        {
            get
            {
                return true;
            }
        }

        public bool ApplicationMonitorData
        {
            get
            {
                return true;
            }
        }

        public bool DesktopUsage
        {
            get
            {
                return true;
            }
        }

        public bool SCOMNotifications
        {
            get
            {
                return true;
            }
        }

        public bool ProactiveNotifications
        {
            get
            {
                return true;
            }
        }

        public bool MultiGeo
        {
            get
            {
                return true;
            }
        }

        public bool ProactiveNotificationsV2
        {
            get
            {
                return true;
            }
        }

        public bool ResourceUtilization
        {
            get
            {
                return true;
            }
        }

        public bool GpuMonitoring
        {
            get
            {
                return true;
            }
        }

        public bool ApplicationDashboard
        {
            get
            {
                return true;
            }
        }

        public bool JSTrends2
        {
            get
            {
                return true;
            }
        }

        public bool FilterCsvExport
        {
            get
            {
                return true;
            }
        }

        public bool GPOLogonDurationBreakdown
        {
            get
            {
                return true;
            }
        }

        public bool ApplicationProbing
        {
            get
            {
                return true;
            }
        }

        public bool DesktopProbing
        {
            get
            {
                return true;
            }
        }

        public bool interactivesessionbreakdown
        {
            get
            {
                return true;
            }
        }

        public bool ProfileLoadBreakdown
        {
            get
            {
                return true;
            }
        }

        public bool HypervisorHealth
        {
            get
            {
                return true;
            }
        }

        public bool AutoReconnectBreakdown
        {
            get
            {
                return true;
            }
        }

        public bool StartupMetrics
        {
            get
            {
                return true;
            }
        }

        public bool LinuxVDAShadowing
        {
            get
            {
                return true;
            }
        }

        public bool LogOnPerformanceV2
        {
            get
            {
                return true;
            }
        }

        public bool LocalHostCache
        {
            get
            {
                return true;
            }
        }

        public bool LSErrorsPoi
        {
            get
            {
                return true;
            }
        }

        public bool CheckSiteStateBeforeUpgradePoi
        {
            get
            {
                return true;
            }
        }

        public bool AppDisksOnSCVMM
        {
            get
            {
                return true;
            }
        }

        public bool StorageOptimization
        {
            get
            {
                return true;
            }
        }

        public bool AppVDualAdmin
        {
            get
            {
                return true;
            }
        }

        public bool AppVSingleAdmin
        {
            get
            {
                return true;
            }
        }

        public bool AppVSingleAdminIsolationGroups
        {
            get
            {
                return true;
            }
        }

        public bool AppVSingleAdminShortcutEnumeration
        {
            get
            {
                return true;
            }
        }

        public bool ApplicationGroups
        {
            get
            {
                return true;
            }
        }

        public bool ManagedAnonymous
        {
            get
            {
                return true;
            }
        }

        public bool LicenseConcurrency
        {
            get
            {
                return true;
            }
        }

        public bool ZonePreferenceFeature
        {
            get
            {
                return true;
            }
        }

        public bool MachineConsoleAccess
        {
            get
            {
                return true;
            }
        }

        public bool CloudWebStudio
        {
            get
            {
                return true;
            }
        }

        public bool PureWebStudio
        {
            get
            {
                return true;
            }
        }

        public bool WebStudio
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioAuthAndDelegatedAdmin
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryCenterNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioSearchNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioMachineCatalogsNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioApplicationsNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioPoliciesNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioLoggingNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioConfigurationNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioAdministratorsNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioControllersNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioHostingNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioLicensingNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioStoreFrontNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioAppVPublishingNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioZonesNode
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsWizard
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsWizardPhase2
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsWizardPhase3
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsWizardPhase4
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioDeliveryGroupsWizardEdit
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioSearchWizard
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioSearchWizardPhase2
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioMachineCatalogsWizard
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioMachineCatalogsWizardPhase2
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioMachineCatalogsWizardPhase3
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioMachineCatalogsWizardPhase4
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioApplicationWizardPhase1
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioApplicationWizardPhase2
        {
            get
            {
                return false;
            }
        }

        public bool WebStudioApplicationWizardPhase3
        {
            get
            {
                return false;
            }
        }

        public bool DesktopStudioSplunk
        {
            get
            {
                return false;
            }
        }

        public bool SkywayOrchestrationAPI
        {
            get
            {
                return false;
            }
        }

        public bool WebsocketsDirectCbp
        {
            get
            {
                return false;
            }
        }

        public bool PublishedContent
        {
            get
            {
                return true;
            }
        }

        public bool RegistrationErrors
        {
            get
            {
                return true;
            }
        }

        public bool RestrictToTag
        {
            get
            {
                return true;
            }
        }

        public bool MultiGeoWithConnectors
        {
            get
            {
                return false;
            }
        }

        public bool DedicatedFullDiskClone
        {
            get
            {
                return true;
            }
        }

        public bool UnconfiguredMachinesLog
        {
            get
            {
                return true;
            }
        }

        public bool CloudProvisioningOptimizations
        {
            get
            {
                return true;
            }
        }

        public bool FastRegistration
        {
            get
            {
                return true;
            }
        }

        public bool CombinedProvisioningAndPowerManagement
        {
            get
            {
                return true;
            }
        }

        public bool UserNotifyLogonComplete
        {
            get
            {
                return true;
            }
        }

        public bool SingleAppPerSession
        {
            get
            {
                return true;
            }
        }

        public bool CustomReporting
        {
            get
            {
                return true;
            }
        }

        public bool AppCentricTroubleshooting
        {
            get
            {
                return true;
            }
        }

        public bool RegistrationWebhook
        {
            get
            {
                return false;
            }
        }

        public bool ApplicationLaunchFailureTracking
        {
            get
            {
                return true;
            }
        }

        public bool MultiTypeLicensing
        {
            get
            {
                return true;
            }
        }

        public bool SendLicensingEventToEventHub
        {
            get
            {
                return true;
            }
        }

        public bool DiskUtilization
        {
            get
            {
                return true;
            }
        }

        public bool XmlTrustFromHeaderToken
        {
            get
            {
                return true;
            }
        }

        public bool XmlIDCredentialsWithPassword
        {
            get
            {
                return false;
            }
        }

        public bool DelegatedXmlTrust
        {
            get
            {
                return true;
            }
        }

        public bool ManagedDiskPreview
        {
            get
            {
                return false;
            }
        }

        public bool SyncZonesToResourceLocations
        {
            get
            {
                return true;
            }
        }

        public bool CustomAzureResourceGroups
        {
            get
            {
                return true;
            }
        }

        public bool AzureManagedDisks
        {
            get
            {
                return true;
            }
        }

        public bool odatav4webapi
        {
            get
            {
                return true;
            }
        }

        public bool XDSecurityAnalyticsActions
        {
            get
            {
                return true;
            }
        }

        public bool FmaDelegatedAdminInTheCloud
        {
            get
            {
                return true;
            }
        }

        public bool FmaDaCustomRoles
        {
            get
            {
                return true;
            }
        }

        public bool directorcloudalerts
        {
            get
            {
                return true;
            }
        }

        public bool RDSLicenseCheck
        {
            get
            {
                return true;
            }
        }

        public bool AzureVMAsMasterImage
        {
            get
            {
                return false;
            }
        }

        public bool ConfigurationLoggingCloud
        {
            get
            {
                return false;
            }
        }

        public bool RendezvousConnection
        {
            get
            {
                return false;
            }
        }

        public bool UserNotify2
        {
            get
            {
                return false;
            }
        }

        public bool PurgeBrokerNameCache
        {
            get
            {
                return false;
            }
        }

        public bool LocalAppLaunch
        {
            get
            {
                return true;
            }
        }

        public bool ServerCoreSupport
        {
            get
            {
                return true;
            }
        }

        public bool GcpPluginEnabled
        {
            get
            {
                return true;
            }
        }

        public bool GcpResourceCreationEnabled
        {
            get
            {
                return true;
            }
        }

        public bool HCLOverWebSockets
        {
            get
            {
                return true;
            }
        }

        public bool RemoveCloudLibraryUserManagementRestriction
        {
            get
            {
                return true;
            }
        }

        public bool appinstancespervdalimit
        {
            get
            {
                return true;
            }
        }

        public bool MCSCatalogExport
        {
            get
            {
                return true;
            }
        }

        public bool MCSTrustServiceAccounts
        {
            get
            {
                return true;
            }
        }

        public bool MCSNonDomainJoinedMachines
        {
            get
            {
                return true;
            }
        }

        public bool machineconsolidation
        {
            get
            {
                return true;
            }
        }

        public bool performanceanalytics
        {
            get
            {
                return true;
            }
        }

        public bool opdataingestion
        {
            get
            {
                return true;
            }
        }

        public bool appopdataingestion
        {
            get
            {
                return true;
            }
        }

        public bool uxvdapayloaddataingestion
        {
            get
            {
                return true;
            }
        }

        public bool infrastructureanalytics
        {
            get
            {
                return true;
            }
        }

        public bool rdsautoscaling
        {
            get
            {
                return false;
            }
        }

        public bool RDSLicensingHealthDirector
        {
            get
            {
                return true;
            }
        }

        public bool MultipleRebootSchedule
        {
            get
            {
                return true;
            }
        }

        public bool CVADCSPSupport
        {
            get
            {
                return false;
            }
        }

        public bool AppProtection
        {
            get
            {
                return false;
            }
        }

        public bool Win10EvdRegistration
        {
            get
            {
                return false;
            }
        }

        public bool XmlTrustFromServiceKey
        {
            get
            {
                return true;
            }
        }

        public bool McsPushImageInformationToBroker
        {
            get
            {
                return true;
            }
        }

        public bool UniversalClaims
        {
            get
            {
                return true;
            }
        }

        public bool UniversalClaimsSync
        {
            get
            {
                return true;
            }
        }

        public bool McsSplunkLoggingEnabled
        {
            get
            {
                return true;
            }
        }

        public bool HclSplunkLoggingEnabled
        {
            get
            {
                return true;
            }
        }
    }
}
