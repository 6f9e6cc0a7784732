namespace Obrotro.Monitor.Service
{
    using System;
    using System.Configuration;
    using Obrotro.ConfigurationLogging.Client;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.EventLog;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.InterServiceManager.Types;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// The Monitor Windows service: FMA's service runner over MonitorService, with the singletons that the FMA SDK
    /// and the Monitor parts read through TypeResolver: among them the Inter-Service Manager and the Delegated Admin
    /// provider over it.
    /// </summary>
    public sealed class MonitorServiceRunner : ServiceRunner<MonitorService>
    {
        public const string EventSource = "Obrotro Monitor Service";

        public MonitorServiceRunner()
        {
            ServiceName = new Constants().ServiceRegistryName;
        }

        /// <summary>Registers the service's constants, settings, events, logs, logic, ISM and permission checks; runs before any FMA class is built.</summary>
        public static void RegisterServices()
        {
            TypeResolver<ITimerFactory2>.Instance = new Win32TimerFactory();
            var constants = new Constants();
            TypeResolver<Fma.Sdk.ServiceCore.IConstants>.Instance = constants;
            TypeResolver<Fma.Sdk.ServiceCore.CommonCmdlets.IConstants>.Instance = constants;
            TypeResolver<Fma.Sdk.ServiceCore.IRegistry>.Instance = new MonitorSettings();
            TypeResolver<Fma.Sdk.ServiceCore.CommonCmdlets.IRegistry>.Instance = new DBConnectionSettings();

            var eventRegistry = new EventLogSettings().GetRegistry();
            InitializeEventLogging(null, eventRegistry, EventSource);
            TypeResolver<IMonitorEvents>.Instance = new MonitorEvents(eventRegistry, null);
            InitializeCdfTracing(new InfrastructureLogSourceFactory().BuildFmaLog(), null, null, null, null, null);
            InitializeActiveDirectory();

            TypeResolver<IConfigurationLoggingProvider>.Instance = new ConfigurationLoggingProvider(TypeResolver<ILoggerStore>.Instance.ConfigLogging);
            var logic = new MonitorLogic();
            TypeResolver<IServiceCoreLogic>.Instance = logic;
            TypeResolver<ICommonCmdletsLogic>.Instance = logic;

            // The Inter-Service Manager finds the other services through the Configuration Service of the settings, as
            // the machine of the settings' SID (no directory answers here); permissions are checked with the Delegated
            // Admin service, the Broker and the feature checks asked through it.
            var ismLog = TypeResolver<ILoggerStore>.Instance.Ism;
            var ism = IsmFactory.Create(ismLog, ConfigurationManager.AppSettings["ComputerSid"], Guid.Empty);
            var serviceGroupUid = new Guid(ConfigurationManager.AppSettings["ServiceGroupUid"]);
            IsmFactory.Initialize(ism, serviceGroupUid, new[] { new ServiceInstance { Address = ConfigurationManager.AppSettings["ConfigurationServiceAddress"], ServiceGroupUid = serviceGroupUid } });
            TypeResolver<IInterServiceManager>.Instance = ism;
            TypeResolver<IDelegatedAdminProvider>.Instance = new DelegatedAdminProvider(constants.ServiceType, logic, ism, ismLog);
            BrokerClient.Init(ism);
            FeatureCheck.InitializeInterServiceManager(ism, logic);
        }
    }
}
