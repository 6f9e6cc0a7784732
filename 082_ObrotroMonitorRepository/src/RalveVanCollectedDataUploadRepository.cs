/*
 * Turns a batch of polled objects uploaded by a collector into database updates, and queues fresh
 * polls for stored records flagged as needing resolution. Process sorts the payload's
 * PolledObjects by poll type, converts most of them to model objects, and passes each non-empty
 * group to a DataUploadHelper built on this repository, adding up the counts it returns. Desktop
 * groups, catalogs and hypervisors are written first. Automatic change detection on the shared
 * DatabaseContext is then switched off for machines, sessions, applications and the sync kinds,
 * and is switched back on after a single explicit DetectChanges. LookupUnresolvedObjectsForPoll
 * reads six entity sets for the RequiresResolution lifecycle state and adds their keys to either
 * the virtual-site queue or the static PollingQueue.
 */
namespace Obrotro.Monitor.Repository
{
    using System;
    using System.Linq;
    using Obrotro.Fma.Sdk.ServiceCommon;
    using Obrotro.Fma.Sdk.Utilities.Logging;
    using Obrotro.Monitor.Common;
    using Obrotro.Monitor.Model;
    using Obrotro.Monitor.Model.Enums;
    using Obrotro.Monitor.Repository.Helpers;
    using Obrotro.Monitor.Repository.PollDefinitions;

    /// <summary>
    /// The RalveVan Collected Data Upload Repository
    /// </summary>
    public class RalveVanCollectedDataUploadRepository : DataUploadRepository
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RalveVanCollectedDataUploadRepository" /> class.
        /// </summary>
        /// <param name="dbContext">The database context.</param>
        public RalveVanCollectedDataUploadRepository(DatabaseContext dbContext)
            : base(dbContext)
        {
        }

        /// <summary>
        /// Processes collected data from the RalveVan Collector for persisting to the Database
        /// </summary>
        /// <param name="payloadData">RalveVan poll data</param>
        /// <returns>Number of polled object processed</returns>
        public override int Process(IRepositoryData payloadData)
        {
            StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received RalveVan collection data.");

            // Any payload that is not a RalveVanCollectedData takes this branch, including null,
            // and counts as zero processed objects.
            if (!(payloadData is RalveVanCollectedData completedPuppetPoll))
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received (null) RalveVan collection data.");
                return 0;
            }

            // Running total of what the helper reports. It stays 0 when PolledObjects is null, and
            // that case still reaches the final log and return.
            int processedObjects = 0;

