/*
 * Supplies a fixed JSON mapping table that tells event handling which output field takes which
 * source property, for each named event type. The one method builds nested dictionaries and
 * converts them with Newtonsoft.Json into a JObject shaped like {"properties": {"SessionEnd":
 * {"sessionKey": "SessionKey", ...}, ...}}. It keeps no state and has no call order. Each call
 * builds a fresh object, so a caller that edits the result does not change what later calls
 * return.
 */
using Obrotro.WorkspaceAnalytics.CasInterfaces;
using Newtonsoft.Json.Linq;
namespace Obrotro.Monitor.Repository.Helpers
{
    /// <summary>
    /// Implements IEventConfiguration by returning a hard-coded table; the table is not read from
    /// any store. Supporting a new event type or field means editing the initializer in
    /// GetConfiguration.
    /// </summary>
    public class CasEventPayloadConfiguration : IEventConfiguration
    {
        /// <summary>
        /// Builds three levels of dictionaries and converts them in one step. The levels are the
        /// top-level "properties" key, then an event type name such as "MachineDeletedEvent", then
        /// pairs of output field name to source path. In each inner pair the left string is the
        /// output field name, such as "machineId". The right string is the source property, which
        /// is sometimes a dotted path such as "Machine.DesktopGroup.Id" or "Session.User.Sid".
        /// Newtonsoft's default serializer writes dictionary keys unchanged, so names such as
        /// "DesktopGroupId" and "deliveryGroupId" reach the JSON with exactly the casing typed
        /// here.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GetConfiguration()
        {
            // The collection initializers call Dictionary.Add, so a repeated key at any level
            // throws ArgumentException at runtime on every call, not at compile time. Take care
            // when copying a block to add a new event. Most events map "eventTime" to
            // "ModifiedDate". SessionEnd maps it to "EndDate", VdaLogOnDuration to
            // "Session.ModifiedDate", and HypervisorConnectionCreatedEvent to "CreatedDate".
            // Icartt has no "eventTime" entry and carries "CollectedDate" instead. A lookup by
            // event name that is absent from this table finds no entry.
            return JObject.FromObject(new System.Collections.Generic.Dictionary<System.String, System.Collections.Generic.Dictionary<System.String, System.Collections.Generic.Dictionary<System.String, System.String>>>
                {
                    {
                        "properties", new System.Collections.Generic.Dictionary<System.String,  System.Collections.Generic.Dictionary<System.String, System.String>>
                        {
                            {
                                "SessionEnd", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"sessionKey" , "SessionKey"},
                                    {"userId" ,  "User.Sid"},
                                    {"userName" ,  "User.UserName"},
                                    {"StartDate" ,  "StartDate"},
                                    {"eventTime" ,  "EndDate"},
                                    {"machineId" ,  "Machine.Id"},
                                    {"machineName" ,  "Machine.Name"},
                                    {"deliveryGroupId" ,  "Machine.DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "Machine.DesktopGroup.Name"}
                                }
                            },
                            {
                                "VdaLogOnDuration", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"sessionKey" , "Session.SessionKey"},
                                    {"userId" ,  "Session.User.Sid"},
                                    {"userName" ,  "Session.User.UserName"},
                                    {"logonDuration",  "Session.LogOnDuration"},
                                    {"eventTime" ,  "Session.ModifiedDate"},
                                    {"machineId" ,  "Session.Machine.Id"},
                                    {"machineName" ,  "Session.Machine.Name"},
                                    {"deliveryGroupId" ,  "Session.Machine.DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "Session.Machine.DesktopGroup.Name"},
                                    {"protocol" ,  "Protocol"},
                                    {"logOnStartDate" ,  "LogOnStartDate"},
                                    {"logOnEndDate" , "LogOnEndDate"},
                                    {"brokeringDuration" ,  "BrokeringDuration"},
                                    {"brokeringDate" ,  "BrokeringDate"},
                                    {"disconnectCode" ,  "DisconnectCode"},
                                    {"vmStartStartDate" ,  "VMStartStartDate"},
                                    {"vmStartEndDate" ,"VMStartEndDate"},
                                    {"establishmentDate" ,  "EstablishmentDate"},
                                    {"hdxStartDate" ,  "HdxStartDate"},
                                    {"hdxEndDate" , "HdxEndDate"},
                                    {"authenticationDuration" ,  "AuthenticationDuration"},
                                    {"gpoStartDate" ,  "GpoStartDate"},
                                    {"gpoEndDate" , "GpoEndDate"},
                                    {"logOnScriptsStartDate" ,  "LogOnScriptsStartDate"},
                                    {"logOnScriptsEndDate" ,  "LogOnScriptsEndDate"},
                                    {"profileLoadStartDate" ,  "ProfileLoadStartDate"},
                                    {"profileLoadEndDate" ,  "ProfileLoadEndDate"},
                                    {"interactiveStartDate" ,  "InteractiveStartDate"},
                                    {"interactiveEndDate" ,  "InteractiveEndDate"},
                                    {"clientSessionValidateDate" ,  "ClientSessionValidateDate"},
                                    {"serverSessionValidateDate" , "ServerSessionValidateDate"}
                                }
                            },
                            {
                                "DeliveryGroupSync", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"DesktopGroupId" ,  "Id"},
                                    {"eventTime" ,  "ModifiedDate"}
                                }
                            },
                            {
                                "CatalogSync", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"catalogId" ,  "Id"},
                                    {"sessionSupport" ,"SessionSupport"},
                                    {"allocationType" ,  "AllocationType"},
                                    {"isMachinePhysical" ,"IsMachinePhysical"},
                                    {"persistentUserChanges" ,"PersistentUserChanges"},
                                    {"provisioningType" , "ProvisioningType"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"provisioningSchemeId" ,  "ProvisioningSchemeId"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "HypervisorSync", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"hypervisorId" ,  "Id"},
                                    {"hypervisorName" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "DeliveryGroupDeleted", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"DesktopGroupId" ,  "Id"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "DeliveryGroupAdded", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"DesktopGroupId" ,  "Id"},
                                    {"eventTime" ,  "ModifiedDate"},
                                    {"deliveryGroupName" , "Name"}
                                }
                            },
                            {
                                "Icartt", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"icaRtt" ,  "IcaRttMS"},
                                    {"CollectedDate" ,  "CollectedDate"},
                                    {"SessionId" , "SessionId"}
                                }
                            },
                            {
                                "MachineDeRegistrationEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"deRegistrationReason" , "LastDeregisteredCode"},
                                    {"faultState" ,  "FaultState"},
                                    {"failureDate" ,  "FailureDate"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineRegistrationEndedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"registrationState" ,  "CurrentRegistrationState"},
                                    {"deRegistrationReason" , "LastDeregisteredCode"},
                                    {"faultState" ,  "FaultState"},
                                    {"failureDate" ,  "FailureDate"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineHardRegistrationEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"registrationState" ,  "CurrentRegistrationState"},
                                    {"faultState" ,  "FaultState"},
                                    {"failureDate" ,  "FailureDate"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineFaultStateChangeEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"registrationState" ,  "CurrentRegistrationState"},
                                    {"faultState" ,  "FaultState"},
                                    {"failureDate" ,  "FailureDate"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineDeletedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineAddedToDesktopGroupEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineRemovedFromDesktopGroupEvent", new System.Collections.Generic.Dictionary<System.String, System.String>
                                {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" , "DesktopGroup.Name"},
                                    {"sessionSupport" , "DesktopGroup.SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineMaintenanceModeChangeEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"deliveryGroupId" ,  "DesktopGroup.Id"},
                                    {"deliveryGroupName" ,  "DesktopGroup.Name"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"isInMaintenanceMode" , "IsInMaintenanceMode"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "DeliveryGroupMaintenanceModeChanged", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"deliveryGroupId" ,  "Id"},
                                    {"deliveryGroupName" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"isInMaintenanceMode" , "IsInMaintenanceMode"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "DesktopGroupDeletedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"deliveryGroupId" ,  "Id"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "CatalogDeletedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"catalogId" ,  "Id"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "BrokerLoadIndex", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Machine.Id"},
                                    {"machineSid" ,  "Machine.Sid"},
                                    {"machineName" ,  "Machine.Name"},
                                    {"deliveryGroupId" ,  "Machine.DesktopGroup.Id"},
                                    {"effectiveLoadIndex" ,  "EffectiveLoadIndex"},
                                    {"memoryIndex" ,  "Memory"},
                                    {"diskIndex" ,  "Disk"},
                                    {"cpuIndex" ,  "Cpu"},
                                    {"networkIndex" ,  "Network"},
                                    {"sessionIndex" ,  "SessionCount"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "CatalogCreatedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"catalogId" ,  "Id"},
                                    {"name" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"provisioningType" ,  "ProvisioningType"},
                                    {"persistentUserChanges" ,  "PersistentUserChanges"},
                                    {"isMachinePhysical" ,  "IsMachinePhysical"},
                                    {"allocationType" ,  "AllocationType"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"provisioningSchemeId" ,  "ProvisioningSchemeId"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "CatalogChangeEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"catalogId" ,  "Id"},
                                    {"name" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"provisioningType" ,  "ProvisioningType"},
                                    {"persistentUserChanges" ,  "PersistentUserChanges"},
                                    {"isMachinePhysical" ,  "IsMachinePhysical"},
                                    {"allocationType" ,  "AllocationType"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"provisioningSchemeId" ,  "ProvisioningSchemeId"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "DeliveryGroupChanged", new System.Collections.Generic.Dictionary<System.String, System.String>
                                {
                                    {"deliveryGroupId" ,  "Id"},
                                    {"deliveryGroupName" ,  "Name"},
                                    {"isRemotePC" ,  "IsRemotePC"},
                                    {"desktopKind" ,  "DesktopKind"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"sessionSupport" ,  "SessionSupport"},
                                    {"deliveryType" ,  "DeliveryType"},
                                    {"isInMaintenanceMode" , "IsInMaintenanceMode"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineCreatedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames"},
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId"  , "CurrentLoadIndexId"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineUpdatedEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"}, {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" , "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames" },
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" , "CurrentLoadIndexId"},
                                    {"sessionSupport" , "DesktopGroup.SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineCatalogChangedEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames"},
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" ,  "CurrentLoadIndexId"},
                                    {"sessionSupport" , "DesktopGroup.SessionSupport"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "MachineAssignedChanged", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames"},
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" ,  "CurrentLoadIndexId"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" ,  "ModifiedDate"}
                                }
                            },
                            {
                                "MachinePvDStateChanged", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames"},
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" , "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" ,  "CurrentLoadIndexId"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" ,  "ModifiedDate"}
                                }
                            },
                            {
                                "MachineWindowsConnectionSettingChanged", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames" },
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" ,  "CurrentLoadIndexId"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" ,  "ModifiedDate"}
                                }
                            },
                            {
                                "BrokerRegistrationStarted", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"machineId" ,  "Id"},
                                    {"machineSid" ,  "Sid"},
                                    {"machineName" ,  "Name"},
                                    {"dnsName" ,  "DnsName"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"ipAddress" ,  "IPAddress"},
                                    {"hostedMachineId" ,  "HostedMachineId"},
                                    {"hostingServerName" ,  "HostingServerName"},
                                    {"hostedMachineName" ,  "HostedMachineName"},
                                    {"isAssigned" ,  "IsAssigned"},
                                    {"isInMaintenanceMode" ,  "IsInMaintenanceMode"},
                                    {"isPendingUpdate" ,  "IsPendingUpdate"},
                                    {"agentVersion" ,  "AgentVersion"},
                                    {"associatedUserFullNames" ,  "AssociatedUserFullNames"},
                                    {"associatedUserName" , "AssociatedUserNames"},
                                    {"associatedUserUPNs" ,  "AssociatedUserUPNs"},
                                    {"currentRegistrationState" ,  "CurrentRegistrationState"},
                                    {"currentPowerState" ,  "CurrentPowerState"},
                                    {"controllerDnsName" ,  "ControllerDnsName"},
                                    {"functionalLevel" ,  "FunctionalLevel"},
                                    {"windowsConnectionSetting" ,  "WindowsConnectionSetting"},
                                    {"isPreparing" ,  "IsPreparing"},
                                    {"faultState" ,  "FaultState"},
                                    {"osType" ,  "OSType"},
                                    {"catalogId" ,  "CatalogId"},
                                    {"deliveryGroupId" ,  "DesktopGroupId"},
                                    {"hypervisorId" ,  "HypervisorId"},
                                    {"machineRole" ,  "MachineRole"},
                                    {"hash" ,  "Hash"},
                                    {"currentLoadIndexId" ,  "CurrentLoadIndexId"},
                                    {"sessionSupport" ,  "DesktopGroup.SessionSupport"},
                                    {"eventTime" ,  "ModifiedDate"}
                                }
                            },
                            {
                                "HypervisorConnectionCreatedEvent", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"hypervisorId" ,  "Id"},
                                    {"hypervisorName" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"eventTime" , "CreatedDate"}
                                }
                            },
                            {
                                "HypervisorConnectionChangedEvent",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"hypervisorId" ,  "Id"},
                                    {"hypervisorName" ,  "Name"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "BrokerApplicationChanged", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"applicationId" ,  "Id"},
                                    {"applicationName" ,  "Name"},
                                    {"publishedName" ,  "PublishedName"},
                                    {"applicationType" ,  "ApplicationType"},
                                    {"enabled" ,  "Enabled"},
                                    {"adminFolder" ,  "AdminFolder"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"applicationPath" ,  "Path"},
                                    {"browserName" ,  "BrowserName"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "BrokerApplicationDeleted",new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"applicationId" ,  "Id"},
                                    {"applicationName" ,  "Name"},
                                    {"publishedName" ,  "PublishedName"},
                                    {"applicationType" ,  "ApplicationType"},
                                    {"enabled" ,  "Enabled"},
                                    {"adminFolder" ,  "AdminFolder"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"applicationPath" ,  "Path"},
                                    {"browserName" ,  "BrowserName"},
                                    {"eventTime" , "ModifiedDate"}
                                }
                            },
                            {
                                "BrokerApplicationCreated", new System.Collections.Generic.Dictionary<System.String, System.String> {
                                    {"applicationId" ,  "Id"},
                                    {"applicationName" ,  "Name"},
                                    {"publishedName" ,  "PublishedName"},
                                    {"applicationType" ,  "ApplicationType"},
                                    {"enabled" ,  "Enabled"},
                                    {"adminFolder" ,  "AdminFolder"},
                                    {"lifecycleState" ,  "LifecycleState"},
                                    {"applicationPath" ,  "Path"},
                                    {"browserName" ,  "BrowserName"},
                                    {"eventTime" , "ModifiedDate"}}
                            }
                        }
                    }
                });
        }
    }
}
