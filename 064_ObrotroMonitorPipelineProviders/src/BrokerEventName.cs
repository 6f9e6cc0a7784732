/*
 * Names the broker's operational event kinds as a plain enum whose values count up from 0 in
 * declaration order, so BrokerLaunchResource is 0 and BrokerHypervisorAlertCreated is 47.
 */
namespace Obrotro.Monitor.Pipeline.Providers
{
    /// <summary>
    /// The names of the broker's operational events, as BrokerEtwListener.CreateMappings names them (through nameof)
    /// in the order of their event ids.
    /// </summary>
    public enum BrokerEventName
    {
        /// <summary>
        /// No member has an explicit value, so inserting, removing or moving one changes the number
        /// of every member after it. Because the order follows the event ids, the two have to
        /// change together.
        /// </summary>
        BrokerLaunchResource,
        BrokerSessionValidated,
        BrokerSessionLogOn,
        BrokerSessionLogOnTrustedUser,
        BrokerSessionReconnect,
        BrokerSessionReconnectFailed,
        BrokerSessionLogOnComplete,
        BrokerSessionDisconnected,
        BrokerSessionTerminated,
        BrokerRegistrationStarted,
        BrokerRegistrationEnded,
        BrokerHardRegistration,
        BrokerDeregistered,
        BrokerRebootRequest,
        BrokerPowerActionStarted,
        BrokerPowerActionCompleted,
        BrokerPowerStateUpdated,
        BrokerLoadIndexEvent,
        BrokerDesktopGroupCreated,
        BrokerDesktopGroupDeleted,
        BrokerCatalogCreated,
        BrokerCatalogDeleted,
        BrokerMachineCreated,
        BrokerMachineDeleted,
        BrokerMachineAddedToGroup,
        BrokerMachineRemovedFromGroup,
        BrokerCatalogChanged,
        BrokerDesktopGroupChanged,
        BrokerMachineAssignedChanged,
        BrokerHypervisorConnectionCreated,
        BrokerHypervisorConnectionDeleted,
        BrokerHypervisorConnectionChanged,
        /// <summary>
        /// BrokerSessionAudit takes 32, its position counted from BrokerLaunchResource at 0.
        /// </summary>
        BrokerSessionAudit,
        BrokerMachineMaintenanceModeChanged,
        BrokerMachineWindowsConnectionSettingChanged,
        BrokerMachinePvDStateChanged,
        BrokerMachineFaultStateChanged,
        BrokerLaunchResourceFailed,
        BrokerApplicationCreated,
        BrokerApplicationChanged,
        BrokerApplicationDeleted,
        BrokerApplicationCountChanged,
        BrokerApplicationStartFailed,
        BrokerMachineCatalogChanged,
        BrokerSessionStart,
        BrokerSessionStartFailed,
        BrokerSessionIdleTime,
        /// <summary>
        /// This is the last member, at 47; a member appended after it would take 48.
        /// </summary>
        BrokerHypervisorAlertCreated
    }
}