            if (completedPuppetPoll.PolledObjects != null)
            {
                DataUploadHelper dataUploadHelper = new DataUploadHelper(this);

                // Both FullDesktopGroupPoll and DesktopGroupPoll convert to DesktopGroup. They are
                // kept in separate lists because they are processed below with different
                // forceUpdate values.
                var desktopGroups = completedPuppetPoll.PolledObjects.OfType<FullDesktopGroupPoll>().Select(poll => (DesktopGroup)poll.ConvertPollToModel()).ToList();
                var deliveryGroups = completedPuppetPoll.PolledObjects.OfType<DesktopGroupPoll>().Select(poll => (DesktopGroup)poll.ConvertPollToModel()).ToList();

                var catalogs = completedPuppetPoll.PolledObjects.OfType<CatalogPoll>().Select(poll => (Catalog)poll.ConvertPollToModel()).ToList();
                var hypervisors = completedPuppetPoll.PolledObjects.OfType<HypervisorPoll>().Select(poll => (Hypervisor)poll.ConvertPollToModel()).ToList();

                var machines = completedPuppetPoll.PolledObjects.OfType<MachinePoll>().Select(poll => (Machine)poll.ConvertPollToModel()).ToList();
                var sessions = completedPuppetPoll.PolledObjects.OfType<SessionPoll>().Select(poll => (Session)poll.ConvertPollToModel()).ToList();
                var applications = completedPuppetPoll.PolledObjects.OfType<ApplicationPoll>().Select(poll => (Application)poll.ConvertPollToModel()).ToList();

                // Audit polls also convert to the Session model and reuse ProcessSessions, but in
                // their own call after ordinary sessions.
                var auditSessions = completedPuppetPoll.PolledObjects.OfType<SessionAuditPoll>().Select(poll => (Session)poll.ConvertPollToModel()).ToList();
                // These three lists stay as raw poll objects without model conversion. The helper
                // receives them together with the payload's PollDate.
                var sessionSyncs = completedPuppetPoll.PolledObjects.OfType<SessionSyncPoll>().ToList();
                var machineSyncs = completedPuppetPoll.PolledObjects.OfType<MachineSyncPoll>().ToList();
                var applicationInstances = completedPuppetPoll.PolledObjects.OfType<ApplicationInstancePoll>().ToList();

                // Process the data being uploaded
                if (deliveryGroups.Count > 0)
                {
                    // Delivery groups go through first with forceUpdate false. If the same payload
                    // also holds full desktop group polls, those are applied afterwards with
                    // forceUpdate true.
                    processedObjects += dataUploadHelper.ProcessDesktopGroups(deliveryGroups, forceUpdate: false);
                }

                if (desktopGroups.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessDesktopGroups(desktopGroups, forceUpdate: true);
                }

                if (catalogs.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessCatalogs(catalogs);
                }

                if (hypervisors.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessHypervisors(hypervisors);
                }

                // Every step from here to the DetectChanges call runs with Entity Framework's
                // automatic change scanning off, so tracked entities are not rescanned on each
                // context operation during the larger machine, session and application uploads.
                // The four steps above ran with it still on.
                this.DatabaseContext.Configuration.AutoDetectChangesEnabled = false;

                if (machines.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessMachines(machines);
                }

                if (sessions.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessSessions(sessions);
                }

                if (applications.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessApplications(applications);
                }

                if (auditSessions.Count > 0)
                {
                    processedObjects += dataUploadHelper.ProcessSessions(auditSessions);
                }

                // The sync steps are chosen by the payload's PollType, not by list size. A
                // SessionSyncPoll payload with zero SessionSyncPoll objects still calls
                // ProcessSessionSync, with an empty list and the poll date.
                if (completedPuppetPoll.PollType == typeof(SessionSyncPoll))
                {
                    processedObjects += dataUploadHelper.ProcessSessionSync(sessionSyncs, completedPuppetPoll.PollDate);
                }

                if (completedPuppetPoll.PollType == typeof(MachineSyncPoll))
                {
                    processedObjects += dataUploadHelper.ProcessMachineSync(machineSyncs, completedPuppetPoll.PollDate);
                }

                if (completedPuppetPoll.PollType == typeof(ApplicationInstancePoll))
                {
                    processedObjects += dataUploadHelper.ProcessApplicationInstances(applicationInstances, completedPuppetPoll.PollDate);
                }

                // One explicit scan lets the context see every change made while auto-detection
                // was off. It has to happen before auto-detection is switched back on and before
                // the context saves anything later.
                this.DatabaseContext.ObjectContext.DetectChanges();

                this.DatabaseContext.Configuration.AutoDetectChangesEnabled = true;
            }

