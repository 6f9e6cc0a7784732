/*
 * Maps one broker Machine record onto a Machine model. PollableType's constructor reads the
 * BrokerPoll-marked properties here as the column list, and PopulateBrokerProperties fills them
 * from a name-to-value dictionary. ConvertPollToModel then builds the model with stub
 * DesktopGroup, Hypervisor and Catalog references, converts state strings to enums, and flattens
 * the user lists to text. SID is the broker key.
 */
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Common.Extensions;
using Obrotro.Monitor.Model;
using Obrotro.Monitor.Model.Enums;
using MachineRole = Obrotro.Monitor.Model.Enums.MachineRole;
using System;

namespace Obrotro.Monitor.Repository.PollDefinitions
{
    public class MachinePoll : PollableType
    {
        public override Type ModelType
        {
            get
            {
                return typeof(Machine);
            }
        }

        public override string BrokerObjectType
        {
            get
            {
                return "Machine";
            }
        }

        public override string BrokerKeyName
        {
            get
            {
                // Names the marked SID property, whose value the model stores as Sid.
                return "SID";
            }
        }

        [BrokerPoll]
        public string SID { get; set; }

        [BrokerPoll]
        public string ControllerDNSName { get; set; }

        [BrokerPoll]
        public string HostedMachineId { get; set; }

        [BrokerPoll]
        public string MachineName { get; set; }

        [BrokerPoll]
        public string DNSName { get; set; }

        [BrokerPoll]
        public string HostingServerName { get; set; }
        
        [BrokerPoll]
        public string HostedMachineName { get; set; }
        
        /// <summary>
        /// These three flags are nullable so an absent broker value can stay null. IsAssigned,
        /// InMaintenanceMode and ImageOutOfDate pass to the model unchanged, the last one as
        /// IsPendingUpdate.
        /// </summary>
        [BrokerPoll]
        public bool? IsAssigned { get; set; }
        
        [BrokerPoll]
        public bool? InMaintenanceMode { get; set; }
        
        [BrokerPoll]
        public bool? ImageOutOfDate { get; set; }
        
        [BrokerPoll]
        public string IPAddress { get; set; }
        
        [BrokerPoll]
        public string OSType { get; set; }
        
        [BrokerPoll]
        public string AgentVersion { get; set; }

        [BrokerPoll]
        public string[] AssociatedUserFullNames { get; set; }

        [BrokerPoll]
        public string[] AssociatedUserNames { get; set; }

        [BrokerPoll]
        public string[] AssociatedUserUPNs { get; set; }

        [BrokerPoll]
        public string RegistrationState { get; set; }
        
        [BrokerPoll]
        public string LastDeregistrationReason { get; set; }

        [BrokerPoll]
        public DateTime? LastDeregistrationTime { get; set; }

        [BrokerPoll]
        public string PowerState { get; set; }

        /// <summary>
        /// An empty Guid here means the machine has no group; see ConvertPollToModel.
        /// </summary>
        [BrokerPoll]
        public Guid DesktopGroupUUID { get; set; }

        [BrokerPoll]
        public string DesktopGroupName { get; set; } 

        [BrokerPoll]
        public Guid HypHypervisorConnectionUid{ get; set;}

        [BrokerPoll]
        public string HypervisorConnectionName { get; set; }

        [BrokerPoll]
        public Guid CatalogUUID { get; set; }

        [BrokerPoll]
        public string CatalogName { get; set; }

        [BrokerPoll]
        public string FaultState { get; set; }

        [BrokerPoll]
        public string WindowsConnectionSetting { get; set; }
        
        [BrokerPoll]
        public string FunctionalLevel { get; set; }

        public override EntityBase ConvertPollToModel()
        {
            // Copies scalar fields straight across, renaming some (MachineName to Name,
            // ImageOutOfDate to IsPendingUpdate). State strings go through ConvertEnum with
            // Unknown or NotSpecified as the default argument.
            var result = new Machine
                {
                    Sid = SID,
                    Name = MachineName,
                    ControllerDnsName = ControllerDNSName,
                    HostedMachineId = HostedMachineId,
                    DnsName = DNSName,
                    HostingServerName = HostingServerName,
                    HostedMachineName = HostedMachineName,
                    IsAssigned = IsAssigned,
                    IsInMaintenanceMode = InMaintenanceMode,
                    IsPendingUpdate = ImageOutOfDate,
                    IPAddress = IPAddress, 
                    OSType = OSType, 
                    AgentVersion = AgentVersion,
                    CurrentRegistrationState = RegistrationState.ConvertEnum(Model.Enums.RegistrationState.Unknown),
                    LastDeregisteredCode = LastDeregistrationReason.ConvertEnum(DeregistrationReasonCode.NotSpecified),
                    LastDeregisteredDate = LastDeregistrationTime,
                    CurrentPowerState = PowerState.ConvertEnum(PowerStateCode.Unknown)
                };

            // Related entities are stubs holding only Id and Name. A Guid.Empty id, which is the
            // default of an unset Guid, gives null instead, so a machine with no group, hypervisor
            // or catalog never carries an empty-id reference.
            result.DesktopGroup = DesktopGroupUUID == Guid.Empty ? null : new DesktopGroup
                {
                    Id = DesktopGroupUUID,
                    Name = DesktopGroupName
                };

            result.Hypervisor = HypHypervisorConnectionUid == Guid.Empty ? null : new Hypervisor
                {
                    Id = HypHypervisorConnectionUid,
                    Name = HypervisorConnectionName
                };

            result.Catalog = CatalogUUID == Guid.Empty ? null : new Catalog
                {
                    Id = CatalogUUID,
                    Name = CatalogName
                };


            // The remaining enum-like strings are converted after construction, each with its own
            // default. FaultState defaults to MachineFaultStateCode.None rather than Unknown.
            result.FaultState = FaultState.ConvertEnum(MachineFaultStateCode.None);
            result.WindowsConnectionSetting = WindowsConnectionSetting.ConvertEnum(WindowsConnectionSettingCode.Unknown);
            // The poll has no preparing column, so every converted machine is marked as not
            // preparing.
            result.IsPreparing = false;
            result.FunctionalLevel = FunctionalLevel.ConvertEnum(FunctionalLevelCode.Unknown);
            // Every machine polled here is recorded with the Vda role, stored as its int value.
            result.MachineRole = (int)MachineRole.Vda;
            // Each user array is joined with commas only when it has entries, so {"a","b"} becomes
            // "a,b". A null or empty array leaves the model field untouched.
            if (AssociatedUserFullNames != null && AssociatedUserFullNames.Length > 0)
            {
                result.AssociatedUserFullNames = String.Join(",", AssociatedUserFullNames);
            }

            if (AssociatedUserNames != null && AssociatedUserNames.Length > 0)
            {
                result.AssociatedUserNames = String.Join(",", AssociatedUserNames);
            }

            if (AssociatedUserUPNs != null && AssociatedUserUPNs.Length > 0)
            {
                result.AssociatedUserUPNs = String.Join(",", AssociatedUserUPNs);
            }

            return result;
        }

    }

}
