namespace Obrotro.Monitor.Service
{
    using Obrotro.Fma.Sdk.ServiceCore;
    using Obrotro.Fma.Sdk.Utilities;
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
    public sealed class MonitorLogic : ServiceCoreLogic
    {
        private PipelineManager _pipelines;

        private MonitorWorker[] _workers;

        public override void Initialize()
        {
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
        }
    }
}
