/*
 * Turns a batch of broker and MCS event payloads into database writes and follow-up poll requests.
 * Process casts the incoming data and sends each payload, by its runtime type, to a static helper
 * that writes to the shared DatabaseContext and returns a count. Some payload types instead, or as
 * well, record an id in a BrokerPollIds collector. Change tracking is switched off for the loop
 * and back on just before a single SaveChanges, after which the collector queues the gathered ids
 * on either the virtual-site or the static polling queue. Idle-time and image-update events are
 * also forwarded through CasEventSenderHelper when its feature check passes, with any failure
 * logged and not rethrown.
 */
using Obrotro.Fma.Sdk.ServiceCommon;
using Obrotro.Fma.Sdk.Utilities.Logging;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Payloads;
using Obrotro.Monitor.Repository.Helpers;
using Obrotro.Monitor.Repository.PollDefinitions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// Repository for the broker event stream. The DatabaseContext it uses is handed to the base
    /// constructor and is shared by every helper call in one Process run, so all writes from a
    /// batch land in the same unit of work.
    /// </summary>
    public class BrokerEventDataUploadRepository : DataUploadRepository
    {
        public BrokerEventDataUploadRepository(DatabaseContext dbContext) : base(dbContext)
        {
        }

        /// <summary>
        /// Returns the sum of the counts reported by the helpers. Payloads that only queue a poll,
        /// fall to the default case, or whose helper throws add nothing. Example: a batch of one
        /// session start, one catalog changed and one unrecognised payload returns just what
        /// ProcessSessionStart reported, because the other two add zero.
        /// </summary>
        public override int Process(IRepositoryData payloadData)
        {
            // The 'as' cast yields null both for a null argument and for IRepositoryData of
            // another type, so both end here with 0, no database save and no polls.
            BrokerEventData eventData = payloadData as BrokerEventData;
            if (eventData == null)
            {
                StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg("Received (null) Broker event data.");
                return 0;
            }

            // This logs the number of payloads received; the closing trace logs the processed
            // count, and the two can differ for the reasons given on Process.
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Received {0} event records.", eventData.Payloads.Count);

            int processedEvents = 0;
            // Ids gathered during the loop are held here and are not queued until the batch has
            // been saved.
            var brokerPollIds = new BrokerPollIds();

            // With automatic change detection off, EF6 does not rescan tracked entities on every
            // Add, Find or query, which keeps a long batch cheap. Changes to tracked entities are
            // then only picked up when detection runs again, which is why it is switched back on
            // before SaveChanges.
            DatabaseContext.Configuration.AutoDetectChangesEnabled = false;
            // Payloads are handled strictly in batch order, so a create followed by a delete of
            // the same catalog reaches its helpers in that order.
            foreach (EventPayload payload in eventData.Payloads)
            {
                try
                {
                    // Cases are tested in the order written and the first one whose type matches
                    // the payload wins.
                    switch (payload)
                    {
                        // Created entities are both written directly and queued for a poll of the
                        // same id, here CatalogPoll with the catalog id as a string.
                        case BrokerCatalogCreatedPayload catalogCreate:
                            processedEvents += SiteEventHelper.ProcessBrokerCatalogCreated(DatabaseContext, catalogCreate);
                            brokerPollIds.CatalogIds.Add(catalogCreate.CatalogId.ToString());
                            break;
                        // Changed events write nothing and add nothing to the count; their only
                        // effect is the id queued after the save. Desktop group, hypervisor and
                        // application changes follow the same pattern.
                        case BrokerCatalogChangedPayload catalogChange:
                            brokerPollIds.CatalogIds.Add(catalogChange.CatalogId.ToString());
                            break;
                        // Deletes are written directly and queue no poll.
                        case BrokerCatalogDeletedPayload catalogDelete:
                            processedEvents += SiteEventHelper.ProcessBrokerCatalogDeleted(DatabaseContext, catalogDelete);
                            break;
                        case BrokerDesktopGroupCreatedPayload desktopGroupCreate:
                            processedEvents += SiteEventHelper.ProcessBrokerDesktopGroupCreated(DatabaseContext, desktopGroupCreate);
                            brokerPollIds.GroupIds.Add(desktopGroupCreate.DesktopGroupId.ToString());
                            break;
                        case BrokerDesktopGroupChangedPayload desktopGroupChange:
                            brokerPollIds.GroupIds.Add(desktopGroupChange.DesktopGroupId.ToString());
                            break;
                        case BrokerDesktopGroupDeletedPayload desktopGroupDelete:
                            processedEvents += SiteEventHelper.ProcessBrokerDesktopGroupDeleted(DatabaseContext, desktopGroupDelete);
                            break;
                        // Machines are queued by Sid rather than by an id, and only the create
                        // event queues a MachinePoll; every other machine event below is written
                        // directly with no poll.
                        case BrokerMachineCreatedPayload machineCreate:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineCreatedChange(DatabaseContext, machineCreate);
                            brokerPollIds.MachineSids.Add(machineCreate.MachineSid);
                            break;
                        case BrokerMachineAssignedChangedPayload machineAssignedChange:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineAssignedChange(DatabaseContext, machineAssignedChange);
                            break;
                        case BrokerMachineMaintenanceModeChangedPayload machineMaintenanceModeChange:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineMaintenanceModeChange(DatabaseContext, machineMaintenanceModeChange);
                            break;
                        case BrokerMachineWindowsConnectionSettingChangedPayload machineWindowsConnectionSettingChange:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineWindowsConnectionSettingChange(DatabaseContext, machineWindowsConnectionSettingChange);
                            break;
                        case BrokerMachinePvDStateChangedPayload machinePvDStateChange:
                            processedEvents += SiteEventHelper.ProcessBrokerMachinePvDStateChange(DatabaseContext, machinePvDStateChange);
                            break;
                        case BrokerMachineFaultStateChangedPayload machineFaultStateChange:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineFaultStateChange(DatabaseContext, machineFaultStateChange);
                            break;
                        case BrokerMachineAddedToGroupPayload machineAddedToGroup:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineAddedToGroup(DatabaseContext, machineAddedToGroup);
                            break;
                        case BrokerMachineDeletedPayload machineDeleted:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineDeleted(DatabaseContext, machineDeleted);
                            break;
                        case BrokerMachineRemovedFromGroupPayload machineRemovedFromGroup:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineRemovedFromGroup(DatabaseContext, machineRemovedFromGroup);
                            break;
                        case BrokerHypervisorConnectionCreatedPayload hypervisorCreate:
                            processedEvents += SiteEventHelper.ProcessBrokerHypervisorConnectionCreated(DatabaseContext, hypervisorCreate);
                            brokerPollIds.HypIds.Add(hypervisorCreate.HypervisorId.ToString());
                            break;
                        case BrokerHypervisorConnectionChangedPayload hypervisorChange:
                            brokerPollIds.HypIds.Add(hypervisorChange.HypervisorId.ToString());
                            break;
                        case BrokerHypervisorConnectionDeletedPayload hypervisorDelete:
                            processedEvents += SiteEventHelper.ProcessBrokerHypervisorConnectionDeleted(DatabaseContext, hypervisorDelete);
                            break;
                        case BrokerHypervisorAlertCreatedPayload hypervisorAlert:
                            processedEvents += SiteEventHelper.ProcessBrokerHypervisorAlertCreated(DatabaseContext, hypervisorAlert);
                            break;
                        // A session audit takes one of two routes. When the payload reports no
                        // sessions present, the helper writes that state and its count is added.
                        // Otherwise the machine Sid is queued for SessionAuditPoll and the payload
                        // adds zero.
                        case BrokerSessionAuditPayload sessionAudit:
                            if (sessionAudit.NoSessionsPresent)
                            {
                                processedEvents += SessionEventHelper.ProcessBrokerSessionAudit(DatabaseContext, sessionAudit);
                            }
                            else
                            {
                                brokerPollIds.SessionMachineSids.Add(sessionAudit.MachineSid);
                            }
                            break;
                        case BrokerLoadIndexEventPayload loadIndexEvent:
                            processedEvents += SiteEventHelper.ProcessBrokerLoadIndexEvent(DatabaseContext, loadIndexEvent);
                            break;
                        case BrokerMachineCatalogChangedPayload machineCatalogChanged:
                            processedEvents += SiteEventHelper.ProcessBrokerMachineCatalogChanged(DatabaseContext, machineCatalogChanged);
                            break;
                        case BrokerApplicationCreatedPayload applicationCreated:
                            processedEvents += SiteEventHelper.ProcessBrokerApplicationCreated(DatabaseContext, applicationCreated);
                            brokerPollIds.ApplicationIds.Add(applicationCreated.ApplicationId.ToString());
                            break;
                        case BrokerApplicationChangedPayload applicationChanged:
                            brokerPollIds.ApplicationIds.Add(applicationChanged.ApplicationId.ToString());
                            break;
                        case BrokerApplicationDeletedPayload applicationDeleted:
                            processedEvents += SiteEventHelper.ProcessBrokerApplicationDeleted(DatabaseContext, applicationDeleted);
                            break;
                        case BrokerApplicationCountChangedPayload applicationCountChanged:
                            processedEvents += ApplicationEventHelper.ProcessBrokerApplicationCountChanged(this.DatabaseContext, applicationCountChanged);
                            break;
                        // The helper's return value is not added here, so start-failed payloads
                        // never raise processedEvents, whatever the helper writes.
                        case BrokerApplicationStartFailedPayload applicationStartFailedPayload:
                            ApplicationEventHelper.ProcessBrokerApplicationStartFailed(this.DatabaseContext, applicationStartFailedPayload);
                            break;
                        case BrokerLaunchResourcePayload launchResource:
                            processedEvents += SessionEventHelper.ProcessBrokerLaunchResource(DatabaseContext, launchResource);
                            break;
                        case BrokerLaunchResourceFailedPayload launchResourceFailed:
                            processedEvents += SessionEventHelper.ProcessBrokerLaunchResourceFailed(DatabaseContext, launchResourceFailed);
                            break;
                        case BrokerSessionStartPayload sessionStart:
                            processedEvents += SessionEventHelper.ProcessSessionStart(DatabaseContext, sessionStart);
                            break;
                        case BrokerSessionStartFailedPayload sessionStartFailure:
                            processedEvents += SessionEventHelper.ProcessSessionStartFailed(DatabaseContext, sessionStartFailure);
                            break;
                        case BrokerSessionValidatedPayload sessionValidated:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionValidated(DatabaseContext, sessionValidated);
                            break;
                        case BrokerSessionLogOnPayload sessionLogon:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionLogOn(DatabaseContext, sessionLogon);
                            break;
                        case BrokerSessionLogOnTrustedUserPayload logOnTrustedUser:
                            processedEvents += SessionEventHelper.ProcessBrokerLogOnTrustedUser(DatabaseContext, logOnTrustedUser);
                            break;
                        case BrokerSessionLogOnCompletePayload logOnCompleted:
                            processedEvents += SessionEventHelper.ProcessBrokerLogOnComplete(DatabaseContext, logOnCompleted);
                            break;
                        case BrokerSessionReconnectPayload sessionReconnect:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionReconnect(DatabaseContext, sessionReconnect);
                            break;
                        case BrokerSessionReconnectFailedPayload sessionReconnectFailed:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionReconnectFailed(DatabaseContext, sessionReconnectFailed);
                            break;
                        case BrokerSessionDisconnectedPayload sessionDisconnect:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionDisconnected(DatabaseContext, sessionDisconnect);
                            break;
                        case BrokerSessionTerminatedPayload sessionTerminate:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionTerminated(DatabaseContext, sessionTerminate);
                            break;
                        // The idle time is written and counted first. The forwarding runs in its
                        // own try, so a send failure neither undoes the count nor reaches the
                        // outer catch.
                        case BrokerSessionIdleTimePayload sessionIdle:
                            processedEvents += SessionEventHelper.ProcessBrokerSessionIdleTime(DatabaseContext, sessionIdle);
                            try
                            {
                                // Nothing is built or sent unless the feature check returns true
                                // for this site context.
                                if (CasEventSenderHelper.OpDataIngestionFeatureCheck(DatabaseContext.VirtualSiteContext))
                                {
                                    // Tried to capture vsAuth service executions to get the SiteId and SiteName. Started to capture during startup of DataHouse service
                                    // But in Singleton cases its not working sometimes, so we are reading it from vsAuth directly
                                    string siteId = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteId().ToString();
                                    string siteName = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteName();
                                    // The "s" format with the invariant culture gives a sortable
                                    // yyyy-MM-ddTHH:mm:ss string with no fraction and no offset,
                                    // whatever the server's locale.
                                    SessionIdleTimePayload sessionIdleTimePayload = new SessionIdleTimePayload
                                    {
                                        SiteId = siteId,
                                        SiteName = siteName,
                                        EventTime = payload.EventTime.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                                        IdleTimeJson = sessionIdle.IdleTimeInJson
                                    };
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending SessionIdle opEvent data to CAS ");
                                    // Json.NET turns the payload's public properties into a
                                    // JObject, and the MonitorEventPayloadType value tags which
                                    // shape is being sent.
                                    CasEventSenderHelper.SendToEventHub(DatabaseContext.VirtualSiteContext,
                                        MonitorEventPayloadType.SessionIdleTime,
                                        JObject.FromObject(sessionIdleTimePayload));
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only the send is lost here; the idle-time write and its count
                                // from above remain.
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send SessionIdle payloads to EventHub. Error Details : {0}.", ex.ToString());
                            }
                            break;
                        case BrokerRegistrationStartedPayload registrationStarted:
                            processedEvents += RegistrationEventHelper.ProcessBrokerRegistrationStarted(DatabaseContext, registrationStarted);
                            break;
                        case BrokerHardRegistrationPayload hardRegistration:
                            processedEvents += RegistrationEventHelper.ProcessBrokerHardRegistration(DatabaseContext, hardRegistration);
                            break;
                        case BrokerRegistrationEndedPayload registrationEnded:
                            processedEvents += RegistrationEventHelper.ProcessBrokerRegistrationEnded(DatabaseContext, registrationEnded);
                            break;
                        case BrokerDeregisteredPayload deregistered:
                            processedEvents += RegistrationEventHelper.ProcessBrokerDeregistered(DatabaseContext, deregistered);
                            break;
                        case BrokerPowerActionStartedPayload powerActionStarted:
                            processedEvents += PowerEventHelper.ProcessBrokerPowerActionStarted(DatabaseContext, powerActionStarted);
                            break;
                        case BrokerPowerStateUpdatedPayload powerStateUpdated:
                            processedEvents += PowerEventHelper.ProcessBrokerPowerStateUpdated(DatabaseContext, powerStateUpdated);
                            break;
                        case BrokerPowerActionCompletedPayload powerActionCompleted:
                            processedEvents += PowerEventHelper.ProcessBrokerPowerActionCompleted(DatabaseContext, powerActionCompleted);
                            break;
                        // The helper writes the image update first. The catalog lookup below only
                        // feeds the forwarded event and does not change the count.
                        case McsCatalogImageUpdatedPayload mcsCatalogImageUpdated:
                            processedEvents += McsEventHelper.ProcessMcsCatalogImageUpdated(DatabaseContext, mcsCatalogImageUpdated);
                            try
                            {
                                // This is a database query, so it sees only rows already stored;
                                // ToList loads every match so that the number of matches can be
                                // checked.
                                List<Catalog> catalogs = this.DatabaseContext.Catalogs.Where(x => x.ProvisioningSchemeId == mcsCatalogImageUpdated.ProvisioningSchemeId).ToList();
                                // Exactly one match is required. No catalog, or two catalogs
                                // sharing the same provisioning scheme, both give null and lead to
                                // the error log below, with nothing sent.
                                Catalog catalog = catalogs.Count == 1 ? catalogs[0] : null;
                                if (catalog != null)
                                {
                                    // This trace is written before the feature check, so it
                                    // appears even when the check fails and nothing is sent.
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending McsCatalogImageUpdated opEvent data to CAS ");
                                    if (CasEventSenderHelper.OpDataIngestionFeatureCheck(DatabaseContext.VirtualSiteContext))
                                    {
                                        // Tried to capture vsAuth service executions to get the SiteId and SiteName. Started to capture during startup of DataHouse service
                                        // But in Singleton cases its not working sometimes, so we are reading it from vsAuth directly
                                        string siteId = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteId().ToString();
                                        string siteName = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteName();
                                        // Catalog attributes come from the stored row, while the
                                        // provisioning scheme id and the event time come from the
                                        // payload.
                                        McsCatalogImageUpdatedCasPayload mcsCatalogImageUpdatedCasPayload = new McsCatalogImageUpdatedCasPayload
                                        {
                                            AllocationType = catalog.AllocationType,
                                            CatalogId = catalog.Id.ToString(),
                                            CatalogName = catalog.Name,
                                            IsMachinePhysical = catalog.IsMachinePhysical,
                                            PersistentUserChanges = catalog.PersistentUserChanges,
                                            SessionSupport = catalog.SessionSupport,
                                            ProvisioningSchemeId = mcsCatalogImageUpdated.ProvisioningSchemeId.ToString(),
                                            EventTime = mcsCatalogImageUpdated.EventTime.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                                            SiteId = siteId,
                                            SiteName = siteName
                                        };
                                        CasEventSenderHelper.SendToEventHub(DatabaseContext.VirtualSiteContext,
                                            MonitorEventPayloadType.McsCatalogImageUpdated,
                                            JObject.FromObject(mcsCatalogImageUpdatedCasPayload));
                                    }
                                }
                                else
                                {
                                    // Reached for both zero and several matching catalogs, since
                                    // the single-match test cannot tell them apart.
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("McsCatalogImageUpdated: catalog record was not found to send data to CAS. Proviosioning scheme: {0}", mcsCatalogImageUpdated.ProvisioningSchemeId.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the lookup, the feature check or the send
                                // ends up here; the helper's count from above is kept.
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send McsCatalogImageUpdated payloads to EventHub for ProvisioningSchemeId: {0}. Error Details : {1}.", mcsCatalogImageUpdated.ProvisioningSchemeId, ex.ToString());
                            }
                            break;
                        // The same flow as the catalog case, but the stored record is found by
                        // machine Sid.
                        case McsMachineImageUpdatedPayload mcsMachineImageUpdated:
                            processedEvents += McsEventHelper.ProcessMcsMachineImageUpdated(DatabaseContext, mcsMachineImageUpdated);
                            try
                            {
                                // The Machine locally in ODL db may not always be sync with the session audit PIP
                                // The ProcessMcsMachineImageUpdated makes the sessionaudit poller fetch recent info about the machine. But the poll is asynchronous
                                // EventBuffer restart is the only sure way to fix it. Else need a mechanism to read the memory queue sync without restart
                                // This is an edge case and will work eventually for whenever a next restart is performed.

                                List<Machine> machines = this.DatabaseContext.Machines.Where(x => x.Sid == mcsMachineImageUpdated.MachineSid).ToList();
                                // The same single-match rule applies: zero or several machines
                                // with this Sid give null.
                                Machine machine = machines.Count == 1 ? machines[0] : null;
                                if (machine != null)
                                {
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Sending McsMachineImageUpdated opEvent data to CAS ");
                                    if (CasEventSenderHelper.OpDataIngestionFeatureCheck(DatabaseContext.VirtualSiteContext))
                                    {
                                        // Tried to capture vsAuth service executions to get the SiteId and SiteName. Started to capture during startup of DataHouse service
                                        // But in Singleton cases its not working sometimes, so we are reading it from vsAuth directly
                                        string siteId = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteId().ToString();
                                        string siteName = (DatabaseContext.VirtualSiteContext as IVirtualSiteFeatureCheck).GetSiteName();
                                        // The group id and name and the session support come
                                        // through the machine's DesktopGroup navigation property;
                                        // any exception while reading them is caught below like a
                                        // send failure.
                                        McsMachineImageUpdatedCasPayload mcsMachineImageUpdatedCasPayload = new McsMachineImageUpdatedCasPayload
                                        {
                                            DeliveryGroupId = machine.DesktopGroupId.ToString(),
                                            DeliveryGroupName = machine.DesktopGroup.Name,
                                            MachineId = machine.Id.ToString(),
                                            MachineName = machine.Name,
                                            SessionSupport = machine.DesktopGroup.SessionSupport,
                                            MachineSid = mcsMachineImageUpdated.MachineSid,
                                            EventTime = mcsMachineImageUpdated.EventTime.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
                                            SiteId = siteId,
                                            SiteName = siteName
                                        };

                                        CasEventSenderHelper.SendToEventHub(DatabaseContext.VirtualSiteContext,
                                        MonitorEventPayloadType.McsMachineImageUpdated,
                                        JObject.FromObject(mcsMachineImageUpdatedCasPayload));
                                    }
                                }
                                else
                                {
                                    // Logged when the machine row is absent or ambiguous; the
                                    // image update itself was still written and counted above.
                                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("McsMachineImageUpdated: Could not find machine record to send data to EventHub. Machine Sid : {0}", mcsMachineImageUpdated.MachineSid);
                                }
                            }
                            catch (Exception ex)
                            {
                                StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Failed to Send McsMachineImageUpdated payloads to EventHub for MachineSid: {0}. Error Details : {1}.", mcsMachineImageUpdated.MachineSid, ex.ToString());
                            }
                            break;
                        // Payloads of unrecognised types are logged with their event time and CLR
                        // type, add nothing to the count and queue no poll.
                        default:
                            StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Unhandled payload with timestamp {0} of type {1}", payload.EventTime, payload.GetType());
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from a helper leaves processedEvents unchanged for that
                    // payload, because the += never completes, and the loop moves on. Whatever the
                    // helper had already added to or changed in the context is still tracked when
                    // SaveChanges runs.
                    StaticLogHelper<DataProcessingLogSourceFactory>.TraceErr("Exception processing payload {0}", ex);
                }
            }
            // EF6 SaveChanges detects changes first only while automatic detection is enabled.
            // Restoring it before saving makes property edits on tracked entities during the loop
            // part of the save.
            DatabaseContext.Configuration.AutoDetectChangesEnabled = true;
            // There is one save for the whole batch. If it throws, the exception leaves Process
            // with the detection flag already restored and no polls queued.
            DatabaseContext.SaveChanges();

            // Polls are queued only after a successful save, so every id they carry refers to a
            // batch that has already been written.
            brokerPollIds.QueuePolling(DatabaseContext);

            // The processed count logged here is the same value that Process returns.
            StaticLogHelper<DataProcessingLogSourceFactory>.TraceMsg("Processed {0} event records.", processedEvents);
            return processedEvents;
        }


        /// <summary>
        /// Collects poll ids by poll type for a single Process call. Lists keep duplicates and
        /// arrival order: two changed events for the same catalog put its id into CatalogIds twice.
        /// </summary>
        private class BrokerPollIds
        {
            /// <summary>
            /// Catalog, group, hypervisor and application ids hold the ToString form of the payload
            /// ids, while both Sid lists hold the payloads' MachineSid values as given.
            /// </summary>
            public List<string> CatalogIds { get; } = new List<string>();
            public List<string> MachineSids { get; } = new List<string>();
            public List<string> HypIds { get; } = new List<string>();
            public List<string> GroupIds { get; } = new List<string>();
            /// <summary>
            /// Filled only from session audits that report sessions present; audits with none are
            /// written directly and never appear here.
            /// </summary>
            public List<string> SessionMachineSids { get; } = new List<string>();
            public List<string> ApplicationIds { get; } = new List<string>();

            /// <summary>
            /// Picks the queue from VirtualSiteManager.Initialized: the per-site queue reached
            /// through the context, or else the static PollingQueue. Each non-empty list is passed
            /// as one array, in the same fixed order on both paths, and empty lists are skipped, so
            /// no poll type is ever queued with zero ids.
            /// </summary>
            public void QueuePolling(DatabaseContext databaseContext)
            {
                if (VirtualSiteManager.Initialized)
                {
                    // The message names all six poll types even when only some of the lists have
                    // ids.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg($"Adding [{nameof(CatalogPoll)}, {nameof(MachinePoll)}, {nameof(HypervisorPoll)}, {nameof(DesktopGroupPoll)}, {nameof(SessionAuditPoll)}, {nameof(ApplicationPoll)}] to Virtual Site Polling Queue");
                    // The site's queue is cast to VirtualSitePollingQueue to reach the generic
                    // AddToQueue; an object of any other type throws InvalidCastException, which
                    // is not caught in this method.
                    if (CatalogIds.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<CatalogPoll>(CatalogIds.ToArray());
                    }
                    if (MachineSids.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<MachinePoll>(MachineSids.ToArray());
                    }
                    if (HypIds.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<HypervisorPoll>(HypIds.ToArray());
                    }
                    if (GroupIds.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<DesktopGroupPoll>(GroupIds.ToArray());
                    }
                    if (SessionMachineSids.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<SessionAuditPoll>(SessionMachineSids.ToArray());
                    }
                    if (ApplicationIds.Count > 0)
                    {
                        ((VirtualSitePollingQueue)databaseContext.VirtualSiteContext.VirtualSitePollingQueue).AddToQueue<ApplicationPoll>(ApplicationIds.ToArray());
                    }
                }
                else
                {
                    // The static path queues the same poll types, in the same order and with the
                    // same emptiness checks, as the virtual-site path above.
                    StaticLogHelper<InfrastructureLogSourceFactory>.TraceMsg($"Adding [{nameof(CatalogPoll)}, {nameof(MachinePoll)}, {nameof(HypervisorPoll)}, {nameof(DesktopGroupPoll)}, {nameof(SessionAuditPoll)}, {nameof(ApplicationPoll)}] to Static Polling Queue");
                    if (CatalogIds.Count > 0)
                    {
                        PollingQueue.AddToQueue<CatalogPoll>(CatalogIds.ToArray());
                    }
                    if (MachineSids.Count > 0)
                    {
                        PollingQueue.AddToQueue<MachinePoll>(MachineSids.ToArray());
                    }
                    if (HypIds.Count > 0)
                    {
                        PollingQueue.AddToQueue<HypervisorPoll>(HypIds.ToArray());
                    }
                    if (GroupIds.Count > 0)
                    {
                        PollingQueue.AddToQueue<DesktopGroupPoll>(GroupIds.ToArray());
                    }
                    if (SessionMachineSids.Count > 0)
                    {
                        PollingQueue.AddToQueue<SessionAuditPoll>(SessionMachineSids.ToArray());
                    }
                    if (ApplicationIds.Count > 0)
                    {
                        PollingQueue.AddToQueue<ApplicationPoll>(ApplicationIds.ToArray());
                    }
                }
            }
        }
    }
}
