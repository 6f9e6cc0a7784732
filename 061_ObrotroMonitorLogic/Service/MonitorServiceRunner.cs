namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.EventLog;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Logic;

    /// <summary>
    /// The Monitor Windows service: FMA's service runner over MonitorService, with the singletons that the FMA SDK
    /// and the Monitor parts read through TypeResolver.
    /// </summary>
    public sealed class MonitorServiceRunner : ServiceRunner<MonitorService>
    {
        public const string EventSource = "Obrotro Monitor Service";

        public MonitorServiceRunner()
        {
            ServiceName = new Constants().ServiceRegistryName;
        }

        /// <summary>Registers the service's constants, settings, events, logs and logic; runs before any FMA class is built.</summary>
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

            var logic = new MonitorLogic();
            TypeResolver<IServiceCoreLogic>.Instance = logic;
            TypeResolver<ICommonCmdletsLogic>.Instance = logic;
        }
    }
}
