/*
 * Declares the payload-type and object-type names and the sender contract that CasEventSender
 * implements. MonitorEventPayloadType members are used by name, through ToString(), as payload
 * type strings and dictionary keys. Renaming a member therefore changes the text sent and breaks
 * lookups keyed on the old name.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obrotro.Monitor.Logic;
using Obrotro.Monitor.Model;
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Newtonsoft.Json.Linq;

namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// SessionSync, MachineSync and ApplicationSync are the only members CasEventSender can upload
    /// to blob storage, each paired with its matching UploadedToBlob member.
    /// </summary>
    public enum MonitorEventPayloadType
    {
        SessionStart,
        ConnectionFailure,
        SessionEnd,
        VdaLogOnDuration,
        InteractiveSessionData,
        DeliveryGroupSync,
        DeliveryGroupAdded,
        DeliveryGroupChanged,
        DeliveryGroupDeleted,
        SiteSync,
        Icartt,
        SessionSync,
        SessionsUploadedToBlob,
        MachinesUploadedToBlob,
        BrokerLoadIndex,
        CatalogChangeEvent,
        MachineMaintenanceModeChangeEvent,
        MachineFaultStateChangeEvent,
        MachineAddedToDesktopGroupEvent,
        MachineRemovedFromDesktopGroupEvent,
        MachineCreatedEvent,
        MachineDeletedEvent,
        MachineRegistrationEndedEvent,
        MachineHardRegistrationEvent,
        MachineDeRegistrationEvent,
        MachineSync,
        DeliveryGroupMaintenanceModeChanged,
        VdaEuemAutoReconnectsPayload,
        ApplicationLaunchFailureData,
        BrokerApplicationChanged,
        BrokerApplicationDeleted,
        ApplicationObjectAdded,
        BrokerApplicationCreated,
        BrokerApplicationCountChanged,
        BrokerApplicationStartFailed,
        VdaUpmLogon,
        VdaHashKey,
        VdaHotfixData,
        VdaDiskOperationData,
        LogonMetricsData,
        VdaAnalyticsData,
        VdaResourceData,
        BrokerHypervisorConnectionDeleted,
        BrokerHypervisorAlerts,
        BrokerMachinePowerActionStarted,
        BrokerMachinePowerActionUpdate,
        BrokerMachinePowerActionComplete,
        SessionReconnect,
        SessionDisconnect,
        McsCatalogImageUpdated,
        McsMachineImageUpdated,
        MachineAssignedChanged,
        MachineWindowsConnectionSettingChanged,
        MachinePvDStateChanged,
        BrokerRegistrationStarted,
        CatalogCreatedEvent,
        CatalogDeletedEvent,
        MachineCatalogChangedEvent,
        HypervisorConnectionCreatedEvent,
        HypervisorConnectionChangedEvent,
        SessionChangedEvent,
        ConnectionStart,
        ApplicationSync,
        HypervisorSync,
        CatalogSync,
        ApplicationsUploadedToBlob,
        MachineUpdatedEvent,
        SessionIdleTime
    }

    /// <summary>
    /// Names the kind of entity in a list passed to the batch ToEventHubPayload and SendToEventHub
    /// overloads.
    /// </summary>
    public enum MonitorEventObjectType
    {
        deliveryGroups,
        catalogs,
        hypervisors,
    }

    public interface ICasEventSender
    {
        /// <summary>
        /// The implementation reads this on every send to get the customer id and site id, so it
        /// should be set first.
        /// </summary>
        MonitorVirtualSiteContextBase VirtualSiteContext { get; set; }
        /// <summary>
        /// The implementation returns -1 when it has no event-hub client.
        /// </summary>
        int CheckTokenStatus { get; }
        void SendToEventHub(string payloadType, EntityBase entity);
        void SendToEventHub(string payloadType, IList<EntityBase> entities, MonitorEventObjectType objectType);
        void SendToEventHub(string payloadType, IList<object> payloadList);
        void SendToEventHub(string payloadType, JObject payload);
        void SendToEventHub(string payloadType, JToken payload);
        /// <summary>
        /// The implementation accepts only the three sync types here; notifyEventHub adds a queued
        /// upload announcement.
        /// </summary>
        void SendToBlobStorage(string payloadType, IList<object> payloadList, bool notifyEventHub);
        void SendToEventHub<T>(Collection<IPayloadData<T>> payloadList) where T : class;
    }
}
