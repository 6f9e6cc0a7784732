#region

using System;
using System.Collections.Generic;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     Machine is for the machine
    /// </summary>
    public class Machine : EntityBase
    {
        /// <summary>
        /// Typed backing fields. Each public Int32 property casts to and from one of these, and the
        /// cast never validates the value.
        /// </summary>
        private RegistrationState currentRegistrationState;
        private DeregistrationReasonCode lastDeregisteredCode;
        private PowerStateCode currentPowerState;

        private FunctionalLevelCode functionalLevel;

        private WindowsConnectionSettingCode windowsConnectionSetting;
        private MachineFaultStateCode faultState;

        /// <summary>
        /// Defaults for a new V2 machine, applied before any broker data is copied in.
        /// </summary>
        public Machine()
        {
            // The key is generated locally, so it is usable before the first save.
            Id = Guid.NewGuid();
            // 1 is MachineStateFaultNone in the table on FaultState below.
            FaultState = 1;
            FunctionalLevel = 0;
            WindowsConnectionSetting = 0;
            IsPreparing = false;
            // The V2 default de-registration code differs from the V1 default.
            LastDeregisteredCode = 400;
            // 0 is not among the listed lifecycle values 1, 2, 4 and 8 until a real state is set.
            LifecycleState = 0;
        }

        /// <summary>
        ///     The unique ID of the machine.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///     The Sid of the machine.
        /// </summary>
        public string Sid { get; set; }

        /// <summary>
        ///     The name of the machine in the format DOMAINNAME/MACHINENAME.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     The name of the machine in the DNS.
        /// </summary>
        public string DnsName { get; set; }


        // Note these properties are part of the public model but are NOT serialized. 
        // NHibernate also ignores them as it is configured to access private fields for mapping purposes

        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        ///     Specifies the status of the machine in the database: this is one of <enum>1</enum>, <enum>2</enum>,
        ///     <enum>4</enum> and <enum>8</enum>.
        /// </summary>
        public Int32 LifecycleState { get
            {
                // Returns the integer of the private enum property.
                return (int) lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState) value;
            }
        }

        /// <summary>
        ///     The IP address of the machine in the domain.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        ///     The VM machine ID for the machine.
        /// </summary>
        public string HostedMachineId { get; set; }

        /// <summary>
        ///     The VM host name for the machine.
        /// </summary>
        public string HostingServerName { get; set; }

        /// <summary>
        ///     The round-robin name of the machine.
        /// </summary>
        public string HostedMachineName { get; set; }

        /// <summary>
        ///     Indicates whether or not a machine has been assigned to a user.
        /// </summary>
        public bool? IsAssigned { get; set; }

        /// <summary>
        ///     Indicates whether or not the machine has been placed in maintenance mode.
        /// </summary>
        public bool? IsInMaintenanceMode { get; set; }

        /// <summary>
        ///     Indicates whether or not a VDA upgrade is currently available for the machine. When unknown, the value is NULL.
        /// </summary>
        public bool? IsPendingUpdate { get; set; }

        /// <summary>
        ///     The full version number of the machine agent.
        /// </summary>
        public string AgentVersion { get; set; }

        /// <summary>
        ///     The domain user who is associated with the machine when being used.
        /// </summary>
        public string AssociatedUserFullNames { get; set; }

        /// <summary>
        ///     The domain account for the user who is associated with the machine when being used. For example, DAB1/TestUser1.
        /// </summary>
        public string AssociatedUserNames { get; set; }

        /// <summary>
        ///     The user's name, in the format userName@DomainName.
        /// </summary>
        public string AssociatedUserUPNs { get; set; }

        /// <summary>
        ///     Specifies whether or not the machine is registered with a controller.
        /// </summary>
        public Int32 CurrentRegistrationState { get
            {
                // Registration state as an integer. Any value round-trips.
                return (int) currentRegistrationState;
            }
            set
            {
                currentRegistrationState = (RegistrationState) value;
            }
        }

        /// <summary>
        ///     The date and time that the current registration state for the machine began.
        /// </summary>
        public DateTime? RegistrationStateChangeDate { get; set; }

        /// <summary>
        ///     The reason code that caused the last machine de-registration. See DeregistrationReasonCode enumeration in Broker API SDK
        /// </summary>
        public Int32 LastDeregisteredCode { get
            {
                // De-registration code as an integer of DeregistrationReasonCode.
                return (int) lastDeregisteredCode;
            }
            set
            {
                lastDeregisteredCode = (DeregistrationReasonCode) value;
            }
        }

        /// <summary>
        ///     The date and time that the last de-registration took place on the machine.
        /// </summary>
        public DateTime? LastDeregisteredDate { get; set; }

        /// <summary>
        ///     The power mode for the machine.
        /// </summary>
        public Int32 CurrentPowerState { get
            {
                // Power state as an integer of PowerStateCode.
                return (int) currentPowerState;
            }
            set
            {
                currentPowerState = (PowerStateCode) value;
            }
        }

        /// <summary>
        ///     The number of current sessions hosted by the machine.
        /// </summary>
        public Int32 CurrentSessionCount { get; set; }

        /// <summary>
        ///     The name of the registered controller.
        /// </summary>
        public string ControllerDnsName { get; set; }

        /// <summary>
        ///     The date and time that the most recent power mode transition to PoweredOn occurred for the machine.
        /// </summary>
        public DateTime? PoweredOnDate { get; set; }

        /// <summary>
        ///     The date and time that the current power mode transition took place on the machine.
        /// </summary>
        public DateTime? PowerStateChangeDate { get; set; }

        /// <summary>
        ///     The machine level setting.
        /// </summary>
        public Int32 FunctionalLevel { get
            {
                // Functional level as an integer, defaulting to 0.
                return (int) functionalLevel;
            }
            set
            {
                functionalLevel = (FunctionalLevelCode) value;
            }
        }

        /// <summary>
        ///     The date and time that the machine first entered a failed state, or NULL if the machine is in a non-failed state.
        /// </summary>
        public DateTime? FailureDate { get; set; }

        /// <summary>
        ///     The mode setting for the machine. Specifies whether logons or reconnections are allowed.
        /// </summary>
        public Int32 WindowsConnectionSetting { get
            {
                // Connection setting as an integer, defaulting to 0.
                return (int) windowsConnectionSetting;
            }
            set
            {
                windowsConnectionSetting = (WindowsConnectionSettingCode)value;
            }
        }

        /// <summary>
        ///     Specifies whether or not the machine is being prepared for being available to hosting broker.
        /// </summary>
        public bool IsPreparing { get; set; }

        /// <summary>
        ///     Specifies the machine failure state
        /// </summary>
        /// <remarks>
        ///     <list type="table">
        ///         <listheader>
        ///             <term>Value</term>
        ///             <term>MachineFaultStateCode</term>
        ///             <term>Default description</term>
        ///         </listheader>
        ///         <item>
        ///             <description>1</description>
        ///             <description> MachineStateFaultNone</description>
        ///             <description> No failure.</description>
        ///         </item>
        ///         <item>
        ///             <description>2</description>
        ///             <description> MachineStateFaultStuckOnPowerState</description>
        ///             <description> Power state of machine in broker database does not match its true state.</description>
        ///         </item>
        ///         <item>
        ///             <description>3</description>
        ///             <description> MachineStateFaultStuckOnRegistrationState</description>
        ///             <description> Machine unregistered for extended time.</description>
        ///         </item>
        ///         <item>
        ///             <description>4</description>
        ///             <description> MachineStateFaultStuckOnPreparationState</description>
        ///             <description> Active client session for this machine while machine unregistered.</description>
        ///         </item>
        ///         <item>
        ///             <description>5</description>
        ///             <description> MachineStateFaultStuckOnDeletion</description>
        ///             <description> Machine removal from database has been delayed.</description>
        ///         </item>
        ///         <item>
        ///             <description>6</description>
        ///             <description> MachineStateFaultMaximumVmUsed</description>
        ///             <description> Maximum machine usage reached.</description>
        ///         </item>
        ///         <item>
        ///             <description>7</description>
        ///             <description> MachineStateFaultUndefined</description>
        ///             <description> Machine is in failed state.</description>
        ///         </item>
        ///     </list>
        /// </remarks>
        public Int32 FaultState { get
            {
                // Values 1 to 7 are listed above. Other integers are still stored, because the
                // cast does not check them.
                return (int) faultState;
            }
            set
            {
                faultState = (MachineFaultStateCode) value;
            }
        }

        /// <summary>
        ///     The name of the OS.
        /// </summary>
        public string OSType { get; set; }

        /// <summary>
        ///     Load index for the machine
        /// </summary>
        public virtual LoadIndex CurrentLoadIndex { get; set; }

        /// <summary>
        ///     Load index Id
        /// </summary>
        public Int64? CurrentLoadIndexId { get; set; }

        /// <summary>
        ///     ID of the machine catalog that the machine is associated with.
        /// </summary>
        public Guid? CatalogId { get; set; }
 
        /// <summary>
        ///     ID of the delivery group that the machine is associated with.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        /// <summary>
        ///     The ID of the hypervisor that the machine is associated with.
        /// </summary>
        public Guid? HypervisorId { get; set; }

        /// <summary>
        ///     The catalog that the machine is associated with.
        /// </summary>
        public virtual Catalog Catalog { get; set; }

        /// <summary>
        ///     The delivery group that the machine is associated with.
        /// </summary>
        public virtual DesktopGroup DesktopGroup { get; set; }

        /// <summary>
        ///     The hypervisor that the machine is associated with.
        /// </summary>
        public virtual Hypervisor Hypervisor { get; set; }

        /// <summary>
        ///     Sessions running on the machine.
        /// </summary>
        public virtual IList<Session> Sessions { get; set; }

        /// <summary>
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<LoadIndex> LoadIndex { get; set; }

        /// <summary>
        /// This property manages the repository of failure logs in the MonitoringDB.
        /// </summary>
        public virtual IList<MachineFailureLog> MachineFailures { get; set; }

        /// <summary>
        /// This hash is assigned based on information from Broker.
        /// </summary>
        public string Hash { get; set; }

        ///<summary>
        ///The role of the machine
        ///<notes>
        ///This is a sequence of flags:
        ///VDA = 0x1
        ///DDC = 0x2
        ///License = 0x4
        ///LicenseUsage = 0x8
        ///NOTE if a machine has multiple roles, it should be VDA+DDC
        ///</notes>
        /// </summary>
        public int MachineRole { get; set; }

        // We need to always insert a reference to changes in Hotfix statuses in the MachineHotxfixLog table.
        public virtual IList<MachineHotfixLog> MachineHotfixLogs { get; set; }
    }
}
