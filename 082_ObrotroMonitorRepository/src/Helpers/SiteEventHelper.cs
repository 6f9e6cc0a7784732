/*
 * Applies broker site events to the monitoring database through an Entity Framework
 * DatabaseContext, with one static handler per payload type. Create handlers insert an Untracked
 * stub row unless the key already exists. Delete handlers keep the row, mark it Tracked and detach
 * related machines. Machine change handlers find or create the machine through EventUploadHelper
 * and copy the new state from the payload. Most handlers then forward the entity, or a payload
 * built from it, to CasEventSenderHelper.SendToEventHub when a feature check on the site context
 * passes. Handlers return a count, usually 1 when handled and 0 when skipped, and only some of
 * them call SaveChanges themselves.
 */
using Obrotro.Monitor.Model;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Obrotro.Monitor.DataModel;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.WorkspaceAnalytics.Common;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using System.Globalization;
using Obrotro.Monitor.InterService;
using System.Web.Script.Serialization;
using Obrotro.Monitor.Notifications;
using Obrotro.Monitor.Notifications.Interfaces;
using System.Net.Mail;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Every member is static, and all state lives in the DatabaseContext passed into each call.
    /// Handlers that share a context also share its pending, unsaved changes.
    /// </summary>
    public static class SiteEventHelper
    {
        #region Private constants
        /// <summary>
        /// Used both as the feature name checked before processing hypervisor alerts and as the
        /// prefix of the notification template id. A metric whose ToString() is X maps to template
        /// id HypervisorHealthX.
        /// </summary>
        private const string _hypervisorHealth = "HypervisorHealth";
        #endregion

        /// <summary>
        /// Returns 0 and changes nothing when a catalog with the payload's id already exists, so a
        /// repeated create event does no harm. Otherwise it adds an Untracked stub with only the id
        /// set, saves at once and returns 1.
        /// </summary>
        public static int ProcessBrokerCatalogCreated(DatabaseContext context, BrokerCatalogCreatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Catalog create event received for catalog: {0}.", payload.CatalogId);

            // Find checks the context's tracked entities before querying the database, so a stub
            // added earlier on the same context also counts as existing.
            Catalog c = context.Catalogs.Find(payload.CatalogId);
            if (c != null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Catalog create event received for catalog that already exists: {0}.", payload.CatalogId);
                return 0;
            }

            c = context.Catalogs.Create();
            c.Id = payload.CatalogId;
            // Convert.ToInt32 on the enum gives its underlying integer, the same value the direct
            // (int) casts elsewhere in this class produce.
            c.LifecycleState = Convert.ToInt32(Model.Enums.LifecycleState.Untracked, CultureInfo.InvariantCulture);
            context.Catalogs.Add(c);
            context.SaveChanges();
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Catalog create event created stub for catalog: {0}.", payload.CatalogId);

            return 1;
        }

        /// <summary>
        /// Accepts the base payload type and casts it down; any payload that is not a
        /// BrokerCatalogDeletedPayload throws InvalidCastException here.
        /// </summary>
        public static int ProcessBrokerCatalogDeleted(DatabaseContext context, EventPayload payload)
        {
            return ProcessBrokerCatalogDeleted(context, (BrokerCatalogDeletedPayload)payload);
        }

        /// <summary>
        /// Always returns 1, even when the catalog id is unknown. The implicit machine deletion
        /// runs before the lookup, and it runs whether or not the catalog row exists.
        /// </summary>
        public static int ProcessBrokerCatalogDeleted(DatabaseContext context, BrokerCatalogDeletedPayload payload)
        {
            // Process any site brokering events that need to be tracked implicitly for a catalog being deleted
            ImplicitEventHelper.ProcessMachineDeleteByCatalog(context, payload.CatalogId, payload.EventTime);

            //Find the catalog
            Catalog c = context.Catalogs.Find(payload.CatalogId);
            if (c != null)
            {
                // A deleted catalog stays as a row and only moves to Tracked. It is saved before
                // the same entity is handed to CAS.
                c.LifecycleState = (int)Model.Enums.LifecycleState.Tracked;
                c.ModifiedDate = DateTime.UtcNow;
                context.SaveChanges();

                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Catalog delete event received for catalog uid: {0}.", payload.CatalogId);

                // This send is gated on operational data ingestion and has no try/catch. A failure
                // here reaches the caller after the catalog change has already been saved.
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                {
                    // Send delete data to CAS
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.CatalogDeletedEvent, c);
                }
            }

            return 1;

        }

        /// <summary>
        /// Follows the same pattern as catalogs: returns 0 for an existing group. Otherwise it adds
        /// an Untracked group whose created and modified dates both take the event time, and saves
        /// it immediately.
        /// </summary>
        public static int ProcessBrokerDesktopGroupCreated(DatabaseContext context, BrokerDesktopGroupCreatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Group create event received for group: {0}.", payload.DesktopGroupId);

            // The id comes straight from the payload and is used as the primary key for Find.
            DesktopGroup g = context.DesktopGroups.Find(payload.DesktopGroupId);
            if (g != null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Group create event received for group that already exists: {0}.", payload.DesktopGroupId);
                return 0;
            }

            g = context.DesktopGroups.Create();
            g.Id = payload.DesktopGroupId;
            g.LifecycleState = (int)Model.Enums.LifecycleState.Untracked;
            g.CreatedDate = payload.EventTime;
            g.ModifiedDate = payload.EventTime;
            context.DesktopGroups.Add(g);
            context.SaveChanges();
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Group create event processed for group: {0}.", payload.DesktopGroupId);

            return 1;
        }

        /// <summary>
        /// Returns 1 whether or not the group exists. The state and date changes are made on a
        /// tracked entity without calling SaveChanges, so they reach the database only when
        /// SaveChanges is next called on this context.
        /// </summary>
        public static int ProcessBrokerDesktopGroupDeleted(DatabaseContext context, BrokerDesktopGroupDeletedPayload payload)
        {
            // Find machines in the site that are assigned to the group, and are not tracked, and are recently active, untrack
            ImplicitEventHelper.ProcessMachineRemovedFromGroup(context, payload.DesktopGroupId, payload.EventTime);
           
            //Find the desktop group
            DesktopGroup g = context.DesktopGroups.Find(payload.DesktopGroupId);
            if (g != null)
            {
                g.LifecycleState = (int)Model.Enums.LifecycleState.Tracked;
                g.ModifiedDate = DateTime.UtcNow;
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Desktop Group delete event received for group uid: {0}.", payload.DesktopGroupId);
                
                // This send is gated on the performance analytics feature, not on the ingestion
                // checks used by the other delete handlers.
                if (CasEventSenderHelper.PerformanceAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    // Send delete data to CAS
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.DeliveryGroupDeleted, g);
                }
            }

            return 1;
        }

        /// <summary>
        /// The machine row is found or stubbed by EventUploadHelper. No machine field is changed
        /// here; the handler only forwards the resolved machine to CAS.
        /// </summary>
        public static int ProcessBrokerMachineCreatedChange(DatabaseContext context, BrokerMachineCreatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Machine create event received for machine: {0}.", payload.MachineSid);

            // Find machine by SID or create a new stub.
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // Failures in the feature check or in the send are logged and swallowed, so the
            // handler still returns 1 and the machine stub stays in the context.
            try
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachineCreated opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineCreatedEvent, machine);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachineCreated payload to EventHub for machine-Sid: {0}. Error Details : {1}.", payload.MachineSid, e.ToString());
            }
            return 1;
        }
        public static int ProcessBrokerMachineAssignedChange(DatabaseContext context, BrokerMachineAssignedChangedPayload payload)
        {
            // Find machine by SID or create a new stub.
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // Copies the assignment flag. ModifiedDate takes the broker's event time rather than
            // the current clock, so the row records when the change happened at the broker.
            machine.IsAssigned = payload.IsAssigned;
            machine.ModifiedDate = payload.EventTime;

            try
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachineAssignedChange opEvent data to CAS ");
                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineAssignedChanged, machine);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachineAssignedChange payload to EventHub for machine-Sid: {0}. Error Details : {1}.", payload.MachineSid, e.ToString());
            }
            return 1;
        }

        public static int ProcessBrokerMachineMaintenanceModeChange(DatabaseContext context,
            BrokerMachineMaintenanceModeChangedPayload payload)
        {
            // Finds the machine or creates a stub, so a maintenance change for an unseen SID still
            // produces a machine row.
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            machine.IsInMaintenanceMode = payload.IsInMaintenanceMode;
            machine.ModifiedDate = payload.EventTime;

            // Unlike the neighbouring handlers, this send has no try/catch, so an exception on the
            // infrastructure analytics path reaches the caller.
            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineMaintenanceModeChangeEvent, machine);
            }

            return 1;
        }

        public static int ProcessBrokerMachineWindowsConnectionSettingChange(DatabaseContext context, BrokerMachineWindowsConnectionSettingChangedPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // The payload's enum value is stored as its integer.
            machine.WindowsConnectionSetting = (int)payload.WindowsConnectionSetting;
            machine.ModifiedDate = payload.EventTime;

            try
            {
                   StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachineWindowsConnectionSettingChange opEvent data to CAS ");
                   if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                     CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineWindowsConnectionSettingChanged, machine);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachineWindowsConnectionSettingChange payload to EventHub for machine-Sid: {0}. Error Details : {1}.", payload.MachineSid, e.ToString());
            }
            return 1;
        }

        public static int ProcessBrokerMachinePvDStateChange(DatabaseContext context, BrokerMachinePvDStateChangedPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // Only the PreparingImage state sets IsPreparing; every other PvD state clears it to
            // false.
            machine.IsPreparing = payload.PvdState == Fma.Monitor.BrokerCodes.PvdStateCode.PreparingImage;
            machine.ModifiedDate = payload.EventTime;

            try
            {
                   StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerMachinePvDStateChange opEvent data to CAS ");
                   if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                        CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachinePvDStateChanged, machine);
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerMachinePvDStateChange payload to EventHub for machine-Sid: {0}. Error Details : {1}.", payload.MachineSid, e.ToString());
            }
            return 1;
        }

        public static int ProcessBrokerMachineFaultStateChange(DatabaseContext context, BrokerMachineFaultStateChangedPayload payload)
        {
            // The deregistration reason is computed before the branch but is only passed on when a
            // new fault starts. For example, a machine whose LastDeregisteredCode equals
            // UnknownReasonCode yields InternalError500Undefined, and any other stored code is
            // cast back to the enum unchanged.
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // NOTE: This check is gross, but in some event payloads, broker fails to supply a valid reason.  E.g. if
            // the payload contains an unknown reason code AND the machine's previous deregistration code was unknown,
            // we go ahead and substitute our custom (undefined) reason code.  This only applies to state changes from
            // healthy to something else, as fault state DB entities are only created in that case.  This .ctor will
            // gracefully deal with coercing the reason.
            Fma.Monitor.BrokerCodes.DeregistrationReasonCode reasonCode =
                (machine.LastDeregisteredCode == (int)Fma.Monitor.BrokerCodes.DeregistrationReasonCode.UnknownReasonCode
                    ? Fma.Monitor.BrokerCodes.DeregistrationReasonCode.InternalError500Undefined
                    : (Fma.Monitor.BrokerCodes.DeregistrationReasonCode)machine.LastDeregisteredCode);

            if (payload.FaultState != Fma.Monitor.BrokerCodes.MachineFaultStateCode.None)
            {
                // Create a fault state record if the broker has reported a new (non-healthy) fault state
                EventUploadHelper.StartMachineFaultState(context, payload.FaultState, reasonCode, payload.EventTime, machine);
            }
            else
            {
                // If healthy : mark the active fault state record as ended (we don't care about the specific
                // reason code that no longer applies in this scenario).
                EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);
            }
            // The send happens after the fault-state record is started or ended, so the machine
            // passed to CAS already carries that update.
            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineFaultStateChangeEvent, machine);
            }
            return 1;
        }

        /// <summary>
        /// Both the group and the machine are found or stubbed, so the event succeeds even if
        /// neither has been seen before. The resolved group is then set as the machine's group
        /// reference.
        /// </summary>
        public static int ProcessBrokerMachineAddedToGroup(DatabaseContext context, BrokerMachineAddedToGroupPayload payload)
        {
            DesktopGroup dummy = EventUploadHelper.FindOrCreateGroup(context, payload.DesktopGroupId, eventTime: payload.EventTime);
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);
            machine.DesktopGroup = dummy;

            machine.ModifiedDate = payload.EventTime;


            // This send is not wrapped in a try/catch, and nothing is saved here.
            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineAddedToDesktopGroupEvent, machine);
            }

            return 1;
        }

        /// <summary>
        /// The implicit deregistration with MachineDeletedFromSite runs before the lookup, even
        /// when no machine row exists. A found machine stays as a row moved to Tracked and loses
        /// its group. Its fault state is cleared to None and FailureDate is removed, and any open
        /// fault-state record is ended at the event time.
        /// </summary>
        public static int ProcessBrokerMachineDeleted(DatabaseContext context, BrokerMachineDeletedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Machine delete event received for machine sid: {0}.", payload.MachineSid);

            var id = payload.MachineSid;

            ImplicitEventHelper.ProcessMachineDeregisterBySid(
                context,
                payload.MachineSid,
                payload.EventTime,
                Fma.Monitor.BrokerCodes.DeregistrationReasonCode.MachineDeletedFromSite);

            // FindMachine does not create a stub, so a delete for an unknown SID changes nothing
            // beyond the implicit deregistration.
            Machine machine = EventUploadHelper.FindMachine(context, id);
            if (machine != null)
            {
                machine.LifecycleState = (int)Model.Enums.LifecycleState.Tracked;

                // Make sure that we load the foreign key properly in EF. Explicitly set to null because otherwise
                // the entity in EF will really be deleted, cascading into the other important tables.
                context.Entry(machine).Reference(m => m.DesktopGroup).Load();
                machine.DesktopGroup = null;
                machine.ModifiedDate = DateTime.UtcNow;

                // Fault fields on the machine are reset directly, and EndMachineFaultState then
                // closes the active record at the event time.
                machine.FaultState = (int)Fma.Monitor.BrokerCodes.MachineFaultStateCode.None;
                machine.FailureDate = null;
                EventUploadHelper.EndMachineFaultState(context, payload.EventTime, machine);

                if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineDeletedEvent, machine);
                }
            }

            return 1;
        }

        /// <summary>
        /// Unlike the delete handler, this keeps the machine's lifecycle and fault state; only the
        /// group link and the modified date change. It runs the same implicit deregistration first
        /// and saves only when the machine exists.
        /// </summary>
        public static int ProcessBrokerMachineRemovedFromGroup(DatabaseContext context, BrokerMachineRemovedFromGroupPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Machine removed from group for machine sid: {0}.", payload.MachineSid);

            var id = payload.MachineSid;

            ImplicitEventHelper.ProcessMachineDeregisterBySid(
                context,
                payload.MachineSid,
                payload.EventTime,
                Fma.Monitor.BrokerCodes.DeregistrationReasonCode.MachineDeletedFromSite);

            Machine machine = EventUploadHelper.FindMachine(context, id);
            if (machine != null)
            {
                // Make sure that we load the foreign key properly in EF. Explicitly set to null because otherwise
                // the entity in EF will really be deleted, cascading into the other important tables.
                context.Entry(machine).Reference(m => m.DesktopGroup).Load();
                machine.ModifiedDate = DateTime.UtcNow;

                // The CAS send happens before DesktopGroup is cleared, so the machine passed to it
                // still references the group it is leaving.
                if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
                {
                    CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineRemovedFromDesktopGroupEvent, machine);
                }

                machine.DesktopGroup = null;

                // SaveChanges writes the nulled group reference and the new ModifiedDate, together
                // with anything else pending on the context.
                context.SaveChanges();
            }

            return 1;
        }

        /// <summary>
        /// Follows the same pattern as the other create handlers: returns 0 if the id exists.
        /// Otherwise it adds an Untracked stub stamped with the current UTC time rather than the
        /// event time, and saves it immediately.
        /// </summary>
        public static int ProcessBrokerHypervisorConnectionCreated(
            DatabaseContext context,
            BrokerHypervisorConnectionCreatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit(
                "Hypervisor Connection {0} create event received.",
                payload.HypervisorId);

            var hypervisorUniqueId = payload.HypervisorId;

            var hypervisor = context.Hypervisors.Find(hypervisorUniqueId);

            if (hypervisor != null)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Hypervisor Connection {0} already exists.", payload.HypervisorId);
                return 0;
            }

            hypervisor = context.Hypervisors.Create();
            hypervisor.Id = payload.HypervisorId;
            hypervisor.LifecycleState = Convert.ToInt32(Model.Enums.LifecycleState.Untracked, CultureInfo.InvariantCulture);
            hypervisor.ModifiedDate = DateTime.UtcNow;
            context.Hypervisors.Add(hypervisor);

            context.SaveChanges();

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Hypervisor Connection {0} stubbed in database", payload.HypervisorId);

            return 1;
        }

        /// <summary>
        /// Returns the number of machines that referenced the hypervisor, or 0 when the hypervisor
        /// is unknown. The hypervisor row is kept and moved to Tracked, and nothing is saved here.
        /// </summary>
        public static int ProcessBrokerHypervisorConnectionDeleted(
            DatabaseContext context,
            BrokerHypervisorConnectionDeletedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Hypervisor Connection {0} delete event received.", payload.HypervisorId);

            int machineCount = 0;
            var hypervisorUniqueId = payload.HypervisorId;
            var hypervisor = context.Hypervisors.Find(hypervisorUniqueId);
            if (hypervisor == null)
            {
                return 0;
            }

            // The lifecycle state is set before the CAS payload is built, so the payload reports
            // the Tracked value.
            hypervisor.LifecycleState = Convert.ToInt32(Model.Enums.LifecycleState.Tracked, CultureInfo.InvariantCulture);
            hypervisor.ModifiedDate = DateTime.UtcNow;

            // Null out all FK references to the hypervisor, so that the EF cascaded deletion doesn't go really far crazy with deletions.
            foreach (var machine in hypervisor.Machines)
            {
                // Make sure that we load the foreign key properly in EF. Explicitly set to null because otherwise
                // the entity in EF will really be deleted, cascading into the other important tables.
                if (context.Entry(machine).State != System.Data.Entity.EntityState.Deleted)
                {
                    // The reference is loaded only for entities not already marked Deleted, but
                    // Hypervisor is nulled on every machine regardless.
                    context.Entry(machine).Reference(m => m.Hypervisor).Load();
                }

                // Null out the machine's hypervisor reference so that EF doesn't cascade-delete the entire machine
                machine.Hypervisor = null;

                machine.ModifiedDate = DateTime.UtcNow;
                // Incremented once per machine in the hypervisor's collection, which gives the
                // return value; a hypervisor with no machines returns 0.
                machineCount++;
            }

            try
            {
                   StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending BrokerHypervisorConnectionDeleted opEvent data to CAS ");
                   if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                   {
                       // If the site context does not implement IVirtualSiteFeatureCheck, the cast
                       // yields null and the call throws. The catch below logs that failure.
                       string siteid = (context.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteId().ToString();
                       string siteName = (context.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteName();
                       // A dedicated payload is built instead of sending the entity. EventTime
                       // uses the invariant sortable pattern yyyy-MM-ddTHH:mm:ss, with no
                       // time-zone suffix.
                       var brokerHypervisorConnectionPayload = new BrokerHypervisorConnectionPayload
                       {
                           SiteId = siteid,
                           SiteName = siteName,
                           Id = hypervisor.Id,
                           HypervisorName = hypervisor.Name,
                           EventTime = payload.EventTime.ToString("s", CultureInfo.InvariantCulture),
                           LifecycleState = hypervisor.LifecycleState
                       };

                       CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerHypervisorConnectionDeleted, Newtonsoft.Json.Linq.JObject.FromObject(brokerHypervisorConnectionPayload));
                   }
            }
            catch (Exception e)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send BrokerHypervisorConnectionDeleted payloads to EventHub for Hypervisor: {0}. Error Details : {1}.", payload.HypervisorId, e.ToString());
            }
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Hypervisor Connection deletion {0} stubbed in database", payload.HypervisorId);

            return machineCount;
        }

        /// <summary>
        /// Each event adds a new LoadIndex row for the machine rather than updating an existing
        /// one. The row is added to the context after the CAS send and is not saved here.
        /// </summary>
        public static int ProcessBrokerLoadIndexEvent(DatabaseContext context, BrokerLoadIndexEventPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            // Created through the set so Entity Framework can supply its entity type, but not
            // attached until the Add call below.
            LoadIndex li = context.LoadIndexes.Create<LoadIndex>();

            li.EffectiveLoadIndex = payload.EffectiveLoadIndex;
            if (!string.IsNullOrEmpty(payload.LoadIndexData))
            {
                // LoadIndexData is a comma-separated list of key:value pairs. For example,
                // "Memory:40,CPU:75" sets Memory to 40 and Cpu to 75 and leaves Disk, Network and
                // SessionCount unset. An entry without a colon, or with a non-integer value,
                // throws and aborts the handler.
                string[] liArray = payload.LoadIndexData.Split(',');
                if (liArray.Length != 0)
                {
                    foreach (string s in liArray)
                    {
                        string[] loadAndValue = s.Split(':');

                        string key = loadAndValue[0];
                        int value = Convert.ToInt32(loadAndValue[1], CultureInfo.InvariantCulture);

                        // Keys must match exactly and case-sensitively, so "cpu" or an unknown key
                        // is silently skipped.
                        switch (key)
                        {
                            case "Memory":
                                li.Memory = value;
                                break;
                            case "CPU":
                                li.Cpu = value;
                                break;
                            case "Disk":
                                li.Disk = value;
                                break;
                            case "Network":
                                li.Network = value;
                                break;
                            case "$SessionCount$":
                                li.SessionCount = value;
                                break;
                        }
                    }
                }
            }

            li.Machine = machine;
            li.ModifiedDate = payload.EventTime;

            // The send runs before the row is added, so a throwing send leaves no LoadIndex in the
            // context.
            if (CasEventSenderHelper.InfrastructureAnalyticsFeatureCheck(context.VirtualSiteContext))
            {
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerLoadIndex, li);
            }
            context.LoadIndexes.Add(li);

            return 1;
        }

        /// <summary>
        /// Points the machine at the catalog, creating a stub for either one if missing. This send
        /// uses the general data ingestion check and has no try/catch.
        /// </summary>
        public static int ProcessBrokerMachineCatalogChanged(DatabaseContext context, BrokerMachineCatalogChangedPayload payload)
        {
            Machine machine = EventUploadHelper.FindOrCreateMachine(context, payload.MachineSid, eventTime: payload.EventTime);

            Catalog catalog = EventUploadHelper.FindOrCreateCatalog(context, payload.CatalogId, eventTime: payload.EventTime);

            machine.Catalog = catalog;
            machine.ModifiedDate = payload.EventTime;

            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending machine catalog changed payload to event hub");
            if (CasEventSenderHelper.DataIngestionFeatureCheck(context.VirtualSiteContext))
                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.MachineCatalogChangedEvent, machine);

            return 1;
        }

        /// <summary>
        /// Returns 1 whether or not the application already existed, unlike the catalog, group and
        /// hypervisor create handlers. It saves right after FindOrCreateApplication.
        /// </summary>
        public static int ProcessBrokerApplicationCreated(DatabaseContext context, BrokerApplicationCreatedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Application created event received for app uid: {0}.", payload.ApplicationId);

            // Find instant or create one instant
            EventUploadHelper.FindOrCreateApplication(context, payload.ApplicationId, eventTime: payload.EventTime);
            context.SaveChanges();
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Application created event app created stub for app uid: {0}.", payload.ApplicationId);
            return 1;
        }

        /// <summary>
        /// Marks the application Tracked without saving. CAS failures are logged and swallowed, and
        /// the handler returns 1 even when no application matches.
        /// </summary>
        public static int ProcessBrokerApplicationDeleted(DatabaseContext context, BrokerApplicationDeletedPayload payload)
        {
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceEntryExit("Application delete event received for group uid: {0}.", payload.ApplicationId);

            //Find the application
            Application application = context.Applications.Find(payload.ApplicationId);
            if (application != null)
            {
                application.LifecycleState = (int)Model.Enums.LifecycleState.Tracked;
                application.ModifiedDate = DateTime.UtcNow;

                try
                {
                    if (CasEventSenderHelper.DataIngestionFeatureCheck(context.VirtualSiteContext))
                    {
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Application Deleted payloads to EventHub");
                        CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerApplicationDeleted, application);
                    }
                }
                catch (Exception e)
                {
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send Application Deleted payloads to EventHub for application: {0}. Error Details : {1}.", payload.ApplicationId, e.ToString());
                }
            }

            return 1;
        }

        #region hypervisor alerts
        /// <summary>
        /// Returns 0 when the payload is null, the HypervisorHealth feature is unsupported for the
        /// site, the registry toggle is off, or the alert list is empty. It returns 1 otherwise,
        /// including when processing fails partway and the outer catch logs the error.
        /// </summary>
        public static int ProcessBrokerHypervisorAlertCreated(DatabaseContext context, BrokerHypervisorAlertCreatedPayload payload)
        {
            // No event means no event
            if (payload == null)
            {
                return 0;
            }

            // Feature could be blocked due to upgrade or other reason
            if (!FeatureCheck.CheckCurrentSupport(_hypervisorHealth, context.VirtualSiteContext as IVirtualSiteFeatureCheck))
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Hypervisor Monitoring feature toggle is disabled");
                return 0;
            }

            // Stop sending alert based on registry settigns
            if (!Utils.HypervisorMonitoringRegKeyToggle)
            {
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Hypervisor alerting is disabled");
                return 0;
            }

            SmtpClient mailClient = null;
            try
            {
                var serializer = new JavaScriptSerializer();
                // The alerts arrive as a JSON array string. Malformed JSON throws into the outer
                // catch, and so does a JSON null, because the Count check then dereferences a null
                // list.
                var hypervisorAlerts = serializer.Deserialize<List<Fma.Monitor.BrokerCodes.HypervisorAlert>>(payload.HypervisorAlertsInJson);

                if (hypervisorAlerts.Count == 0)
                {
                    return 0;
                }

                // A failure to create the client is logged and not rethrown, so processing
                // continues and a null client is passed to SendEmail.
                try
                {
                    mailClient = new SmtpClient(); // .NET library wants an object just to use it for sending email, because threads or whatever
                }
                catch (Exception ex)
                {
                    var error = string.Format(CultureInfo.InvariantCulture, "Email client failed to initialize.  Exception: {0}", ex.ToString());
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", error);
                }

                // One client serves every alert in the batch and is disposed in the finally block.
                // Alerts are handled in list order, and an uncaught failure stops the remaining
                // ones.
                foreach (var hypervisorAlert in hypervisorAlerts)
                {
                    // Find rule
                    var notificationRule = context.NotificationRules.Where(x => x.NotificationTemplateId.Equals(_hypervisorHealth + hypervisorAlert.Metric.ToString())).FirstOrDefault();

                    // Find rule record and prepare placeholders
                    IRuleTemplate ruleTemplate = NotificationRuleTemplateProvider.GetRuleTemplate(notificationRule);

                    // Add record
                    var notification = NotificationHelper.AddNotificationRecord(context, notificationRule, hypervisorAlert);

                    // Query per action
                    // Prepare notification
                    // Send email
                    if (notification != null)
                    {
                        foreach (var action in notificationRule.NotificationRuleActions)
                        {
                            switch (action.NotificationRuleActionType)
                            {
                                case (int)Model.Enums.NotificationRuleActionType.Email:
                                    // Loads every email action row for this action together with
                                    // its addresses, server configuration and action, so SendEmail
                                    // can read them from memory.
                                    var actionEmail = context.NotificationActionEmails.Where(a => a.Action.Id == action.Id).Include(a => a.EmailAddresses).Include(a => a.ServerConfiguration).Include(a => a.Action).ToList();
                                    NotificationHelper.SendEmail(notificationRule, ruleTemplate, notification, mailClient, actionEmail, context);
                                    break;
                            }
                        }
                    }

                    // The CAS send is wrapped per alert, so a failure for one alert is logged and
                    // the loop moves on. Failures in the rule lookup or email steps above go to
                    // the outer catch and end the whole batch.
                    try
                    {
                        var hypervisors = context.Hypervisors.Where(x => x.Id == hypervisorAlert.HypervisorId).ToList();
                        // Exactly one matching hypervisor is required; zero or several matches are
                        // logged as not found and nothing is sent.
                        Hypervisor hypervisor = hypervisors.Count == 1 ? hypervisors[0] : null;

                        if (hypervisor != null)
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending Hypervisor Alerts opEvent data to CAS ");

                            if (CasEventSenderHelper.OpDataIngestionFeatureCheck(context.VirtualSiteContext))
                            {
                                string siteid = (context.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteId().ToString();
                                string siteName = (context.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteName();
                                var hypervisorAlertsPayloadData = new HypervisorAlertsPayload
                                {
                                    SiteId = siteid,
                                    SiteName = siteName,
                                    EventTime = hypervisorAlert.Raised.ToString("s", CultureInfo.InvariantCulture),
                                    Host = hypervisorAlert.Host,
                                    HypervisorId = hypervisorAlert.HypervisorId,
                                    HypervisorName = hypervisor.Name,
                                    Metric = (int)hypervisorAlert.Metric,
                                    Severity = (int)hypervisorAlert.Severity,
                                    TriggerInterval = hypervisorAlert.TriggerInterval,
                                    TriggerLevel = hypervisorAlert.TriggerLevel,
                                    TriggerPeriod = hypervisorAlert.TriggerPeriod,
                                    TriggerValue = hypervisorAlert.TriggerValue
                                };
                                // The payload is converted to a JObject before sending, as in the
                                // connection-deleted handler.
                                CasEventSenderHelper.SendToEventHub(context.VirtualSiteContext, MonitorEventPayloadType.BrokerHypervisorAlerts, Newtonsoft.Json.Linq.JObject.FromObject(hypervisorAlertsPayloadData));
                            }
                        }
                        else
                        {
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Hypervisor record not found. Id : {0} ", hypervisorAlert.HypervisorId);
                        }
                    }
                    catch (Exception e)
                    {
                        // This logs the whole payload object rather than the single alert's
                        // hypervisor id.
                        StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send hypervisor alerts payloads to EventHub for Hypervisor: {0}. Error Details : {1}.", payload, e.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                var error = string.Format(CultureInfo.InvariantCulture, "Failed to process hypervisor alerts.  Exception: {0}", ex.ToString());
                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("{0}", error);
            }
            finally
            {
                // Runs on every exit path, including the early return for an empty list, where the
                // client is still null.
                if (mailClient != null)
                {
                    mailClient.Dispose();
                }
            }

            return 1;
        }
        #endregion
    }
}
