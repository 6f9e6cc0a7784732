/*
 * Builds lookup tables that map an operational event name to an OpEventVersionInfo: one table for
 * broker events and one for MCS events. Both methods are static and create a new Dictionary on
 * every call, so a caller that adds or removes entries does not change what later callers get. The
 * class holds no state, and the two methods can be called in any order and as often as needed.
 */
using Obrotro.Monitor.Common;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.InterService;
using Obrotro.Monitor.Pipeline.BaseClasses;
using Obrotro.Monitor.Pipeline.Providers;
using Obrotro.Monitor.Repository;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Obrotro.Monitor.Pipeline.Payloads;
using System.Threading;
using System.Data.Entity.Infrastructure;

namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// Holds only static table builders, so no instance is ever needed to use it.
    /// </summary>
    public class OperationalEventListener
    {
        /// <summary>
        /// Returns the broker table. Lookups use the default string comparer, which is ordinal and
        /// case-sensitive, so "brokersessionstart" would not match the "BrokerSessionStart" key and
        /// a lookup with it finds nothing.
        /// </summary>
        public static Dictionary<string, OpEventVersionInfo> CreateBrokerEventMappings()
        {
            // The collection initializer calls Add for each pair, so a repeated key throws
            // ArgumentException when this method runs instead of replacing the earlier entry. Most
            // entries reuse the payload's static VersionInfo. BrokerLaunchResource,
            // BrokerLaunchResourceFailed and BrokerApplicationStartFailed instead build a new
            // OpEventVersionInfo right here from the key, the number 2 and the payload's FromEvent
            // method, so changing how those three are described means editing their entries in
            // this table, not their payload classes.
            var eventToPayloadMap = new Dictionary<string, OpEventVersionInfo>
            {             
                { "BrokerLaunchResource", new OpEventVersionInfo("BrokerLaunchResource", 2, BrokerLaunchResourcePayload.FromEvent) },
                { "BrokerSessionValidated", BrokerSessionValidatedPayload.VersionInfo },
                { "BrokerSessionLogOn", BrokerSessionLogOnPayload.VersionInfo },
                { "BrokerSessionLogOnTrustedUser", BrokerSessionLogOnTrustedUserPayload.VersionInfo },
                { "BrokerSessionReconnect", BrokerSessionReconnectPayload.VersionInfo },
                { "BrokerSessionReconnectFailed", BrokerSessionReconnectFailedPayload.VersionInfo },
                { "BrokerSessionLogOnComplete", BrokerSessionLogOnCompletePayload.VersionInfo },
                { "BrokerSessionDisconnected", BrokerSessionDisconnectedPayload.VersionInfo },
                { "BrokerSessionTerminated", BrokerSessionTerminatedPayload.VersionInfo },
                { "BrokerRegistrationStarted", BrokerRegistrationStartedPayload.VersionInfo },
                { "BrokerRegistrationEnded", BrokerRegistrationEndedPayload.VersionInfo },
                { "BrokerHardRegistration", BrokerHardRegistrationPayload.VersionInfo },
                { "BrokerDeregistered", BrokerDeregisteredPayload.VersionInfo },
                { "BrokerRebootRequest", BrokerRebootRequestPayload.VersionInfo },
                { "BrokerPowerActionStarted", BrokerPowerActionStartedPayload.VersionInfo },
                { "BrokerPowerActionCompleted", BrokerPowerActionCompletedPayload.VersionInfo },
                { "BrokerPowerStateUpdated", BrokerPowerStateUpdatedPayload.VersionInfo },
                { "BrokerLoadIndexEvent", BrokerLoadIndexEventPayload.VersionInfo },
                { "BrokerDesktopGroupCreated", BrokerDesktopGroupCreatedPayload.VersionInfo },
                { "BrokerDesktopGroupDeleted", BrokerDesktopGroupDeletedPayload.VersionInfo },
                { "BrokerCatalogCreated", BrokerCatalogCreatedPayload.VersionInfo },
                { "BrokerCatalogDeleted", BrokerCatalogDeletedPayload.VersionInfo },
                { "BrokerMachineCreated", BrokerMachineCreatedPayload.VersionInfo },
                { "BrokerMachineDeleted", BrokerMachineDeletedPayload.VersionInfo },
                { "BrokerMachineAddedToGroup", BrokerMachineAddedToGroupPayload.VersionInfo },
                { "BrokerMachineRemovedFromGroup", BrokerMachineRemovedFromGroupPayload.VersionInfo },
                { "BrokerCatalogChanged", BrokerCatalogChangedPayload.VersionInfo },
                { "BrokerDesktopGroupChanged", BrokerDesktopGroupChangedPayload.VersionInfo },
                { "BrokerMachineAssignedChanged", BrokerMachineAssignedChangedPayload.VersionInfo },
                { "BrokerHypervisorConnectionCreated", BrokerHypervisorConnectionCreatedPayload.VersionInfo },
                { "BrokerHypervisorConnectionDeleted", BrokerHypervisorConnectionDeletedPayload.VersionInfo },
                { "BrokerHypervisorConnectionChanged", BrokerHypervisorConnectionChangedPayload.VersionInfo },
                { "BrokerSessionAudit", BrokerSessionAuditPayload.VersionInfo },
                { "BrokerMachineMaintenanceModeChanged", BrokerMachineMaintenanceModeChangedPayload.VersionInfo },
                { "BrokerMachineWindowsConnectionSettingChanged", BrokerMachineWindowsConnectionSettingChangedPayload.VersionInfo },
                { "BrokerMachinePvDStateChanged", BrokerMachinePvDStateChangedPayload.VersionInfo },
                { "BrokerMachineFaultStateChanged", BrokerMachineFaultStateChangedPayload.VersionInfo },
                { "BrokerLaunchResourceFailed", new OpEventVersionInfo("BrokerLaunchResourceFailed", 2, BrokerLaunchResourceFailedPayload.FromEvent)},
                { "BrokerApplicationCreated", BrokerApplicationCreatedPayload.VersionInfo },
                { "BrokerApplicationChanged", BrokerApplicationChangedPayload.VersionInfo },
                { "BrokerApplicationDeleted", BrokerApplicationDeletedPayload.VersionInfo },
                { "BrokerApplicationCountChanged", BrokerApplicationCountChangedPayload.VersionInfo },
                { "BrokerApplicationStartFailed", new OpEventVersionInfo("BrokerApplicationStartFailed", 2, BrokerApplicationStartFailedPayload.FromEvent)},
                { "BrokerMachineCatalogChanged", BrokerMachineCatalogChangedPayload.VersionInfo },
                { "BrokerSessionStart", BrokerSessionStartPayload.VersionInfo},
                { "BrokerSessionStartFailed", BrokerSessionStartFailedPayload.VersionInfo},
                { "BrokerSessionIdleTime", BrokerSessionIdleTimePayload.VersionInfo},
                { "BrokerHypervisorAlertCreated", BrokerHypervisorAlertCreatedPayload.VersionInfo}

            };

            // The caller receives its own instance. Nothing else keeps a reference to it, so it is
            // shared between threads only if the caller shares it.
            return eventToPayloadMap;
        }

        /// <summary>
        /// Returns the MCS table, built the same way as the broker table but with only two entries.
        /// </summary>
        public static Dictionary<string, OpEventVersionInfo> CreateMcsEventMappings()
        {
            // Unlike the broker keys, these keys end in "Payload", so a lookup must use the full
            // string, for example "McsCatalogImageUpdatedPayload", because
            // "McsCatalogImageUpdated" finds nothing. A repeated key here would also throw
            // ArgumentException.
            var eventToPayloadMap = new Dictionary<string, OpEventVersionInfo>
            {
                { "McsCatalogImageUpdatedPayload", McsCatalogImageUpdatedPayload.VersionInfo },
                { "McsMachineImageUpdatedPayload", McsMachineImageUpdatedPayload.VersionInfo },
            };

            // As with the broker table, each call returns a new two-entry dictionary that the
            // caller owns.
            return eventToPayloadMap;
        }

    }
}
