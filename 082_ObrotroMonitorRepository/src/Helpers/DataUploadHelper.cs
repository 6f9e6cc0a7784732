/*
 * Reconciles inventory and session data polled from the broker with the Monitor database through
 * Entity Framework, and publishes change events to the event hub when the matching feature checks
 * pass. The ProcessX methods for desktop groups, catalogs, hypervisors, machines, sessions and
 * applications look each incoming record up by key. They copy fields onto the stored entity or add
 * the incoming object, and count how many rows were added or changed. The Sync methods work the
 * other way round: records in the database that the broker no longer reports are ended or soft
 * deleted, and broker keys unknown to the database are queued for a poll by id. Every method works
 * on the single context taken from the repository. Apart from the batched SaveChanges calls in
 * ProcessDesktopGroups and ProcessSessionSync and the bulk update in ProcessApplicationInstances,
 * the changes stay pending in that context for the caller to commit.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using Obrotro.Monitor.Repository.PollDefinitions;
using EntityFramework.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using MachineRoleCode = Obrotro.Monitor.Model.Enums.MachineRole;
using SessionTypeCode = Obrotro.Monitor.Model.Enums.SessionType;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Helper class for processing Machine poll records
    /// </summary>
    public class DataUploadHelper
    {
        /// <summary>
        /// The repository's own context; every lookup, Add, Attach and property mark in this class
        /// goes through it, so the repository's SaveChanges calls below flush the work tracked
        /// here.
        /// </summary>
        private readonly DatabaseContext _context;

        private readonly DataUploadRepository _repository;

        #region Constructor(s)

        /// <summary>
        /// Both fields come from the one repository, so the context and the repository that saves
        /// it stay paired; passing a repository with a null DatabaseContext leaves _context null
        /// and fails on first use.
        /// </summary>
        public DataUploadHelper(DataUploadRepository repository)
        {
            _context = repository.DatabaseContext;
            _repository = repository;
        }

        #endregion

        #region Process Methods

        /// <summary>
        /// Insert or update DesktopGroups in Monitor Database
        /// </summary>
        /// <param name="desktopGroups">List of desktop groups to be stored in the Monitor Database</param>
        /// <returns></returns>
        public int ProcessDesktopGroups(IList<DesktopGroup> desktopGroups, bool forceUpdate)
        {
            // A null list returns 0 before the deletion sweep, so a forced update with no data
            // deletes nothing, whereas an empty list with forceUpdate true marks every known group
            // as deleted.
            if (desktopGroups == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;
            int deleted = 0;

            // If this was a full poll, ensure any delivery groups we don't know are deleted
            if (forceUpdate)
            {
                // Loads the full, tracked entities of all groups not yet soft deleted, so their
                // LifecycleState and ModifiedDate can be changed and flushed in place.
                List<DesktopGroup> knownDeliveryGroups = _context.DesktopGroups.Where(dg => dg.LifecycleState != (int)LifecycleState.Deleted).ToList();

                // Threshold for flushing the soft deletes in chunks instead of holding every
                // marked group until the final save.
                int BATCH_SIZE = 2000;
                int count = 0;

                foreach (DesktopGroup knownDeliveryGroup in knownDeliveryGroups)
                {
                    // For each known group the incoming Id list is projected and scanned again, so
                    // a group is treated as gone only when no incoming record carries its Id.
                    if (!desktopGroups.Select(x => x.Id).Contains(knownDeliveryGroup.Id))
                    {
                        // Soft delete: the row stays in the table with LifecycleState set to
                        // Deleted and is not removed.
                        knownDeliveryGroup.LifecycleState = Convert.ToInt32(LifecycleState.Deleted, CultureInfo.InvariantCulture);
                        UpdateModifiedDate(knownDeliveryGroup);
                        // Marking the two properties explicitly makes sure the update writes
                        // LifecycleState and ModifiedDate even if change detection has not yet run
                        // on the entity.
                        _context.Entry(knownDeliveryGroup).Property(u => u.LifecycleState).IsModified = true;
                        _context.Entry(knownDeliveryGroup).Property(u => u.ModifiedDate).IsModified = true;
                        deleted++;
                        count++;
                    }

                    // The check uses greater than, so a save runs once count reaches 2001; with
                    // 4500 groups to delete the saves happen after 2001, after 4002, and the last
                    // 498 go through the flush below.
                    if (count > BATCH_SIZE)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process DesktopGroups - calling save changes for {0} out of sync deleted Delivery Group.", count);

                        _repository.SaveChanges();
                        count = 0;
                    }
                }

                // Flushes whatever is left under the threshold so the soft deletes are saved
                // before the ingestion loop starts changing the same context.
                if (count > 0)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Process DesktopGroups - calling save changes for {0} out of sync deleted Delivery Group.", count);

                    _repository.SaveChanges();
                    count = 0;
                }
            }

            #region Data Ingestion


            // Upsert loop: every incoming group ends Active, either as a newly added entity or as
            // an updated stored one, and groups that were soft deleted above are not revived
            // unless they appear here.
            foreach (var desktopGroup in desktopGroups)
            {
                // Try to find it first
                DesktopGroup dbGroup = _context.Set<DesktopGroup>().Find(desktopGroup.Id);

                // New is the value kept when the group is not in the database; for stored groups
                // it is replaced by the stored state so the event choice below can tell
                // placeholders from real groups.
                var oldLifeCycleState = LifecycleState.New;

                bool exists = true;
                if (dbGroup == null)
                {
                    // When the group is unknown, the incoming object itself becomes the entity
                    // that is added, so no copy is made.
                    dbGroup = desktopGroup;
                    exists = false;
                }
                else
                {
                    // Relationships between desktop groups and machines are updated in a reciprocal process
                    // Just update the details for now

                    oldLifeCycleState = (LifecycleState)dbGroup.LifecycleState;
                    dbGroup.Name = desktopGroup.Name;
                    dbGroup.DesktopKind = desktopGroup.DesktopKind;
                    dbGroup.IsRemotePC = desktopGroup.IsRemotePC;
                    dbGroup.SessionSupport = desktopGroup.SessionSupport;
                    dbGroup.Id = desktopGroup.Id;
                    dbGroup.DeliveryType = desktopGroup.DeliveryType;

                    // A maintenance mode flip is copied and also recorded through
                    // ImplicitEventHelper with the current UTC time; an unchanged flag records
                    // nothing.
                    if (dbGroup.IsInMaintenanceMode != desktopGroup.IsInMaintenanceMode)
                    {
                        dbGroup.IsInMaintenanceMode = desktopGroup.IsInMaintenanceMode;

                        ImplicitEventHelper.ProcessDesktopGroupMaintenanceModeChange(_context, desktopGroup.Id, desktopGroup.IsInMaintenanceMode, DateTime.UtcNow);
                    }
                }

                // Setting Active here revives a group that was earlier marked Deleted or stored as
                // a New placeholder.
                dbGroup.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                if (exists)
                {
                    // Counts and publishes only when the context reports the entity as Modified; a
                    // stored group whose copied values all match keeps its ModifiedDate and sends
                    // no event.
                    if (UpdateModifiedDate(dbGroup))
                    {
                        modified++;

                        // Publish DeliveryGroupChanged event
                        try
                        {
                            // The event is only built when the operational data ingestion feature
                            // is on for this virtual site.
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                            {
                                // Groups created as New placeholders by ProcessMachines or
                                // ProcessApplications reach this point with oldLifeCycleState New,
                                // so their first real poll sends DeliveryGroupAdded instead of
                                // DeliveryGroupChanged; the two conditions are exclusive, so one
                                // event is sent.
                                if (oldLifeCycleState != LifecycleState.New)
                                {
                                    // no use sending DeliveryGroupChanged again if the group was just created.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupChanged, dbGroup);
                                }

                                if (oldLifeCycleState == LifecycleState.New)
                                {
                                    // previous db group was created but CAS event might not be published in case prev Poll Sync was not successful.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupAdded, dbGroup);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failed send is logged and swallowed, so the database changes for
                            // this group and the rest of the list still go ahead.
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send DeliveryGroupChanged/Added payloads to EventHub for desktop group: {0}. Error Details : {1}.", dbGroup.Id, ex.ToString());
                        }
                    }
                }
                else
                {
                    // The added group is only tracked; it is written by a later SaveChanges, while
                    // the Added event below is sent right away.
                    _context.DesktopGroups.Add(dbGroup);
                    added++;

                    // Publish DeliveryGroupAdded event
                    try
                    {
                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupAdded, dbGroup);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send DeliveryGroupCreated payloads to EventHub for desktop group: {0}. Error Details : {1}.", dbGroup.Id, ex.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Desktop Groups added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Desktop Groups modified in the Monitor Database", modified);

            #endregion

            // The total mixes soft deletes, inserts and real modifications; deleted is only
            // non-zero when forceUpdate was set.
            return modified + added + deleted;
        }

        /// <summary>
        /// Insert or update Catalogs in Monitor Database (Broker Service Lite version of desktop groups)
        /// </summary>
        /// <param name="catalogs">List of desktop groups to be stored in the Monitor Database</param>
        /// <returns></returns>
        public int ProcessCatalogs(IList<Catalog> catalogs)
        {
            // Unlike desktop groups there is no deletion sweep, so catalogs missing from the poll
            // keep their current state.
            if (catalogs == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;

            #region Data Ingestion

            // Same upsert pattern as ProcessDesktopGroups: find by Id, copy fields or add the
            // incoming object, set Active, then count and publish.
            foreach (var catalog in catalogs)
            {
                // Try to find it first
                Catalog dbCatalog = _context.Set<Catalog>().Find(catalog.Id);

                bool exists = true;
                var oldLifeCycleState = LifecycleState.New;

                if (dbCatalog == null)
                {
                    // An unknown catalog is added as the incoming object itself.
                    dbCatalog = catalog;
                    exists = false;
                }
                else
                {
                    // The stored state is read before LifecycleState is overwritten with Active;
                    // it decides between the Created and Change events below.
                    oldLifeCycleState = (LifecycleState)dbCatalog.LifecycleState;
                    dbCatalog.Name = catalog.Name;
                    dbCatalog.AllocationType = catalog.AllocationType;
                    dbCatalog.IsMachinePhysical = catalog.IsMachinePhysical;
                    dbCatalog.PersistentUserChanges = catalog.PersistentUserChanges;
                    dbCatalog.ProvisioningType = catalog.ProvisioningType;
                    dbCatalog.SessionSupport = catalog.SessionSupport;
                    dbCatalog.ProvisioningSchemeId = catalog.ProvisioningSchemeId;
                }

                // Revives catalogs stored as New placeholders by ProcessMachines.
                dbCatalog.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                if (exists)
                {
                    // Counting and events depend on the context seeing the entity as Modified, so
                    // a repeat poll with identical values counts nothing.
                    if (UpdateModifiedDate(dbCatalog))
                    {
                        modified++;

                        // Publish CatalogChanged Event
                        try
                        {
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                            {
                                // A placeholder catalog still in state New gets
                                // CatalogCreatedEvent on its first real update; any other stored
                                // catalog gets CatalogChangeEvent.
                                if (oldLifeCycleState != LifecycleState.New)
                                {
                                    // no use sending CatalogChanged again if the desktop was just created.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.CatalogChangeEvent, dbCatalog);
                                }

                                if (oldLifeCycleState == LifecycleState.New)
                                {
                                    // previous db desktop was created but CAS event might not be published in case the prev Poll Sync was not successful.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.CatalogCreatedEvent, dbCatalog);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send CatalogChangeEvent/Create payloads to EventHub for catalog: {0}. Error Details : {1}.", dbCatalog.Id, ex.ToString());
                        }
                    }
                }
                else
                {
                    // Tracked only; the insert waits for a later SaveChanges.
                    _context.Catalogs.Add(dbCatalog);
                    added++;

                    // Publish CatalogCreatedEvent
                    try
                    {
                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.CatalogCreatedEvent, dbCatalog);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send CatalogCreatedEvent payloads to EventHub for catalog: {0}. Error Details : {1}.", dbCatalog.Id, ex.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Catalogs added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Catalogs modified in the Monitor Database", modified);

            #endregion

            // Inserted plus modified catalogs; catalogs whose values did not change are not
            // counted.
            return modified + added;
        }

        /// <summary>
        /// Insert or update Hypervisors in Monitor Database
        /// </summary>
        /// <param name="hypervisors">List of hypervisors to be stored in the Monitor Database</param>
        /// <returns></returns>
        public int ProcessHypervisors(IList<Hypervisor> hypervisors)
        {
            if (hypervisors == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;

            #region Data Ingestion

            // Declared outside the loop but only read for stored hypervisors, which overwrite it
            // first, so no value carries from one hypervisor to the next.
            var oldLifeCycleState = LifecycleState.New;
            foreach (var hypervisor in hypervisors)
            {
                // Try to find it first
                var hypervisorId = hypervisor.Id;
                // Lookup by Id; an already tracked entity, such as a placeholder added earlier in
                // this context, is returned by Find without a query.
                Hypervisor dbHypervisor = _context.Hypervisors.Find(hypervisorId);

                bool exists = true;

                if (dbHypervisor == null)
                {
                    dbHypervisor = hypervisor;
                    exists = false;
                }
                else
                {
                    oldLifeCycleState = (LifecycleState)dbHypervisor.LifecycleState;
                    // Name is the only field copied onto a stored hypervisor.
                    dbHypervisor.Name = hypervisor.Name;
                }

                dbHypervisor.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                if (exists)
                {
                    // Only a real change to Name, or to the LifecycleState set above, makes the
                    // entity Modified and counts it.
                    if (UpdateModifiedDate(dbHypervisor))
                    {
                        modified++;

                        // Publish HypervisorChanged Event
                        try
                        {
                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                            {
                                // A placeholder created by ProcessMachines keeps state New until
                                // this point, so it gets the Created event instead of the Changed
                                // event.
                                if (oldLifeCycleState != LifecycleState.New)
                                {
                                    // no use sending HypervisorChanged again if the desktop was just created.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.HypervisorConnectionChangedEvent, dbHypervisor);
                                }

                                if (oldLifeCycleState == LifecycleState.New)
                                {
                                    // previous db hypervisor was created but CAS event might not be published in case the prev Poll Sync was not successful.
                                    CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.HypervisorConnectionCreatedEvent, dbHypervisor);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send HypervisorConnectionChangedEvent/created payloads to EventHub for hypervisor: {0}. Error Details : {1}.", dbHypervisor.Id, ex.ToString());
                        }
                    }
                }
                else
                {
                    // Tracked only; written by a later SaveChanges.
                    _context.Hypervisors.Add(dbHypervisor);
                    added++;

                    // Publish HypervisorCreatedEvent
                    try
                    {
                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.HypervisorConnectionCreatedEvent, dbHypervisor);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send HypervisorConnectionCreatedEvent payloads to EventHub for hypervisor: {0}. Error Details : {1}.", dbHypervisor.Id, ex.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Hypervisors added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Hypervisors modified in the Monitor Database", modified);

            #endregion

            return modified + added;
        }

        /// <summary>
        /// Insert or update Machines in Monitor Database
        /// </summary>
        /// <param name="machines"></param>
        /// <returns></returns>
        public int ProcessMachines(IList<Machine> machines)
        {
            if (machines == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;

            #region Data Ingestion

            // Machines are matched by Sid through EventUploadHelper.FindMachine, not by Id.
            foreach (var machine in machines)
            {
                // Try to find it first
                var machineSid = machine.Sid;
                Machine dbMachine = EventUploadHelper.FindMachine(_context, machineSid);

                bool exists = true;

                if (dbMachine == null)
                {
                    exists = false;
                    // Unknown machine: the incoming object is used as the new entity and none of
                    // the copying, state-change or fault logic in the else branch runs for it.
                    dbMachine = machine;
                }
                else
                {
                    dbMachine.DnsName = machine.DnsName;
                    // Null host names and ids are stored as empty strings, so those columns are
                    // not written as null from this path.
                    dbMachine.HostingServerName = machine.HostingServerName ?? string.Empty;
                    dbMachine.HostedMachineName = machine.HostedMachineName ?? string.Empty;
                    dbMachine.HostedMachineId = machine.HostedMachineId ?? string.Empty;
                    dbMachine.Name = machine.Name;


                    // The change date moves only when the power state really changes, so it
                    // records when the current state began.
                    if (machine.CurrentPowerState != dbMachine.CurrentPowerState)
                    {
                        dbMachine.PowerStateChangeDate = DateTime.UtcNow;
                        dbMachine.CurrentPowerState = machine.CurrentPowerState;
                    }


                    // Same rule for registration state; a registration flip also publishes a hard
                    // registration or deregistration event when infrastructure analytics is on.
                    if (machine.CurrentRegistrationState != dbMachine.CurrentRegistrationState)
                    {
                        dbMachine.RegistrationStateChangeDate = DateTime.UtcNow;
                        dbMachine.CurrentRegistrationState = machine.CurrentRegistrationState;

                        // An exception thrown by these sends is not caught here and leaves
                        // ProcessMachines.
                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            // Publish MachineRegistered or MachineDeRegistered Event
                            if (dbMachine.CurrentRegistrationState == (int)RegistrationState.Registered)
                            {
                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineHardRegistrationEvent, dbMachine);
                            }
                            else
                            {
                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineDeRegistrationEvent, dbMachine);
                            }
                        }
                    }

                    // There has been a change in the machine fault state
                    if (machine.FaultState != dbMachine.FaultState)
                    {
                        // End the prior fault state if it there was one
                        if (dbMachine.FaultState != (int)MachineFaultStateCode.NoFault)
                        {
                            // When the fault state changes, a prior fault is closed first and a
                            // new one opened after; for example a faulted machine reported as
                            // NoFault is closed and gets no new fault.
                            EventUploadHelper.EndMachineFaultState(_context, DateTime.UtcNow, dbMachine);
                        }

                        // Start the new fault state if there is one
                        if (machine.FaultState != (int)MachineFaultStateCode.NoFault)
                        {
                            // The deregistration code from the incoming machine is passed along as
                            // the reason for the new fault.
                            EventUploadHelper.StartMachineFaultState(_context, (MachineFaultStateCode)machine.FaultState, (DeregistrationReasonCode)machine.LastDeregisteredCode, DateTime.UtcNow, dbMachine);
                        }

                        // One fault change event is sent per change, whether a fault ended,
                        // started or both.
                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            // Publish MachineFaultStateChanged Event
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineFaultStateChangeEvent, dbMachine);
                        }
                    }
                    else if (machine.FaultState == (int)MachineFaultStateCode.NoFault)
                    {
                        // If there is no current state end the fault if needed
                        EventUploadHelper.EndMachineFaultState(_context, DateTime.UtcNow, dbMachine);
                    }

                    // An empty or null address is stored as null.
                    dbMachine.IPAddress = !string.IsNullOrEmpty(machine.IPAddress) ? machine.IPAddress : null;
                    dbMachine.IsAssigned = machine.IsAssigned;
                    dbMachine.IsInMaintenanceMode = machine.IsInMaintenanceMode; // Always make a direct assignment - broker sets this at the agent level
                    dbMachine.IsPendingUpdate = machine.IsPendingUpdate;
                    dbMachine.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);
                    dbMachine.OSType = machine.OSType ?? string.Empty;
                    dbMachine.AgentVersion = machine.AgentVersion ?? string.Empty;
                    // An empty incoming controller name keeps the stored one, so a poll without it
                    // does not erase a known controller.
                    dbMachine.ControllerDnsName = !string.IsNullOrEmpty(machine.ControllerDnsName) ? machine.ControllerDnsName : dbMachine.ControllerDnsName;
                    dbMachine.AssociatedUserFullNames = machine.AssociatedUserFullNames ?? string.Empty;
                    dbMachine.AssociatedUserNames = machine.AssociatedUserNames ?? string.Empty;
                    dbMachine.AssociatedUserUPNs = machine.AssociatedUserUPNs ?? string.Empty;
                    dbMachine.FunctionalLevel = machine.FunctionalLevel;
                }

                // Older builds never populated registration state history, so some machine records are still without it.
                if (!dbMachine.RegistrationStateChangeDate.HasValue)
                {                    
                    // Runs for new and stored machines alike; a missing date is set to now so
                    // later change-date comparisons have a value.
                    dbMachine.RegistrationStateChangeDate = DateTime.UtcNow;
                }

                // Older builds never populated power state history, so some machine records are still without it.
                if (!dbMachine.PowerStateChangeDate.HasValue)
                {
                    // Same backfill for the power state change date.
                    dbMachine.PowerStateChangeDate = DateTime.UtcNow;
                }

                // Update catalogs - the machine understands references to the catalog, but the catalog does not understand references to the machine, so we must track it from here                    

                dbMachine.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                // Catalog
                if (machine.Catalog != null)
                {
                    // The catalog referenced by the machine is resolved to the stored entity when
                    // there is one, so no duplicate catalog is created.
                    var catalogId = machine.Catalog.Id;
                    var dbCatalog = _context.Catalogs.Find(catalogId);

                    if (dbCatalog == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced catalog does not exist - adding new Catalog. Machine Id {0}, Catalog Uid {1}.", dbMachine.Id, catalogId);
                        // A catalog the database does not know is attached through the navigation
                        // property as a New placeholder; ProcessCatalogs later turns it Active and
                        // sends its Created event.
                        machine.Catalog.LifecycleState = Convert.ToInt32(LifecycleState.New, CultureInfo.InvariantCulture);
                        dbMachine.Catalog = machine.Catalog;
                    }
                    else
                    {
                        // Points the machine at the tracked catalog instead of the incoming copy,
                        // so EF sees one entity per key.
                        dbMachine.Catalog = dbCatalog;
                    }
                }
                else
                {
                    if (exists)
                    {
                        // Loading the reference first lets the null assignment below clear the
                        // stored relationship; setting an unloaded navigation to null would not be
                        // seen as a change.
                        _context.Entry(dbMachine).Reference(m => m.Catalog).Load();
                    }

                    // A machine reported without a catalog loses its catalog link.
                    dbMachine.Catalog = null;
                }

                // Before reassigning the new desktop group, grab the original 
                var oldDesktopGroupId = dbMachine.DesktopGroupId;

                // Desktop Group 
                if (machine.DesktopGroup != null)
                {
                    // oldDesktopGroupId is read before this block so the move and removal events
                    // can compare against the group the machine had before this poll.
                    var groupId = machine.DesktopGroup.Id;
                    var dbDesktopGroup = _context.DesktopGroups.Find(groupId);

                    if (dbDesktopGroup == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced desktop group does not exist - adding new DesktopGroup. Machine Id {0}, Group Uid {1}.", dbMachine.Id, groupId);
                        // A group the database does not know becomes a New placeholder, which
                        // ProcessDesktopGroups later reports as DeliveryGroupAdded.
                        machine.DesktopGroup.LifecycleState = Convert.ToInt32(LifecycleState.New, CultureInfo.InvariantCulture);
                        dbMachine.DesktopGroup = machine.DesktopGroup;
                    }
                    else
                    {
                        dbMachine.DesktopGroup = dbDesktopGroup;
                    }

                    // Machine moved desktop group - for PA session analytics purposes
                    if (dbMachine.DesktopGroup.Id != oldDesktopGroupId)
                    {
                        // A move is any case where the resolved group Id differs from the stored
                        // foreign key, including a machine that had no group before.
                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineAddedToDesktopGroupEvent, dbMachine);
                        }
                    }
                }
                else
                {
                    if (exists)
                    {
                        // Loaded so that the null assignment below removes the stored group link.
                        _context.Entry(dbMachine).Reference(m => m.DesktopGroup).Load();
                    }

                    dbMachine.DesktopGroup = null;

                    // Machine crrently has no associated desktop group
                    if (oldDesktopGroupId != null)
                    {
                        // The removal event fires only when the machine had a group before this
                        // poll; a machine that had none sends nothing.
                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineRemovedFromDesktopGroupEvent, dbMachine);
                        }
                    }
                }

                // Hypervisor
                if (machine.Hypervisor != null && machine.Hypervisor.Id != Guid.Empty)
                {
                    // A hypervisor with an empty Guid is treated the same as no hypervisor.
                    var hypervisorId = machine.Hypervisor.Id;
                    var dbHypervisor = _context.Hypervisors.Find(hypervisorId);

                    if (dbHypervisor == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced hypervisor does not exist - adding new hypervisor. Machine Id {0}, Hypervisor Id {1}.", dbMachine.Id, hypervisorId);
                        // Unknown hypervisors become New placeholders, which ProcessHypervisors
                        // later reports as created.
                        machine.Hypervisor.LifecycleState = Convert.ToInt32(LifecycleState.New, CultureInfo.InvariantCulture);
                        dbMachine.Hypervisor = machine.Hypervisor;
                    }
                    else
                    {
                        dbMachine.Hypervisor = dbHypervisor;
                    }
                }
                else
                {
                    if (exists)
                    {
                        // Loaded so the null assignment below clears the stored hypervisor link.
                        _context.Entry(dbMachine).Reference(m => m.Hypervisor).Load();
                    }

                    dbMachine.Hypervisor = null;
                }


                if (exists)
                {
                    // Stored machines are stamped and counted as modified on every poll, without
                    // the UpdateModifiedDate check used for groups, catalogs and hypervisors.
                    dbMachine.ModifiedDate = DateTime.UtcNow;

                    modified++;

                    // Publish MachineUpdated Event
                    try
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachineUpdated opEvent data to CAS ");

                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineUpdatedEvent, dbMachine);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachineUpdated payload to EventHub for machine-Sid: {0}. Error Details : {1}.", dbMachine.Sid, ex.ToString());
                    }
                }
                else
                {
                    // Adding the machine also tracks any New placeholder catalog, group or
                    // hypervisor attached to it above.
                    _context.Machines.Add(dbMachine);
                    added++;

                    //Publish MachineCreated Event
                    try
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachineCreated opEvent data to CAS ");

                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineCreatedEvent, dbMachine);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachineCreated payload to EventHub for machine-Sid: {0}. Error Details : {1}.", dbMachine.Sid, ex.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Machines added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Machines modified in the Monitor Database", modified);

            #endregion

            // Because stored machines are always counted, this equals the number of incoming
            // machines.
            return modified + added;
        }

        /// <summary>
        /// Insert or update Sessions in Monitor Database
        /// </summary>
        /// <param name="sessions"></param>
        /// <returns></returns>
        public int ProcessSessions(IList<Session> sessions)
        {
            // Returns 0 for a null list; an empty list also returns 0 after logging zero counts.
            if (sessions == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;
            // This is declared outside the loop and reset for each session. A session that assigns
            // no connection carries none in the event payloads below.
            Connection aggregatedOldCurrentConnection = null;

            #region Data Ingestion

            foreach (var session in sessions)
            {
                // Reset at the start of every session so a connection found for one session cannot
                // leak into the next session's payload.
                aggregatedOldCurrentConnection = null;

                // Sessions only need to know their key, not a full session object
                Session dbSession = _context.Sessions.Find(session.SessionKey);

                bool exists = true;

                if (dbSession == null)
                {
                    exists = false;

                    // A new session keeps all its incoming connections; only the first one gets
                    // its missing EstablishmentDate filled from the session start date.
                    var newConnection = session.Connections.FirstOrDefault();
                    if (newConnection != null)
                    {
                        if (newConnection.EstablishmentDate == null)
                        {
                            newConnection.EstablishmentDate = session.StartDate;
                        }
                    }

                    dbSession = session;
                    // For a new session the payload reports its first connection, or nothing when
                    // it came with none.
                    aggregatedOldCurrentConnection = newConnection;
                }
                else
                {
                    // Start time of the session will be same as the logon start time of the first user, so it is only set once.
                    
                    dbSession.ConnectionState = session.ConnectionState;
                    // The stored state change time is kept before it is overwritten, so the
                    // comparison below sees the previous value.
                    var oldConnectionStateChangeDate = dbSession.ConnectionStateChangeDate;
                    // The incoming change time is copied even when it is older than the stored
                    // one.
                    dbSession.ConnectionStateChangeDate = session.ConnectionStateChangeDate;

                    // StartDate is filled only when missing, so a later poll cannot move the start
                    // of a session.
                    if (!dbSession.StartDate.HasValue)
                    {
                        dbSession.StartDate = session.StartDate;
                    }

                    // A session seen in a poll is treated as live again: any end date is cleared
                    // and the exit code reset to NoFailure.
                    dbSession.EndDate = null;
                    dbSession.ExitCode = Convert.ToInt32(SessionFailureCode.NoFailure, CultureInfo.InvariantCulture);

                    // Coarse grained update depending on changed values.
                    //Note: Agents always send SessionUpdated poll and the statistics changes every min, so having timestamp check
                    //      on db insert will eliminate the record modified count primarily (reflecting the insertion rate either by poll or CAS), 
                    //to purely state transitions.
                    if (dbSession.SessionIdleTime.ShouldValueBeUpdated(session.SessionIdleTime, TimeSpan.FromMinutes(1))) //Timespan changes every second unconditionally.
                    {
                        dbSession.SessionIdleTime = session.SessionIdleTime;
                    }

                    // Only the first incoming connection is used as the current one; any further
                    // incoming connections are not looked at for a stored session.
                    var newCurrentConnection = session.Connections.FirstOrDefault();
                    if (newCurrentConnection != null)
                    {
                        // The stored current connection is the one with the latest ModifiedDate.
                        var oldCurrentConnection = dbSession.Connections.OrderByDescending(sd => sd.ModifiedDate).FirstOrDefault();
                        var insertNewConnection = false;
                        // When the stored session has no connection, insertNewConnection stays
                        // false and the incoming connection is not added here.
                        if (oldCurrentConnection != null)
                        {
                            // A newer state change time means a real transition; for example
                            // stored 10:00 and incoming 10:05 Disconnected closes the current
                            // connection at 10:05, while 10:05 Active appends a new connection.
                            if (session.ConnectionStateChangeDate > oldConnectionStateChangeDate)
                            {
                                // A disconnect closes the existing connection instead of adding
                                // one, using code 0 to mark the reason as imputed.
                                if (session.ConnectionState == Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture))
                                {
                                    // If we haven't yet got the disconnect reason code, we signify it as 0 to indicate an imputed code, not actual.
                                    oldCurrentConnection.DisconnectCode = 0;
                                    oldCurrentConnection.DisconnectDate = session.ConnectionStateChangeDate;
                                    insertNewConnection = false;
                                }
                                else
                                {
                                    // Any other newer state, such as active again after a
                                    // disconnect, is treated as a new connection.
                                    insertNewConnection = true;
                                }
                            }
                            else
                            {
                                // Same or older change time: the poll describes the connection
                                // already stored, so its values are merged in; brokering values
                                // are copied only when reported.
                                if (newCurrentConnection.BrokeringDate.HasValue)
                                {
                                    oldCurrentConnection.BrokeringDate = newCurrentConnection.BrokeringDate;
                                }

                                if (newCurrentConnection.BrokeringDuration.HasValue)
                                {
                                    oldCurrentConnection.BrokeringDuration = newCurrentConnection.BrokeringDuration;
                                }

                                if (newCurrentConnection.EstablishmentDate.HasValue)
                                {
                                    oldCurrentConnection.EstablishmentDate = newCurrentConnection.EstablishmentDate;
                                }
                                else if (oldCurrentConnection.EstablishmentDate == null && session.StartDate != null)
                                {
                                    oldCurrentConnection.EstablishmentDate = session.StartDate;
                                }

                                // Protocol is overwritten on every merge, unlike the client fields
                                // below which are set only once.
                                oldCurrentConnection.Protocol = newCurrentConnection.Protocol;

                                // only override once set. Seems that after some number of updates the VDA 1809 time to time
                                // reports differently the client name, therefore causing continuous DB updates.
                                // Attaching a conditional assignment until we get rid of such behavior
                                if (string.IsNullOrEmpty(oldCurrentConnection.ClientAddress))
                                {
                                    oldCurrentConnection.ClientAddress = newCurrentConnection.ClientAddress;
                                }

                                if (string.IsNullOrEmpty(oldCurrentConnection.ClientName))
                                {
                                    oldCurrentConnection.ClientName = newCurrentConnection.ClientName;
                                }

                                if (string.IsNullOrEmpty(oldCurrentConnection.ClientVersion))
                                {
                                    oldCurrentConnection.ClientVersion = newCurrentConnection.ClientVersion;
                                }

                                if (string.IsNullOrEmpty(oldCurrentConnection.ConnectedViaIPAddress))
                                {
                                    oldCurrentConnection.ConnectedViaIPAddress = newCurrentConnection.ConnectedViaIPAddress;
                                }

                                // Both host names are filled only when currently empty and the
                                // incoming value is not empty, so an empty incoming value is never
                                // written over an empty stored one.
                                if (string.IsNullOrEmpty(oldCurrentConnection.ConnectedViaHostName) && !string.IsNullOrEmpty(newCurrentConnection.ConnectedViaHostName))
                                {
                                    oldCurrentConnection.ConnectedViaHostName = newCurrentConnection.ConnectedViaHostName;
                                }

                                if (string.IsNullOrEmpty(oldCurrentConnection.LaunchedViaIPAddress))
                                {
                                    oldCurrentConnection.LaunchedViaIPAddress = newCurrentConnection.LaunchedViaIPAddress;
                                }

                                if (string.IsNullOrEmpty(oldCurrentConnection.LaunchedViaHostName) && !string.IsNullOrEmpty(newCurrentConnection.LaunchedViaHostName))
                                {
                                    oldCurrentConnection.LaunchedViaHostName = newCurrentConnection.LaunchedViaHostName;
                                }

                                // A disconnected session whose current connection has no
                                // disconnect date gets one from the session's state change time;
                                // an existing disconnect date is kept.
                                if (session.ConnectionState == Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture))
                                {
                                    if (oldCurrentConnection.DisconnectDate == null)
                                    {
                                        oldCurrentConnection.DisconnectCode = 0;
                                        oldCurrentConnection.DisconnectDate = session.ConnectionStateChangeDate;
                                    }
                                }

                                // Set in non-dev-in-step as secureica is only supported via VDA 1809+. 
                                // But Midgard as version doesn't depend on VDA version. So not setting it once set.
                                if (oldCurrentConnection.IsSecureIca == null)
                                {
                                    oldCurrentConnection.IsSecureIca = newCurrentConnection.IsSecureIca;
                                }

                                // A merge never adds a connection, so
                                // aggregatedOldCurrentConnection stays null and the changed
                                // payload carries no connection details.
                                insertNewConnection = false;
                            }
                        }

                        // Reached only for a newer, non-disconnect transition on a session that
                        // already has a connection.
                        if (insertNewConnection)
                        {
                            // Insert the new connection - there are multiple connections per session
                            if (dbSession.Connections == null)
                            {
                                dbSession.Connections = new List<Connection>();
                            }

                            // if the establishment date has been missed for the new connection, will take the session start date
                            if (!newCurrentConnection.EstablishmentDate.HasValue)
                            {
                                // Same backfill as for new sessions: a missing establishment date
                                // falls back to the session start date.
                                newCurrentConnection.EstablishmentDate = session.StartDate;
                            }

                            // The appended connection becomes the one reported in the payload
                            // below.
                            dbSession.Connections.Add(newCurrentConnection);
                            aggregatedOldCurrentConnection = newCurrentConnection;
                        }
                    }
                }

                dbSession.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                // session.Machine is read without a null check, so every incoming session must
                // carry a machine.
                var machineSid = session.Machine.Sid;
                Machine dbMachine = EventUploadHelper.FindMachine(_context, machineSid);

                // An unknown machine is attached as a New placeholder, to be filled in by a later
                // machine poll.
                if (dbMachine == null)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced machine does not exist - adding new Machine. Machine Sid {0}", machineSid);
                    session.Machine.LifecycleState = Convert.ToInt32(LifecycleState.New, CultureInfo.InvariantCulture);
                    dbSession.Machine = session.Machine;
                }
                else
                {
                    dbSession.Machine = dbMachine;
                }

                if (session.User != null)
                {
                    // Users are matched by Sid; a null User leaves the session's user link as it
                    // is.
                    var userSid = session.User.Sid;
                    var dbUser = EventUploadHelper.FindUser(_context, userSid);

                    if (dbUser == null)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced user does not exist - adding new User. User Sid {0}", userSid);
                        dbSession.User = session.User;

                        // username format could be <domain>\<username> format. split it out if so
                        if (session.User.UserName != null)
                        {
                            // domain name could come at the UserName but not when agent reports via session.
                            // hence splitting out in monitor.
                            if (session.User.UserName.IndexOf('\\') >= 0)
                            {
                                string[] usernameParts = session.User.UserName.Split(new[] { '\\' });
                                dbSession.User.Domain = usernameParts[0];
                                dbSession.User.UserName = usernameParts[1];
                            }
                            else
                            {
                                // A name without a backslash keeps its UserName and gets an empty
                                // Domain.
                                dbSession.User.Domain = string.Empty;
                            }
                        }
                    }
                    else
                    {
                        // An existing user is linked as stored; its name is not changed from the
                        // poll.
                        dbSession.User = dbUser;
                    }
                }

                // Site id and name are read once per session for the payloads.
                var siteId = FeatureCheck.GetSiteId(_context.VirtualSiteContext as IVirtualSiteFeatureCheck).ToString();
                var siteName = FeatureCheck.GetSiteName(_context.VirtualSiteContext as IVirtualSiteFeatureCheck);

                if (exists)
                {
                    // Update only if changed
                    if (UpdateModifiedDate(dbSession))
                    {
                        // The modified count only grows when the context reports the session as
                        // Modified, but the change event below is sent either way.
                        modified++;
                    }

                    // Publish SessionChangedEvent Event
                    try
                    {
                        // Sent for every stored session in the poll when the feature is on, so
                        // repeat polls send repeated change events.
                        if (CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            // The user, machine and group values come from the resolved entities,
                            // so a placeholder machine or group can give null names.
                            var sessionChangedPayload = new SessionChangePayload
                            {
                                SiteId = siteId,
                                SiteName = siteName,
                                SessionType = dbSession.SessionType,
                                SessionKey = dbSession.SessionKey.ToString(),
                                UserId = dbSession.User?.Sid,
                                UserName = dbSession.User?.UserName,
                                MachineId = dbSession.Machine?.Id.ToString(),
                                MachineName = dbSession.Machine?.Name,
                                DeliveryGroupId = dbSession.Machine?.DesktopGroupId.ToString(),
                                DeliveryGroupName = dbSession.Machine?.DesktopGroup?.Name,
                                SessionSupport = dbSession.Machine?.DesktopGroup?.SessionSupport ?? 0,                                
                                EventTime = dbSession.ModifiedDate.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                // Source - VDA
                                // Note - we expect these to be null sometimes, as we cannot map this information to a single point in time represented by the session, only the connection
                                IsReconnect = aggregatedOldCurrentConnection?.IsReconnect ?? false,
                                ClientName = aggregatedOldCurrentConnection?.ClientName ?? null,
                                ClientAddress = aggregatedOldCurrentConnection?.ClientAddress ?? null,
                                ClientVersion = aggregatedOldCurrentConnection?.ClientVersion ?? null,
                                ClientPlatform = aggregatedOldCurrentConnection?.ClientPlatform ?? null,
                                ConnectedViaIPAddress = aggregatedOldCurrentConnection?.ConnectedViaIPAddress ?? null,
                                LaunchedViaIPAddress = aggregatedOldCurrentConnection?.LaunchedViaIPAddress ?? null,
                                IsSecureIca = aggregatedOldCurrentConnection?.IsSecureIca ?? null,
                                Protocol = aggregatedOldCurrentConnection?.Protocol ?? null,
                                LogOnStartDate = aggregatedOldCurrentConnection?.LogOnStartDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                LogOnEndDate = aggregatedOldCurrentConnection?.LogOnEndDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                VMStartStartDate = aggregatedOldCurrentConnection?.VMStartStartDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                VMStartEndDate = aggregatedOldCurrentConnection?.VMStartEndDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                BrokeringDate = aggregatedOldCurrentConnection?.BrokeringDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                BrokeringDuration = aggregatedOldCurrentConnection?.BrokeringDuration ?? null,
                                EstablishmentDate = aggregatedOldCurrentConnection?.EstablishmentDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                ServerSessionValidateDate = aggregatedOldCurrentConnection?.ServerSessionValidateDate?.ToString("o", CultureInfo.InvariantCulture) ?? ""
                            };

                            // The payload is sent as a JSON object built from the payload class
                            // instead of the session entity.
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.SessionChangedEvent, JObject.FromObject(sessionChangedPayload));
                        }
                    }
                    catch (Exception x)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to send SessionChangePayload to CAS at DataUploadHelper.ProcessSessions with exception {0} ", x.ToString());
                    }
                }
                else
                {

                    // Tracked only; the insert waits for a later SaveChanges.
                    _context.Sessions.Add(dbSession);
                    added++;

                    // Session over EventHub
                    // Publish Session (start) Event 
                    try
                    {
                        // A new session is published when either performance analytics or
                        // operational data ingestion is on.
                        if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_context.VirtualSiteContext) || CasEventSenderHelper.OpDataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            // EventTime is the session start date, or an empty string when the
                            // session has none.
                            var sessionStartPayload = new SessionStartPayload
                            {
                                SiteId = siteId,
                                SiteName = siteName,
                                SessionType = dbSession.SessionType,
                                SessionKey = dbSession.SessionKey.ToString(),
                                UserId = dbSession.User?.Sid,
                                UserName = dbSession.User?.UserName,
                                MachineId = dbSession.Machine?.Id.ToString(),
                                MachineName = dbSession.Machine?.Name,
                                DeliveryGroupId = dbSession.Machine?.DesktopGroupId.ToString(),
                                DeliveryGroupName = dbSession.Machine?.DesktopGroup?.Name,
                                SessionSupport = dbSession.Machine?.DesktopGroup?.SessionSupport ?? 0,
                                EventTime = dbSession.StartDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                // Source - VDA
                                IsReconnect = aggregatedOldCurrentConnection?.IsReconnect ?? false,
                                ClientName = aggregatedOldCurrentConnection?.ClientName ?? null,
                                ClientAddress = aggregatedOldCurrentConnection?.ClientAddress ?? null,
                                ClientVersion = aggregatedOldCurrentConnection?.ClientVersion ?? null,
                                ClientPlatform = aggregatedOldCurrentConnection?.ClientPlatform ?? null,
                                ConnectedViaIPAddress = aggregatedOldCurrentConnection?.ConnectedViaIPAddress ?? null,
                                LaunchedViaIPAddress = aggregatedOldCurrentConnection?.LaunchedViaIPAddress ?? null,
                                LaunchedViaHostName = aggregatedOldCurrentConnection?.LaunchedViaHostName,
                                IsSecureIca = aggregatedOldCurrentConnection?.IsSecureIca ?? null,
                                Protocol = aggregatedOldCurrentConnection?.Protocol ?? null,
                                LogOnStartDate = aggregatedOldCurrentConnection?.LogOnStartDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                LogOnEndDate = aggregatedOldCurrentConnection?.LogOnEndDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                VMStartStartDate = aggregatedOldCurrentConnection?.VMStartStartDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                VMStartEndDate = aggregatedOldCurrentConnection?.VMStartEndDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                BrokeringDate = aggregatedOldCurrentConnection?.BrokeringDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                BrokeringDuration = aggregatedOldCurrentConnection?.BrokeringDuration ?? null,
                                EstablishmentDate = aggregatedOldCurrentConnection?.EstablishmentDate?.ToString("o", CultureInfo.InvariantCulture) ?? "",
                                ServerSessionValidateDate = aggregatedOldCurrentConnection?.ServerSessionValidateDate?.ToString("o", CultureInfo.InvariantCulture) ?? ""
                            };
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Session Sync Event for Session Key : {0} of Type = SessionStart", dbSession.SessionKey.ToString());
                            // Exceptions from building or sending the payload are caught below, so
                            // the session stays added.
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.SessionStart, JObject.FromObject(sessionStartPayload));
                        }
                    }
                    catch (Exception x)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to send SessionStartPayload to CAS at DataUploadHelper.ProcessSessions with exception {0} ", x.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Sessions added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Sessions modified in the Monitor Database", modified);

            #endregion

            // Sessions that were seen but unchanged are not part of the total.
            return modified + added;
        }


        /// <summary>
        /// Updates all sessions that have no code in SQL that we haven't heard about via CAS.  Only applies to sessions that are not self relinquished.
        /// </summary>
        /// <param name="sessionSyncs">The list of sessions currently considered to be in session on the broker</param>
        /// <returns>The number of stale sessions ended</returns>
        public int ProcessSessionSync(IList<SessionSyncPoll> sessionSyncs, DateTime pollDate)
        {
            // A null list returns 0 before any sessions are ended; an empty list ends every open
            // session created before pollDate.
            if (sessionSyncs == null)
            {
                return 0;
            }

            int updated = 0;
            // Terminated is the state this method writes and the one it skips when loading, so an
            // ended session is not ended twice.
            int TERMINATED_STATE = Convert.ToInt32(ConnectionState.Terminated, CultureInfo.InvariantCulture);

            // Find all session records

            IQueryable<Session> evaluateSessions = _context.Sessions
               .Where(s => s.ConnectionState != TERMINATED_STATE)
               .Where(s => s.CreatedDate < pollDate);

            // The following is a storm in a teacup. Entity Framework caches in code IQueryables with eager evaluation, and
            // the caching mechanism when I debugged it stacks overflows due to a bug in its hashing algorithmn for the less cached query.
            // It doesn't seem to matter if its on the dbContext or the query being cached so peril the person who uses a list prior in the 
            // bigger query.
            var dbSessions =
                evaluateSessions.Select(s => new { s.SessionKey, s.SessionType })
                     .ToList();

            // Build a search HashSet for speed
            var desktopSessionKeys = new HashSet<Guid>(sessionSyncs.Select(s => s.SessionKey));

            // Same greater-than flush rule as in ProcessDesktopGroups; a save runs after 2001
            // ended sessions.
            const int BATCH_SIZE = 2000;
            var saveCounter = 0;

            // Loop through the database records, but not the db hashset, we want that to live forever, evaluating everything
            foreach (var db in dbSessions)
            {
                var sessionKey = db.SessionKey;
                // A session not in the broker's list is treated as gone and is ended below.
                if (!desktopSessionKeys.Contains(sessionKey))
                {
                    // This session is effectively gone - the broker result of the session sync query was null for this session
                    // and we did not correctly capture its exit, so mark it as terminated.

                    var dbSession = new Session { SessionKey = sessionKey };
                    // The stub carries the key and the columns to write; the row is not loaded
                    // first.
                    dbSession.ConnectionState = TERMINATED_STATE;
                    dbSession.ConnectionStateChangeDate = DateTime.UtcNow;
                    dbSession.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);
                    dbSession.ExitCode = Convert.ToInt32(SessionFailureCode.NoFailure, CultureInfo.InvariantCulture);
                    dbSession.EndDate = DateTime.UtcNow;
                    // Attaching marks the stub Unchanged, so only the properties flagged
                    // IsModified below are written by the update.
                    _context.Sessions.Attach(dbSession);

                    // Match audited sessions too
                    if (db.SessionType == (int)SessionTypeCode.Application)
                    {
                        // Application sessions also close their open application instances, with
                        // the same end date as the session.
                        var dbAppSet = _context.Set<ApplicationInstance>();

                        // The open instances are loaded and changed as tracked entities, so they
                        // are saved with the session stub.
                        foreach (var dbApp in dbAppSet.Where(ap => ap.SessionKey == dbSession.SessionKey && ap.EndDate == null).ToList())
                        {
                            dbApp.EndDate = dbSession.EndDate;
                            dbApp.ModifiedDate = DateTime.UtcNow;
                        }
                    }

                    // Without these flags the attached stub would be saved with no changes.
                    _context.Entry(dbSession).Property(u => u.ConnectionState).IsModified = true;
                    _context.Entry(dbSession).Property(u => u.ConnectionStateChangeDate).IsModified = true;
                    _context.Entry(dbSession).Property(u => u.LifecycleState).IsModified = true;
                    _context.Entry(dbSession).Property(u => u.ExitCode).IsModified = true;
                    _context.Entry(dbSession).Property(u => u.EndDate).IsModified = true;

                    updated++;
                    // saveCounter counts only ended sessions, so a long run of sessions that are
                    // still live does not trigger a flush.
                    saveCounter++;

                    // Clean up stale sessions within CAS
                    if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(_context.VirtualSiteContext))
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Session Sync Event for Session Key : {0} of Type = SessionEnd", sessionKey.ToString());
                        // A separate context loads the full session so the SessionEnd payload has
                        // all its fields; the stub above only holds the changed columns.
                        using (var closeContext = DatabaseContext.DatabaseContextCreator(_context.VirtualSiteContext))
                        {
                            // ReSharper disable once MethodSupportsCancellation
                            var session = closeContext.Sessions.Find(sessionKey);
                            // closeContext is disposed without saving, so this end date only
                            // shapes the payload; the stored end date comes from the stub above.
                            session.EndDate = DateTime.UtcNow;
                            CasEventSenderHelper.SendToEventHub(closeContext.VirtualSiteContext, MonitorEventPayloadType.SessionEnd, session);
                        }
                    }
                }

                // Changes after the last flush stay pending in the context and are not saved here.
                if (saveCounter > BATCH_SIZE)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Session Data Sync - calling save changes for {0} out of sync terminated sessions.", saveCounter);

                    _repository.SaveChanges();
                    saveCounter = 0;
                }
            }

            // Keys the broker reports but the database does not have are collected for a poll by
            // id.
            var outOfSyncSessions = new List<String>();

            foreach (var session in sessionSyncs)
            {
                // Fetch associated sessions from database
                var dbSession = _context.Sessions.Find(session.SessionKey);

                // Session keys unknown to the database are skipped here and only queued.
                if (dbSession == null)
                {
                    outOfSyncSessions.Add(session.SessionKey.ToString());
                    continue;
                }

                // ConvertEnum is given 0 as its default for the broker's session state.
                var connectionState = session.SessionState.ConvertEnum<ConnectionState>(0);
                dbSession.ConnectionState = connectionState;

                // Only a newer broker change time stamps ModifiedDate and counts the session; an
                // unchanged state time leaves it uncounted.
                if (dbSession.ConnectionStateChangeDate < session.SessionStateChangeTime)
                {
                    // Update only if changed
                    dbSession.ModifiedDate = DateTime.UtcNow;
                    updated++;
                }
                // The broker time is copied even when it is older than the stored value.
                dbSession.ConnectionStateChangeDate = session.SessionStateChangeTime;

                if (dbSession.SessionIdleTime.ShouldValueBeUpdated(session.IdleSince, TimeSpan.FromMinutes(1)))
                {
                    dbSession.SessionIdleTime = session.IdleSince;
                }

                // A session the broker still reports is reopened: end date cleared and exit code
                // reset.
                dbSession.EndDate = null;

                dbSession.ExitCode = Convert.ToInt32(SessionFailureCode.NoFailure, CultureInfo.InvariantCulture);

                // For a disconnected session the current connection gets an imputed disconnect,
                // unless both code and date are already set.
                if (connectionState == Convert.ToInt32(ConnectionState.Disconnected, CultureInfo.InvariantCulture))
                {
                    // The current connection is used without a null check, so a disconnected
                    // session needs one stored.
                    var dbCurrentConnection = dbSession.CurrentConnection;
                    if (dbCurrentConnection.DisconnectCode != null && dbCurrentConnection.DisconnectDate != null)
                    {
                        continue;
                    }

                    // if disconnect code / date not reported earlier by CAS, and the session is disconnected, then marking it here against the session
                    // Known issue: VDAs 2006+ stop sending the disconnect index once the con has closed, so no connection history is seen by the monitor
                    // Marking that on the current session
                    dbCurrentConnection.DisconnectCode = 0;
                    // The disconnect is dated at the time of this sync, not at the broker's state
                    // change time.
                    dbCurrentConnection.DisconnectDate = DateTime.UtcNow;                        
                }
            }

            if (outOfSyncSessions.Count > 0)
            {                
                // The queue depends on the hosting mode: the virtual site's own queue when
                // VirtualSiteManager is initialized, the global PollingQueue otherwise.
                if (VirtualSiteManager.Initialized)
                {
                    ((VirtualSitePollingQueue)_context.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<SessionPoll>(outOfSyncSessions.ToArray());
                }
                else
                {
                    PollingQueue.AddToQueue<SessionPoll>(outOfSyncSessions.ToArray());
                }

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} sessions discovered during sync that we had no record of, triggering poll by id.", outOfSyncSessions.Count);
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Sessions had their state updated in the Monitor Database", updated);
            // The count includes ended sessions and sessions whose state time moved forward.
            return updated;
        }

        // Marks all machines that should be in state as ended
        // This is performed by genrating a set of machine sid hashes, iterating over the latest user application data, and marking
        // all machines in SQL not included in that hashset as having sessions that ended at the point of the query running to retrieve that data
        // The hashset exists partially for speed, as checking if the item is in the proper dataset is only an order 1 operation,
        // but also to get around the bugs in QueryOver, which has a tendency to spit out recursive invocations that cause stack overflows
        public int ProcessMachineSync(IList<MachineSyncPoll> machineSyncs, DateTime pollDate)
        {
            // A null list returns 0 before any machines are deleted; an empty list soft deletes
            // every VDA machine created before pollDate.
            if (machineSyncs == null)
            {
                return 0;
            }

            int updated = 0;
            // Deleted and Stub rows are left out of the query, so they are neither deleted again
            // nor touched by the state updates below.
            int deletedState = Convert.ToInt32(LifecycleState.Deleted, CultureInfo.InvariantCulture);
            int stubState = Convert.ToInt32(LifecycleState.Stub, CultureInfo.InvariantCulture);

            // Find the machine records we will be checking power state for, excluding ones that have been 
            // marked as deleted or stubbed.  Stubbed machines are removed by the stub cleanup code, and
            // should not be modified by this process, deleted can be left as they are done with
            IQueryable<Machine> evaluateMachine = _context.Machines
                .Where(m => m.LifecycleState != deletedState)
                .Where(m => m.LifecycleState != stubState)
                .Where(m => m.MachineRole == (int)MachineRoleCode.Vda)
                .Where(m => m.CreatedDate < pollDate);

            // The following is a storm in a teacup. Entity Framework caches in code IQueryables with eager evaluation, and
            // the caching mechanism when I debugged it stacks overflows due to a bug in its hashing algorithmn for the less cached query.
            // It doesn't seem to matter if its on the dbContext or the query being cached so peril the person who uses a list prior in the 
            // bigger query further down this method.
            var dbMachines = evaluateMachine.Select(m =>
                                                    new
                                                    {
                                                        m.Id,
                                                        m.Sid,
                                                        m.CurrentPowerState,
                                                        m.CurrentRegistrationState,
                                                        m.LastDeregisteredDate,
                                                        m.FaultState
                                                    })
                                            .ToDictionary(m => m.Sid);

            // Build a search HashSet for speed
            var desktopMachineSids = new HashSet<String>(machineSyncs.Select(s => s.SID));

            // If what we have is not in what we need
            foreach (var keyValuePair in dbMachines)
            {
                // The dictionary is keyed by Sid, built with ToDictionary, which throws if two
                // such machines share a Sid.
                var dbMachine = keyValuePair.Value; // Invisible to static analysis tools, not a big concern to null reference exception, all subsequent code exceptions based on the null will still complain

                // Machines the broker no longer reports are soft deleted.
                if (!desktopMachineSids.Contains(dbMachine.Sid))
                {
                    // Set machine to deleted (do it directly, no point in wasting time loading it to modify it)
                    var machine = new Machine
                                  {
                                      Id = dbMachine.Id,
                                      Sid = dbMachine.Sid,
                                      LifecycleState = deletedState,
                                      ModifiedDate = DateTime.UtcNow,
                                      MachineRole = (int)MachineRoleCode.Vda,
                                      FaultState = (int)MachineFaultStateCode.NoFault,
                                      FailureDate = null
                                  };
                    // The stub is attached Unchanged, so only the properties flagged below are
                    // written; its FaultState and FailureDate values are set for the fault helper.
                    _context.Machines.Attach(machine);

                    // Any open fault on the machine is closed at the poll date instead of the
                    // current time.
                    EventUploadHelper.EndMachineFaultState(_context, pollDate, machine);

                    // Only LifecycleState and ModifiedDate are marked here.
                    _context.Entry(machine).Property(u => u.LifecycleState).IsModified = true;
                    _context.Entry(machine).Property(u => u.ModifiedDate).IsModified = true;

                    // The deleted event carries the stub, so only the fields set on it have
                    // values.
                    if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                    {
                        CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineDeletedEvent, machine);
                    }

                    updated++;
                }
            }

            var outOfSyncMachines = new List<String>();

            // Iterate through all our broker results, updating all machines that are incorrect
            foreach (var machine in machineSyncs)
            {
                var machineSid = machine.SID;
                // Sids the database does not have are queued for a poll by id instead of being
                // inserted here.
                if (!dbMachines.ContainsKey(machineSid))
                {
                    outOfSyncMachines.Add(machine.SID);
                }
                else
                {
                    var dbMachine = dbMachines[machineSid];

                    bool update = false;

                    // The broker values are converted with ConvertEnum, each given its own
                    // default; the fault state defaults to NoFault.
                    var newCurrentPowerState = machine.PowerState.ConvertEnum<PowerStateCode>(0);
                    var newCurrentRegistrationState = machine.RegistrationState.ConvertEnum<RegistrationState>(0);
                    var newFaultState = machine.FaultState.ConvertEnum<MachineFaultStateCode>((int)MachineFaultStateCode.NoFault);
                    // The value the broker reports for the deregistration reason is converted with
                    // 1002 as the default.
                    var newLastDeregisteredCode = machine.LastDeregistrationReason.ConvertEnum<DeregistrationReasonCode>(1002);

                    // A stub with the key fields; it is attached only once a change is found, so
                    // unchanged machines add nothing to the context.
                    var machineToBeUpdated = new Machine
                    {
                        Id = dbMachine.Id,
                        Sid = dbMachine.Sid,
                        MachineRole = (int)MachineRoleCode.Vda
                    };

                    // Compared against the projected values loaded above, not against tracked
                    // entities.
                    if (dbMachine.CurrentPowerState != newCurrentPowerState)
                    {
                        // Update power state
                        machineToBeUpdated.CurrentPowerState = newCurrentPowerState;
                        machineToBeUpdated.PowerStateChangeDate = DateTime.UtcNow;

                        // The stub must be tracked before its properties can be flagged; the
                        // update flag makes sure it is attached once even when several fields
                        // change.
                        _context.Machines.Attach(machineToBeUpdated);

                        update = true;

                        _context.Entry(machineToBeUpdated).Property(u => u.CurrentPowerState).IsModified = true;
                        _context.Entry(machineToBeUpdated).Property(u => u.PowerStateChangeDate).IsModified = true;
                    }

                    // A registration change is written and also published as a hard registration
                    // or deregistration event.
                    if (dbMachine.CurrentRegistrationState != newCurrentRegistrationState)
                    {
                        // Update registration state
                        machineToBeUpdated.CurrentRegistrationState = newCurrentRegistrationState;
                        machineToBeUpdated.RegistrationStateChangeDate = DateTime.UtcNow;
                        // Attaches only when the power state block above did not already do it.
                        if (!update)
                        {
                            _context.Machines.Attach(machineToBeUpdated);
                            update = true;
                        }
                        _context.Entry(machineToBeUpdated).Property(u => u.CurrentRegistrationState).IsModified = true;
                        _context.Entry(machineToBeUpdated).Property(u => u.RegistrationStateChangeDate).IsModified = true;

                        // The event payload is the stub, so it carries only the key fields and the
                        // values set on it so far.
                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            // Publish MachineRegistered or MachineDeRegistered Event
                            if (machineToBeUpdated.CurrentRegistrationState == (int)RegistrationState.Registered)
                            {
                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineHardRegistrationEvent, machineToBeUpdated);
                            }
                            else
                            {
                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineDeRegistrationEvent, machineToBeUpdated);
                            }
                        }
                    }

                    // A different last deregistration time writes both the time and the converted
                    // reason code.
                    if (dbMachine.LastDeregisteredDate != machine.LastDeregistrationTime)
                    {
                        machineToBeUpdated.LastDeregisteredDate = machine.LastDeregistrationTime;
                        machineToBeUpdated.LastDeregisteredCode = newLastDeregisteredCode;
                        if (!update)
                        {
                            _context.Machines.Attach(machineToBeUpdated);
                            update = true;
                        }
                        _context.Entry(machineToBeUpdated).Property(u => u.LastDeregisteredDate).IsModified = true;
                        _context.Entry(machineToBeUpdated).Property(u => u.LastDeregisteredCode).IsModified = true;
                    }


                    // There has been a change in the machine fault state
                    if (newFaultState != dbMachine.FaultState)
                    {
                        // End the prior fault state if it there was one
                        if (dbMachine.FaultState != (int)MachineFaultStateCode.NoFault)
                        {
                            // The prior fault is closed on the stub, which may not be attached yet
                            // when only the fault state changed.
                            EventUploadHelper.EndMachineFaultState(_context, DateTime.UtcNow, machineToBeUpdated);
                        }

                        // Start the new fault state if there is one
                        if (newFaultState != (int)MachineFaultStateCode.NoFault)
                        {
                            // Attached before the fault is started so the new fault state is
                            // written through a tracked entity.
                            if (!update)
                            {
                                _context.Machines.Attach(machineToBeUpdated);
                                update = true;
                            }

                            EventUploadHelper.StartMachineFaultState(_context, (MachineFaultStateCode)newFaultState, (DeregistrationReasonCode)newLastDeregisteredCode, DateTime.UtcNow, machineToBeUpdated);
                        }

                        if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(_context.VirtualSiteContext))
                        {
                            // Publish MachineFaultStateChanged Event
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.MachineFaultStateChangeEvent, machineToBeUpdated);
                        }
                    }
                    else if (newFaultState == (int)MachineFaultStateCode.NoFault)
                    {
                        // If there is no current state end the fault if needed
                        var faultStateHasEnded = EventUploadHelper.EndMachineFaultState(_context, DateTime.UtcNow, machineToBeUpdated);
                        // When the helper reports that an open fault was closed, FaultState and
                        // FailureDate are flagged so the cleared values are written.
                        if (faultStateHasEnded)
                        {
                            if (!update)
                            {
                                _context.Machines.Attach(machineToBeUpdated);
                                update = true;
                            }
                            _context.Entry(machineToBeUpdated).Property(u => u.FaultState).IsModified = true;
                            _context.Entry(machineToBeUpdated).Property(u => u.FailureDate).IsModified = true;
                        }
                    }

                    if (update)
                    {
                        // ModifiedDate is set and flagged directly because the stub is only partly
                        // marked; UpdateModifiedDate checks the entry state instead.
                        machineToBeUpdated.ModifiedDate = DateTime.UtcNow; // Do not use extension method here, won't see edge case check
                        _context.Entry(machineToBeUpdated).Property(u => u.ModifiedDate).IsModified = true;
                        updated++;
                    }
                }
            }

            // Same queue choice as in ProcessSessionSync, here for machine polls.
            if (outOfSyncMachines.Count > 0)
            {
                if (VirtualSiteManager.Initialized)
                {                   
                    ((VirtualSitePollingQueue)_context.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<MachinePoll>(outOfSyncMachines.ToArray());
                }
                else
                {
                    PollingQueue.AddToQueue<MachinePoll>(outOfSyncMachines.ToArray());
                }

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} machines discovered during sync that we had no record of, triggering poll by id.", outOfSyncMachines.Count);
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} machines had their state updated in the Monitor Database", updated);

            // Counts soft deleted machines plus machines with at least one written change.
            return updated;
        }

        /// <summary>
        /// Insert or update Applications in Monitor Database
        /// </summary>
        /// <param name="applications"></param>
        /// <returns></returns>
        public int ProcessApplications(IList<Application> applications)
        {
            // Returns 0 for a null list.
            if (applications == null)
            {
                return 0;
            }

            int added = 0;
            int modified = 0;

            #region Data Ingestion

            foreach (var application in applications)
            {
                // Try to find it first
                Application dbApplication = _context.Applications.Find(application.Id);

                bool exists = true;

                // Stays New for a new application; for a stored one it becomes the stored state
                // and decides whether a Created or Changed event is sent.
                LifecycleState oldLifeCycleState = LifecycleState.New;
                // Computed before the copy below so it compares old and new values; only name,
                // published name, path and enabled state count.
                bool appPropertiesChanged = false;

                if (dbApplication == null)
                {
                    exists = false;
                    // Unknown application: the incoming object is added as the entity.
                    dbApplication = application;
                }
                else
                {
                    // The order of these changes via Studio is very specific. If you change one property, changes to one property may incure multiple broker messages.
                    // No point in any messaging if nothing has really changed
                    appPropertiesChanged = dbApplication.Name != application.Name
                        || dbApplication.PublishedName != application.PublishedName
                        || dbApplication.Path != application.Path
                        || dbApplication.Enabled != application.Enabled;

                    // Read before LifecycleState is overwritten with Active.
                    oldLifeCycleState = (LifecycleState)dbApplication.LifecycleState;

                    dbApplication.Enabled = application.Enabled;
                    dbApplication.Name = application.Name;
                    dbApplication.ApplicationType = application.ApplicationType;
                    dbApplication.AdminFolder = application.AdminFolder;
                    dbApplication.Id = application.Id;
                    dbApplication.PublishedName = application.PublishedName;
                    dbApplication.BrowserName = application.BrowserName;
                    dbApplication.Path = application.Path;
                }

                dbApplication.LifecycleState = Convert.ToInt32(LifecycleState.Active, CultureInfo.InvariantCulture);

                // The group list is rebuilt from this poll, so the application's group membership
                // ends up exactly as reported.
                var dbDesktopGroups = new List<DesktopGroup>();

                if (application.DesktopGroups != null)
                {
                    foreach (var desktopGroup in application.DesktopGroups)
                    {
                        var groupId = desktopGroup.Id;
                        var dbDesktopGroup = _context.DesktopGroups.Find(groupId);

                        // A group the database does not know becomes a New placeholder, reported
                        // later by ProcessDesktopGroups as added.
                        if (dbDesktopGroup == null)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Referenced desktop group does not exist - adding new DesktopGroup. App Id {0}, Group Uid {1}.", dbApplication.Id, groupId);
                            desktopGroup.LifecycleState = Convert.ToInt32(LifecycleState.New, CultureInfo.InvariantCulture);
                            dbDesktopGroups.Add(desktopGroup);
                        }
                        else
                        {
                            dbDesktopGroups.Add(dbDesktopGroup);
                        }
                    }
                }

                if (dbApplication.DesktopGroups == null)
                {
                    dbApplication.DesktopGroups = new List<DesktopGroup>();
                }

                // Replaces the whole collection; an application reported with null DesktopGroups
                // ends up linked to no groups.
                dbApplication.DesktopGroups = dbDesktopGroups;

                if (exists)
                {
                    // The modified count follows the entity state, while the Changed event below
                    // follows appPropertiesChanged, so the two can differ.
                    if (UpdateModifiedDate(dbApplication))
                    {
                        modified++;
                    }

                    // Publish Application Changed Event
                    if (appPropertiesChanged &&
                        (oldLifeCycleState != LifecycleState.New))
                    {                        
                        try
                        {
                            // Application events use the DataIngestionFeatureCheck gate instead of
                            // the operational data ingestion check used above.
                            if (CasEventSenderHelper.DataIngestionFeatureCheck(_context.VirtualSiteContext))
                            {
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Changed (BrokerApplicationChanged) payloads to EventHub");
                                CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.BrokerApplicationChanged, dbApplication);
                            }
                        }
                        catch (Exception ex)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send Application Changed payloads to EventHub for application: {0}. Error Details : {1}.", application.Id, ex.ToString());
                        }
                    }
                }
                else
                {
                    // Tracked only; written by a later SaveChanges.
                    _context.Applications.Add(dbApplication);
                    added++;
                }

                // Publish ApplicationCreated Event
                if (oldLifeCycleState == LifecycleState.New)
                {                   
                    // Sent for new applications and for stored placeholders still in state New,
                    // such as those created by ProcessApplicationInstances; a placeholder sends it
                    // on each poll until a save stores it as Active.
                    try
                    {
                        if (CasEventSenderHelper.DataIngestionFeatureCheck(_context.VirtualSiteContext))
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Created (BrokerApplicationCreated) payloads to EventHub");
                            CasEventSenderHelper.SendToEventHub(_context.VirtualSiteContext, MonitorEventPayloadType.BrokerApplicationCreated, dbApplication);
                        }
                    }
                    catch (Exception ex)
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send ApplicationCreated in studio payloads to EventHub for Application: {0}. Error Details : {1}.", application.Id, ex.ToString());
                    }
                }
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Applications added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Applications modified in the Monitor Database", modified);

            #endregion

            return modified + added;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Stamps ModifiedDate with the current UTC time and returns true only when the entry state
        /// is Modified; Added, Unchanged and other states return false and leave the date as it is.
        /// </summary>
        private bool UpdateModifiedDate<T>(T instance) where T : EntityBase
        {
            // Update if modified
            if (_context.Entry(instance).State == System.Data.Entity.EntityState.Modified)
            {
                instance.ModifiedDate = DateTime.UtcNow;
                return true;
            }

            return false;
        }

        #endregion

        // These are applications in sql which no longer are running or are ended in the VDA -  more work is needed to get a complete picture of 
        // application states from the application state perspective
        public int ProcessApplicationInstances(IList<ApplicationInstancePoll> applicationInstancePolls, DateTime pollDate)
        {
            // applicationInstancePolls has no null check, so a null list throws at the foreach
            // below.
            int added = 0;
            int ended = 0;

            #region Data Ingestion

            // Try to find all existing application instances and group them by sessionkey/applicationId

            // First, get all existing db records without eager evaluation so we dont pull up tons of memory for eg the app detail
           IQueryable<ApplicationInstance> evaluateAppInstances = _context.ApplicationInstances.Where(a => a.EndDate == null)
                .Where(a => a.CreatedDate < pollDate);

            // Projects only Id, session key and application id so the full instance rows are not
            // loaded; the query stays unexecuted until used.
            var dbAppInstances = evaluateAppInstances.Select(a =>
                                                                          new
                                                                          {
                                                                              a.Id,
                                                                              a.SessionKey,
                                                                              a.ApplicationId
                                                                          });

            // Groups open instances by session and application so their counts can be compared
            // with the broker's instance counts.
            var evaluateGroupedAppInstances = dbAppInstances.GroupBy(g => new { g.SessionKey, g.ApplicationId });

            // Materialized once; the Visited flag on each group records whether the poll mentioned
            // that pair.
            List<GroupedApplicationInstance> groupedAppInstances = evaluateGroupedAppInstances                                                                          
                                                                          .Select(grp => new GroupedApplicationInstance
                                                                          {
                                                                              SessionKey = grp.Key.SessionKey,
                                                                              ApplicationId = grp.Key.ApplicationId,
                                                                              Count = grp.Count(),
                                                                              Visited = false
                                                                          })
                                                                          .ToList();

            // Remove these as we process them and what remains is orphaned in the database and will be removed at the end of the process.
            var toDelete = new List<long>();

            // Iterate through db list checking each item of data in broker query is the same, create additional entries for those that are case differences..
            foreach (var item in applicationInstancePolls)
            {
                Guid sessionKey = item.SessionKey;
                Guid appId = item.ApplicationUUID;
                // The broker reports a count per session and application, not individual
                // instances.
                int instancesInBroker = item.Instances;

                // Find the equivalent record
                var instanceRecord = groupedAppInstances.Find(a => a.SessionKey == sessionKey && a.ApplicationId == appId);

                if (instanceRecord != null)
                {
                    int instancesInDb = instanceRecord.Count;

                    // The difference decides the action; for example broker 4 and database 1 adds
                    // three instances, broker 3 and database 5 ends two.
                    int toAdd = instancesInBroker - instancesInDb;

                    if (toAdd > 0)
                    {
                        // Add some more records
                        for (int i = 0; i < toAdd; i++)
                        {
                            // Create - save over the loop
                            ApplicationHelper.CreateApplicationInstance(_context, appId, sessionKey, pollDate);
                            added++;
                        }
                    }
                    else if (toAdd < 0)
                    {
                        // Delete some 
                        int absToRemove = Math.Abs(toAdd);
                        // The query runs when AddRange enumerates it; there is no ordering, so
                        // which of the open instances are ended is left to the database.
                        IQueryable<long> recordstoDelete = dbAppInstances.Where(a => a.SessionKey == sessionKey && a.ApplicationId == appId).Select(f => f.Id).Take(absToRemove);
                        toDelete.AddRange(recordstoDelete);
                    }

                    // Visited groups are left out of the orphan sweep below.
                    instanceRecord.Visited = true;
                }
                else
                {
                    // This should never really happen - the session probably exists, but in order to be safe create a session
                    Session dbSession = _context.Sessions.Local.FirstOrDefault(s => s.SessionKey == sessionKey) ?? _context.Sessions.Find(sessionKey);

                    // The Local check comes first so a session added earlier in this loop, and not
                    // yet saved, is reused instead of being added twice.
                    if (dbSession == null)
                    {
                        dbSession = new Session
                        {
                            SessionKey = sessionKey,
                            StartDate = pollDate,
                            LifecycleState = (int)LifecycleState.New,
                            SessionType = (int)SessionTypeCode.Application
                        };
                        _context.Sessions.Add(dbSession);
                    }

                    // Same Local-then-Find lookup for the application, so one placeholder is added
                    // per application id.
                    Application application = _context.Applications.Local.FirstOrDefault(a => a.Id == appId) ?? _context.Applications.Find(appId);

                    if (application == null)
                    {
                        // A placeholder with empty names and state New; ProcessApplications later
                        // fills it in and sends its Created event.
                        application = new Application() { Id = appId, LifecycleState = (int)LifecycleState.New, Name = string.Empty, PublishedName = string.Empty };
                        _context.Applications.Add(application);
                    }

                    // Create app instances - save over the loop
                    for (int i = 0; i < instancesInBroker; i++)
                    {
                        // Creates as many instances as the broker reports for the pair.
                        ApplicationHelper.CreateApplicationInstance(_context, application.Id, dbSession.SessionKey, pollDate);
                        added++;
                    }
                }
            }

            // Any items not visited in the group list are orphans, set them for removal
            foreach (IQueryable<long> instanceRecordsToDelete in from instanceRecord in groupedAppInstances where !instanceRecord.Visited
                                                                 let orphanedGroup = (from a in dbAppInstances where a.SessionKey == instanceRecord.SessionKey && a.ApplicationId == instanceRecord.ApplicationId select a.Id)
                                                                 select orphanedGroup)
            {
                // Every open instance of a pair the poll did not mention is queued to be ended.
                toDelete.AddRange(instanceRecordsToDelete);                
            }

            // Remove all the application instances that were not matched in the application instance poll
            try
            {
                // Remove all these orphaned records
                ended += toDelete.Count;

                // ended is counted before the updates run, so it reflects the queued ids even when
                // an update fails.
                if (toDelete.Count > 0)
                {
                    // getting the number of iterations needed for batch updates
                    var batchSize = 1000;
                    var batchExecution = 0;

                    // Batches of 1000; for example 2500 ids give three updates of 1000, 1000 and
                    // 500.
                    while (batchExecution < toDelete.Count)
                    {
                        // The batch is a lazy Skip/Take over toDelete, evaluated when the update
                        // query is built.
                        IEnumerable<long> batchList = toDelete.Skip(batchExecution).Take(batchSize);
                        // The EntityFramework.Extensions Update runs an UPDATE directly in the
                        // database, outside the change tracker and without waiting for
                        // SaveChanges, setting EndDate to the poll date.
                        _context.ApplicationInstances.Where(a => batchList.Contains(a.Id)).Update(ai => new ApplicationInstance { EndDate = pollDate });

                        batchExecution += batchSize;
                    }
                }
            }
            catch (NullReferenceException nullReferenceEx)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception removing old app instance records, {0}", nullReferenceEx);
            }

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Application Instances added to the Monitor Database", added);
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("{0} Application Instances marked as ended in the Monitor Database", ended);

            #endregion

            // Adds created instances to ended instances; instances matching the broker count add
            // nothing.
            return added + ended;
        }
    }
}
