#region

using System;
using System.Collections.Generic;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V1
{
    /// <summary>
    ///     Machine is for the machine
    /// </summary>
    public class Machine : EntityBase
    {
        /// <summary>
        /// Backing fields keep the typed enum while the public properties expose plain Int32 for
        /// the database. A C# cast between int and enum never checks the value, so unknown codes
        /// round-trip unchanged.
        /// </summary>
        private RegistrationState currentRegistrationState;
        private DeregistrationReasonCode lastDeregisteredCode;
        private PowerStateCode currentPowerState;

        private FunctionalLevelCode functionalLevel;

        private WindowsConnectionSettingCode windowsConnectionSetting;
        private MachineFaultStateCode faultState;

        /// <summary>
        /// Defaults applied to every new machine before any broker data is copied in. Later
        /// property sets overwrite them.
        /// </summary>
        public Machine()
        {
            // The key is created client-side, so a machine has a usable Id before it is first
            // saved.
            Id = Guid.NewGuid();
            // Fault state starts at 1, the value this model's V2 table lists as no failure.
            FaultState = 1;
            FunctionalLevel = 0;
            WindowsConnectionSetting = 0;
            IsPreparing = false;
            // Default de-registration code. It is stored as given, because the enum cast accepts
            // any int.
            LastDeregisteredCode = 1002;
            // Lifecycle starts at 0, which is not among the values 1, 2, 4 and 8 listed for this
            // column, until a real state is assigned.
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

        private LifecycleState lifecycleState
        {
            // Typed twin of LifecycleState. The public Int32 property reads and writes this, so
            // both always hold the same value.
            get; set; }
        /// <summary>
        ///     Specifies the status of the machine in the database: this is one of <enum>1</enum>, <enum>2</enum>,
        ///     <enum>4</enum> and <enum>8</enum>.
        /// </summary>

        public Int32 LifecycleState
        {
            // Returns the enum's underlying integer unchanged. For example, a stored 4 reads back
            // as 4.
            get
            {
                return (int)lifecycleState;
            }
            set
            {
                // The cast never validates, so values outside the enum are kept rather than
                // rejected.
                lifecycleState = (LifecycleState)value;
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
        public Nullable<bool> IsAssigned { get; set; }

        /// <summary>
        ///     Indicates whether or not the machine has been placed in maintenance mode.
        /// </summary>
        public Nullable<bool> IsInMaintenanceMode { get; set; }

        /// <summary>
        ///     Indicates whether or not a VDA upgrade is currently available for the machine. When unknown, the value is NULL.
        /// </summary>
        public Nullable<bool> IsPendingUpdate { get; set; }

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
                // The registration state is kept as an enum, but the column value is the raw
                // integer.
                return (int)currentRegistrationState;
            }
            set
            {
                currentRegistrationState = (RegistrationState)value;
            }
        }

        /// <summary>
        ///     The date and time that the current registration state for the machine began.
        /// </summary>
        public Nullable<DateTime> RegistrationStateChangeDate { get; set; }

        /// <summary>
        ///     The reason code that caused the last machine de-registration.
        ///     See DeregistrationReasonCode enumeration in Broker API SDK
        /// </summary>
        public Int32 LastDeregisteredCode {
            // Codes come from the broker's de-registration enumeration. Any integer survives the
            // round trip through the enum field.
            get
            {
                return (int)lastDeregisteredCode;
            }
            set
            {
                lastDeregisteredCode = (DeregistrationReasonCode)value;
            }
        }

        /// <summary>
        ///     The date and time that the last de-registration took place on the machine.
        /// </summary>
        public Nullable<DateTime> LastDeregisteredDate { get; set; }

        /// <summary>
        ///     The power mode for the machine.
        /// </summary>

        public Int32 CurrentPowerState {
            // Power state is exposed as Int32 so the mapper can persist it without enum
            // conversion.
            get
            {
                return (int)currentPowerState;
            }
            set
            {
                currentPowerState = (PowerStateCode)value;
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

        public Nullable<DateTime> PoweredOnDate { get; set; }

        /// <summary>
        ///     The date and time that the current power mode transition took place on the machine.
        /// </summary>
        public Nullable<DateTime> PowerStateChangeDate { get; set; }

        /// <summary>
        ///     The machine level setting.

        /// </summary>
        public Int32 FunctionalLevel
        {
            // Functional level is stored as the integer form of FunctionalLevelCode. Its default
            // is 0.
            get
            {
                return (int)functionalLevel;
            }
            set
            {
                functionalLevel = (FunctionalLevelCode)value;
            }
        }

        /// <summary>
        ///     The date and time that the machine first entered a failed state, or NULL if the machine is in a non-failed state.
        /// </summary>
        public Nullable<DateTime> FailureDate { get; set; }

        /// <summary>
        ///     The mode setting for the machine. Specifies whether logons or reconnections are allowed.

        /// </summary>

        public Int32 WindowsConnectionSetting
        {
            // Connection setting is stored as the integer form of WindowsConnectionSettingCode.
            // Its default is 0.
            get
            {
                return (int)windowsConnectionSetting;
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
        public Int32 FaultState
        {
            // Fault state is stored as the integer form of MachineFaultStateCode. A new machine
            // starts at 1.
            get
            {
                return (int)faultState;
            }
            set
            {
                faultState = (MachineFaultStateCode)value;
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
        ///     delivery group the VDA associates with.
        /// </summary>
        public Guid? DesktopGroupId { get; set; }

        /// <summary>
        ///     The hypervisor that the machine is associated with.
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
        ///     This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        ///     The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<LoadIndex> LoadIndex { get; set; }

        ///<summary>
        /// This property manages the repository of failure logs in the MonitoringDB.
        ///</summary>
        public virtual IList<MachineFailureLog> MachineFailures { get; set; }
    }
}
