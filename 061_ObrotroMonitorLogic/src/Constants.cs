using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Obrotro.Fma.CommandQueues;
using Obrotro.Fma.Sdk.ServiceCore;
using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
using Obrotro.Fma.Sdk.ServiceCore.KeySharing;
using Obrotro.Fma.Sdk.Utilities.Service;
using Obrotro.Monitor.DataModel;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Monitor Service constants
    /// </summary>
    public sealed class Constants : Obrotro.Fma.Sdk.ServiceCore.IConstants, Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets.IConstants, Obrotro.Fma.Sdk.ServiceCore.KeySharing.IConstants
    {
        /// <summary>
        /// The key text is the name the database feature is registered under, so renaming it
        /// changes the feature lookup in DatabaseFeatures.
        /// </summary>
        private const string ArthurKey = "RalveVan 7.6 Functionality";
        public const string FeatureToggleKey = "Feature Toggle functionality";

        // Cdf Module names
        public const string CdfModuleGuid = "9159E0D4-7273-394D-3C0E-8E8D932C70ED";
        /// <summary>
        /// Each module name pairs with the GUID above it; change the two together or trace output
        /// will not match its module.
        /// </summary>
        public const string CdfModuleName = "MonitorLog";
        public const string CdfFilteringModuleGuid = "76220286-38DC-947A-C215-78B191DFE670";
        public const string CdfFilteringModuleName = "MonitorFiltering";
        public const string CdfLoggingModuleGuid = "E09E0BE7-886F-2CB2-5C73-F472AD5E0478";
        public const string CdfLoggingModuleName = "MonitorLogging";
        public const string CdfDalModuleGuid = "AD99086B-C549-1F6A-94EC-F7F620D840A0";
        public const string CdfDalModuleName = "MonitorDAL";
        public const string CdfInterServiceModuleGuid = "AE5B1747-E530-0A91-CD87-19DDC12A6187";
        public const string CdfInterServiceModuleName = "MonitorInterService";

        // Database Feature GUID
        /// <summary>
        /// Database Feature GUID - Show Arthur1 LTSR Functionality in Monitor Service
        /// </summary>
        public static readonly Guid ArthurGuid = new Guid("{98DE9525-44E2-44FA-B8B7-77C2D90E9771}");

        /// <summary>
        /// Database Feature GUID - Feature toggle to manage feature/UI changes.
        /// </summary>
        public static readonly Guid FeatureToggleGuid = new Guid("1FE3465A-1D54-4912-BC7C-F1A455F280F9");

        // Operation Names (Used by Health Services)
        /// <summary>
        /// OperationName to reference GetDesktopGroupOperation 
        /// </summary>
        public static readonly string GetDesktopGroupOperationName = "GetDesktopGroup";
        /// <summary>
        /// OperationName to reference GetCatalogOperationName 
        /// </summary>
        public static readonly string GetCatalogOperationName = "GetCatalog";
        /// <summary>
        /// OperationName to reference GetControllerOperationName 
        /// </summary>
        public static readonly string GetControllerOperationName = "GetController";

        /// <summary>
        /// Matches the Name of the "Site" schema definition set in the constructor.
        /// </summary>
        public static readonly string GetSchemaDefinitionName = "Monitor";

        /// <summary>
        /// OperationName to reference DismissAlert 
        /// </summary>
        public static readonly string DismissAlertOperationName = "DismissAlert";

        /// <summary>
        /// Supported minimum monitor peer api version
        /// </summary>
        public static readonly int MonitorPeerApiMinVersion = 1;

        /// <summary>
        /// Supported maximum monitor peer api version
        /// </summary>
        public static readonly int MonitorPeerApiMaxVersion = 1;

        /// <summary>
        /// The name of the service registration with service record manager
        /// </summary>
        public static readonly string MonitorPeerApiServiceType = "MonitorConfig";
        /// <summary>
        /// Create the constant object
        /// </summary>
        public Constants()
        {
            // Certain key interfaces are useful to know about, and assist users with creating their own dispatchers, so they're loaded into a dictionary.
            this.WcfEndpoints = new Dictionary<Type, string>();
            // Each interface maps to an endpoint name; a type can be listed only once because
            // assigning by indexer again replaces the earlier name.
            this.WcfEndpoints[typeof(IMonitor)] = "SDK";
            this.WcfEndpoints[typeof(Obrotro.EnvTest.Interfaces.IEnvTestApi)] = "EnvironmentTest";
            // Uses the shared service type constant so the endpoint name and the service record
            // registration cannot drift apart.
            this.WcfEndpoints[typeof(IMonitorPeerApi)] = MonitorPeerApiServiceType;
            this.WcfEndpoints[typeof(Obrotro.Fma.CommandQueues.ICommand)] = "Command";
            this.WcfEndpoints[typeof(IMonitorData)] = "OData";
            this.WcfEndpoints[typeof(IMonitorInterServiceData)] = "ODataSDK";
            this.WcfEndpoints[typeof(IPeerKeyDistributionApi)] = "Peer";

            // Read in the version number of the current file
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            // Version parsing throws if the file version is missing or not in dotted numeric form,
            // which would fail construction of the whole constants object.
            ServiceVersion = new Version(versionInfo.FileVersion);

            // Schemas
            this.SchemaDefinitions = new Dictionary<string, ISchemaDefinition>(StringComparer.OrdinalIgnoreCase);
            // Keys are matched ignoring case, so "site" and "Site" reach the same entry;
            // SiteSchemaName depends on this key existing.
            this.SchemaDefinitions["Site"] = new SchemaDefinition { Name = "Monitor", Version = new Version("7.24.0.0") };
            // Schema versions are parsed from text and must stay in valid four-part form, for
            // example 7.24.8000.0.
            this.SchemaDefinitions["Monitor"] = new SchemaDefinition { Name = "MonitorData", Version = new Version("7.24.8000.0") };

            // Features - for Monitor, all features are available (e.g. there is no graceful degradation for some feature.)
            this.SdkSchemaFeatures = new[]
                                     {
                                         "AppsAndDesktops",
                                         "Configuration",
                                         "Monitoring",
                                         "Overview",
                                         "Administrator",
                                         "Quickstart"
                                     };

            // Upgrade Info
            this.UpgradeInfo = new ServiceUpgradeInfo
            {
                // Specify the executables that previously implemented this service.
                PreviousExeNames = new List<String> { }
            };
        }

        /// <summary>
        /// Version of the Monitor Service Binary
        /// </summary>
        public Version ServiceVersion { get; private set; }

        /// <summary>
        /// Monitor Service Registry name
        /// </summary>
        public string ServiceRegistryName
        {
            get { return "ObrotroMonitor"; }
        }

        /// <summary>
        /// Monitor Service Instance name
        /// </summary>
        public string ServiceInstanceName
        {
            get { return "Monitor"; }
        }

        /// <summary>
        /// Monitor Service Display Name
        /// </summary>
        public string ServiceDisplayName
        {
            get { return "Obrotro Monitor Service"; }
        }

        /// <summary>
        /// Gets service type of the Monitor Service
        /// </summary>
        public string ServiceType
        {
            get { return "Monitor"; }
        }

        /// <summary>
        /// List of supported Wcf Endpoints provided by the Monitor Service
        /// </summary>
        public IDictionary<Type, string> WcfEndpoints { get; private set; }

        /// <summary>
        /// List of supported versions for Monitor Service
        /// </summary>
        public IDictionary<string, ISchemaDefinition> SchemaDefinitions { get; private set; }

        /// <summary>
        /// Schema name for Site Schema
        /// </summary>
        public string SiteSchemaName
        {
            // Throws KeyNotFoundException if the "Site" entry is removed from SchemaDefinitions.
            get { return this.SchemaDefinitions["Site"].Name; }
        }

        /// <summary>
        /// List of supported features for SDK Schema
        /// </summary>
        public ICollection<string> SdkSchemaFeatures { get; private set; }

        /// <summary>
        /// DB scripts location 
        /// </summary>
        public string DBUpgradeScriptsFolder
        {
            get { return "UpdateScripts"; }
        }

        /// <summary>
        /// Provides the name of the target product that this service provides
        /// software upgrades for, if applicable. Examples include 7.7 and 7.8LTSR.
        /// 
        /// If this information is not available, simply return the service name.
        /// </summary>
        public string TargetService
        {
            get { return "Monitor"; }
        }

        /// <summary>
        /// Provide dictionary of Features to be consumed by this service in Monitor db
        /// </summary>
        public IDictionary<string, Guid> DatabaseFeatures
        {
            get
            {
                // A new dictionary is built on every read, so callers that change it do not affect
                // later reads.
                return new Dictionary<string, Guid>
                    {
                        {ArthurKey, ArthurGuid},
                        {FeatureToggleKey, FeatureToggleGuid}
                    };
            }
        }

        /// <summary>
        /// Database Features that are mandatory to be on
        /// </summary>
        public ICollection<Guid> MandatoryDatabaseFeatures
        {
            get
            {
                // ArthurGuid must also appear in DatabaseFeatures, since this list holds GUIDs and
                // not names.
                return new List<Guid>
                    {
                        { ArthurGuid }
                    };
            }
        }

        /// <summary>
        /// Database Features that are optional
        /// </summary>
        public ICollection<Guid> OptionalDatabaseFeatures
        {
            get
            {
                // Every GUID here should also be a value in DatabaseFeatures so the optional
                // feature has a registered name.
                return new List<Guid>
                    {
                        { FeatureToggleGuid }
                    };
            }
        }

        /// <summary>
        /// Gets upgrade information for this service.
        /// </summary>
        public ServiceUpgradeInfo UpgradeInfo { get; private set; }

        /// <summary>
        /// Minimum API version for KeySharing.
        /// </summary>
        public int KeySharingApiMinVersion { get { return 1; } }

        /// <summary>
        /// Maximum API version for KeySharing.
        /// </summary>
        public int KeySharingApiMaxVersion { get { return 1; } }
    }
}
