namespace Obrotro.Monitor.Service
{
    using Obrotro.ConfigurationLogging.Client;
    using Obrotro.Fma.Sdk.DelegatedAdminInterfaces;
    using Obrotro.Fma.Sdk.InterServiceManager;
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.ServiceCore.CommonCmdlets;
    using Obrotro.Fma.Sdk.Utilities;
    using Obrotro.Monitor.InterService;
    using Obrotro.Monitor.Logic;
    using Obrotro.Monitor.Pipeline;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Pipeline.Providers;
    using Obrotro.Monitor.Repository;

    /// <summary>
    /// The Monitor service's core logic for a single site: on Initialize it takes the site-service leases and
    /// builds and starts the pipelines of its configuration's unity section and starts the workers (064's name
    /// resolution and poll workers, 082's data management and cloud workers); Terminate stops them.
    /// </summary>
    public sealed class MonitorLogic : ServiceCoreLogic, IRegistrationStateCheck
    {
        private PipelineManager _pipelines;

        private MonitorDal _dal;

        /// <summary>The Monitor's DAL calls, with FMA's error handling.</summary>
        internal MonitorDalWrapper Dal { get; private set; }

        private MonitorWorker[] _workers;

        public override void Initialize()
        {
            InitializeDataStores();

            // A single-site service holds every lease itself, so each worker that waits for one runs.
            var leases = SiteServicesLeaseStateManager.Instance;
            leases.SetDataSyncLease(true);
            leases.SetGroomingLease(true);
            leases.SetResolutionLease(true);
            leases.SetConsolidationLease(true);
            leases.SetFullDataPollLease(true);
            leases.SetNameResolutionLease(true);
            leases.SetNotificationEngineLease(true);
            leases.SetPredictionLease(true);
            leases.SetOperationalEventLease(true);

            _pipelines = new PipelineManager();
            _pipelines.Setup();
            _pipelines.Start();
            _workers = new MonitorWorker[]
            {
                new AsyncNameResolutionWorker(), new FullPollWorker(), new SyncPollWorker(), new ResolutionPollWorker(),
                new ConsolidationWorker(), new GroomingWorker(), new ReapingWorker(), new ProbeDesktopWorker(), new EventSenderWorker(),
            };
            foreach (var worker in _workers)
            {
                worker.StartWorker();
            }

            TypeResolver<IMonitorEvents>.Instance.RaiseMonitorInitialized();
        }

        public override void Terminate()
        {
            if (_workers != null)
            {
                foreach (var worker in _workers)
                {
                    worker.StopWorker();
                }

                _workers = null;
            }

            if (_pipelines != null)
            {
                _pipelines.Dispose();
                _pipelines = null;
            }

            _dal?.Dispose();
        }

        /// <summary>
        /// FMA's service core over the site's data stores: the Site store's connection string in the registry, the
        /// Monitor store's in the site database. The Monitor repository (DatabaseContext) uses the Monitor store's,
        /// from the start and as it changes.
        /// </summary>
        private void InitializeDataStores()
        {
            var constants = TypeResolver<Fma.Sdk.ServiceCore.IConstants>.Instance;
            _dal = new MonitorDal();
            var wrapper = Dal = new MonitorDalWrapper(_dal);
            var site = new SiteDataStoreConnection(constants.ServiceRegistryName, constants.SchemaDefinitions, new DBConnectionSettings(), wrapper);
            var schemas = new Fma.Sdk.ServiceCore.SchemaProvider(typeof(MonitorLogic).Assembly);
            _dal.Initialize(site, schemas);
            InitializeServiceCore(site, schemas, wrapper, wrapper, TypeResolver<IInterServiceManager>.Instance, TypeResolver<IDelegatedAdminProvider>.Instance, TypeResolver<IConfigurationLoggingProvider>.Instance);

            var monitorStore = site.Connections["Monitor"];
            monitorStore.ConnectionChanged += (sender, e) => DatabaseContext.ConnectionString = monitorStore.ConnectionString;
            DatabaseContext.ConnectionString = monitorStore.ConnectionString;
            _dal.Connect();
        }
    }
}