            // Writes to the data-processing log source, unlike the infrastructure source used at
            // entry.
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Processed {0} polled objects.", processedObjects);
            return processedObjects;
        }

        /// <summary>
        /// For each of six entity kinds in a fixed order (catalogs, hypervisors, machines, desktop
        /// groups, sessions, applications), collects the keys of records in the RequiresResolution
        /// state and queues a poll of the matching type for them, so the resulting uploads reach
        /// Process.
        /// </summary>
        public override void LookupUnresolvedObjectsForPoll()
        {
            // Convert.ToInt32 yields the enum's underlying number, which the integer
            // LifecycleState columns are compared against. Keeping it in a local lets each query
            // use it as a plain value.
            int requiresResolution = Convert.ToInt32(LifecycleState.RequiresResolution, System.Globalization.CultureInfo.InvariantCulture);

            // Catalog Poll
            string[] requiresCatalog = this.DatabaseContext.Catalogs
                .Where(c => c.LifecycleState == requiresResolution)
                .Select(c => c.Id)
                .Cast<string>()
                .ToArray();

            // An empty result skips both queueing and logging for this kind.
            if (requiresCatalog.Any())
            {
                // The static VirtualSiteManager.Initialized flag picks the queue. When it is true,
                // the context's VirtualSitePollingQueue is cast to the concrete type, and the cast
                // throws if the object is of some other type.
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<CatalogPoll>(requiresCatalog);
                }
                else
                {
                    // The generic argument sets which poll type will re-fetch these keys, here
                    // CatalogPoll.
                    PollingQueue.AddToQueue<CatalogPoll>(requiresCatalog);
                }

                // The count is the number of keys queued. For example, three flagged catalogs log
                // "3 Catalogs".
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Catalogs are being polled for updated information.", requiresCatalog.Length);
            }

            // Hypervisor Poll
            string[] requiresHypervisor = this.DatabaseContext.Hypervisors
                .Where(h => h.LifecycleState == requiresResolution)
                .Select(h => h.Id)
                .Cast<string>()
                .ToArray();

            // Hypervisors follow the same pattern, keyed by Id and re-polled through
            // HypervisorPoll.
            if (requiresHypervisor.Any())
            {
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<HypervisorPoll>(requiresHypervisor);
                }
                else
                {
                    PollingQueue.AddToQueue<HypervisorPoll>(requiresHypervisor);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Hypervisors are being polled for updated information.", requiresHypervisor.Length);
            }

            // Machine Poll
            string[] requiresMachines = this.DatabaseContext.Machines
                .Where(m => m.LifecycleState == requiresResolution)
                .Select(m => m.Sid)
                .ToArray();

            // Machines are keyed by Sid, selected without a Cast, while sessions use SessionKey
            // and the other kinds use Id.
            if (requiresMachines.Any())
            {
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<MachinePoll>(requiresMachines);
                }
                else
                {
                    PollingQueue.AddToQueue<MachinePoll>(requiresMachines);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Machines are being polled for updated information.", requiresMachines.Length);
            }

            // DesktopGroup
            string[] requiresDesktopGroup = this.DatabaseContext.DesktopGroups
                .Where(d => d.LifecycleState == requiresResolution)
                .Select(d => d.Id)
                .Cast<string>()
                .ToArray();

            // Desktop groups are re-polled with DesktopGroupPoll rather than FullDesktopGroupPoll.
            // Results that come back as DesktopGroupPoll objects therefore reach Process's
            // forceUpdate false path.
            if (requiresDesktopGroup.Any())
            {
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<DesktopGroupPoll>(requiresDesktopGroup);
                }
                else
                {
                    PollingQueue.AddToQueue<DesktopGroupPoll>(requiresDesktopGroup);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Desktop Groups are being polled for updated information.", requiresDesktopGroup.Length);
            }

            // Session
            string[] requiresSession = this.DatabaseContext.Sessions
                .Where(s => s.LifecycleState == requiresResolution)
                .Select(s => s.SessionKey)
                .Cast<string>()
                .ToArray();

            // Sessions are queued by SessionKey, so results come back as SessionPoll objects and
            // go through ordinary session processing.
            if (requiresSession.Any())
            {
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<SessionPoll>(requiresSession);
                }
                else
                {
                    PollingQueue.AddToQueue<SessionPoll>(requiresSession);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Sessions are being polled for updated information.", requiresSession.Length);
            }

            // Application
            string[] requiresApplication = this.DatabaseContext.Applications
                .Where(a => a.LifecycleState == requiresResolution)
                .Select(a => a.Id)
                .Cast<string>()
                .ToArray();

            // Applications are the last kind checked. After this block the method returns without
            // a count, so callers can only see what was queued through the trace log.
            if (requiresApplication.Any())
            {
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)this.DatabaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<ApplicationPoll>(requiresApplication);
                }
                else
                {
                    PollingQueue.AddToQueue<ApplicationPoll>(requiresApplication);
                }

                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Resolution Poll: {0} Applications are being polled for updated information.", requiresApplication.Length);
            }
        }
    }
}
