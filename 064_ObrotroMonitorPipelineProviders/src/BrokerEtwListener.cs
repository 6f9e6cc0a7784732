/*
 * Sets up an event-log listener for broker events by handing the base EtwListener three things:
 * the broker operational channel path, an XPath filter that keeps only records from one provider
 * GUID, and a table of event names with their expected versions and payload factory methods. The
 * constructor builds that table through the static CreateMappings call in its base-constructor
 * call, so the mappings exist before any instance member runs. The only behaviour this class adds
 * on top of the base is a strict version check. When that check fails, it raises a monitor failure
 * event named after the broker event.
 */
using System;
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Monitor.Common;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Payloads;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// EtwListener specifically for events logged by the broker.
    /// </summary>
    public class BrokerEtwListener : EtwListener
    {
        /// <summary>
        /// XPath Query for use when filtering events by their Guid.
        /// </summary>
        private const string XPathQueryString = "*[System/Provider/@Guid=\"{2386F16F-1B93-4F2B-91A8-0DE5ADFA092A}\"]";

        /// <summary>
        /// Name of the trace log file to interrogate.
        /// </summary>
        private const string ManifestLogPath = "Obrotro-RalveVan-BrokerMonitor/Operational";

        /// <summary>
        /// Initializes a new instance of <see cref="BrokerEtwListener"/>.
        /// </summary>
        public BrokerEtwListener(IVirtualSiteFeatureCheck virtualSiteFeatureCheck) : base(CreateMappings(), ManifestLogPath, XPathQueryString, virtualSiteFeatureCheck) { }

        /// <summary>
        /// Compares the version number passed in with the Version held by the OpEventVersionInfo
        /// entry for the event being handled. A mismatch is reported both through the monitor
        /// events service and through the false return value. How the base class uses this result
        /// is decided there, not here.
        /// </summary>
        protected override bool IsVersionCompatible(int argOpEventVersion, OpEventVersionInfo opEvent)
        {
            // The versions must match exactly, so events that are older and events that are newer
            // than expected are both rejected. For example, the BrokerLaunchResource entry carries
            // version 2, so an argument of 1 or 3 takes this branch, while 2 falls through to
            // return true.
            if(opEvent.Version != argOpEventVersion)
            {
                // The failure is raised through the shared IMonitorEvents instance resolved by
                // TypeResolver and carries only the entry's Name. For BrokerLaunchResource, that
                // name is the string "BrokerLaunchResource", because the mappings build names with
                // nameof.
                TypeResolver<IMonitorEvents>.Instance.RaiseBrokerOperationalEventVersionFailure(opEvent.Name);
                // Returns false only after the failure event has been raised, so every rejection
                // is both signalled and returned.
                return false;
            }

            // This line is reached only when the two versions are equal.
            return true;
        }

        /// <summary>
        /// Create a map ping from event Ids to Versions, TypeOfPayloads and methods for creating the payload
        /// </summary>
        /// <returns> A map from event id to OpEventVersionInfo </returns>
        public static OpEventVersionInfo[] CreateMappings()
        {
            // Builds a fresh array on every call, with 48 entries. Each entry pairs a broker event
            // name, the event version this code expects, and the FromEvent factory that builds the
            // matching payload. Most entries expect version 1. Five expect version 2:
            // BrokerLaunchResource, BrokerSessionReconnect, BrokerSessionReconnectFailed,
            // BrokerLaunchResourceFailed and BrokerApplicationStartFailed. Names come from nameof
            // on BrokerEventName members, so renaming a member changes the name string matched
            // here. Changing a version number changes which incoming events IsVersionCompatible
            // accepts for that name.
            return new[]
            {
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerLaunchResource), 2, BrokerLaunchResourcePayload.FromEvent), 
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionValidated), 1, BrokerSessionValidatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionLogOn), 1, BrokerSessionLogOnPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionLogOnTrustedUser), 1, BrokerSessionLogOnTrustedUserPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionReconnect), 2, BrokerSessionReconnectPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionReconnectFailed), 2, BrokerSessionReconnectFailedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionLogOnComplete), 1, BrokerSessionLogOnCompletePayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionDisconnected), 1, BrokerSessionDisconnectedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionTerminated), 1, BrokerSessionTerminatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerRegistrationStarted), 1, BrokerRegistrationStartedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerRegistrationEnded), 1, BrokerRegistrationEndedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerHardRegistration), 1, BrokerHardRegistrationPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerDeregistered), 1, BrokerDeregisteredPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerRebootRequest), 1, BrokerRebootRequestPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerPowerActionStarted), 1, BrokerPowerActionStartedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerPowerActionCompleted), 1, BrokerPowerActionCompletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerPowerStateUpdated), 1, BrokerPowerStateUpdatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerLoadIndexEvent), 1, BrokerLoadIndexEventPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerDesktopGroupCreated), 1, BrokerDesktopGroupCreatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerDesktopGroupDeleted), 1, BrokerDesktopGroupDeletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerCatalogCreated), 1, BrokerCatalogCreatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerCatalogDeleted), 1, BrokerCatalogDeletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineCreated), 1, BrokerMachineCreatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineDeleted), 1, BrokerMachineDeletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineAddedToGroup), 1, BrokerMachineAddedToGroupPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineRemovedFromGroup), 1, BrokerMachineRemovedFromGroupPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerCatalogChanged), 1, BrokerCatalogChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerDesktopGroupChanged), 1, BrokerDesktopGroupChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineAssignedChanged), 1, BrokerMachineAssignedChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerHypervisorConnectionCreated), 1, BrokerHypervisorConnectionCreatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerHypervisorConnectionDeleted), 1, BrokerHypervisorConnectionDeletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerHypervisorConnectionChanged), 1, BrokerHypervisorConnectionChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionAudit), 1, BrokerSessionAuditPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineMaintenanceModeChanged), 1, BrokerMachineMaintenanceModeChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineWindowsConnectionSettingChanged), 1, BrokerMachineWindowsConnectionSettingChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachinePvDStateChanged), 1, BrokerMachinePvDStateChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineFaultStateChanged), 1, BrokerMachineFaultStateChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerLaunchResourceFailed), 2, BrokerLaunchResourceFailedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerApplicationCreated), 1, BrokerApplicationCreatedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerApplicationChanged), 1, BrokerApplicationChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerApplicationDeleted), 1, BrokerApplicationDeletedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerApplicationCountChanged), 1, BrokerApplicationCountChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerApplicationStartFailed), 2, BrokerApplicationStartFailedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerMachineCatalogChanged), 1, BrokerMachineCatalogChangedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionStart), 1, BrokerSessionStartPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionStartFailed), 1, BrokerSessionStartFailedPayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerSessionIdleTime), 1, BrokerSessionIdleTimePayload.FromEvent),
                new OpEventVersionInfo(nameof(BrokerEventName.BrokerHypervisorAlertCreated), 1, BrokerHypervisorAlertCreatedPayload.FromEvent)
             };
        }
    }
}
