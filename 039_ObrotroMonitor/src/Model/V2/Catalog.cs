#region

using System;
using System.Collections.Generic;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// Catalog entity. Each typed setting is exposed as an Int32 column.
    /// </summary>
    public class Catalog : EntityBase
    {
        public Catalog()
        {
            Id = new Guid();
        }


        /// <summary>
        ///     Catalog GUID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///     Human readable name of the catalog
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     SessionDB enforced lifecycle state of machine
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Lifecycle state as an integer. No value is assigned in the constructor, so it starts as
        /// the enum default 0.
        /// </summary>
        public Int32 LifecycleState { get
            {
                return (int) lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState) value;
            }
        }

        /// <summary>
        ///     Schema for provisioning the machines in the machine catalog.
        /// </summary>

        private ProvisioningType provisioningType { get; set; }
        /// <summary>
        /// Provisioning type is stored as the integer of ProvisioningType.
        /// </summary>
        public Int32 ProvisioningType { get
            {
                return (int)provisioningType;
            }
            set
            {
                provisioningType = (ProvisioningType)value;
            }
        }

        /// <summary>
        ///     Indicates whether or not volatility is tracked for user-generated changes, such as files, registry settings, and
        ///     databases.
        /// </summary>
        private PersistentUserChangesType persistentUserChanges { get; set; }
        /// <summary>
        /// Persistent user changes are stored as the integer of PersistentUserChangesType.
        /// </summary>
        public Int32 PersistentUserChanges { get
            {
                return (int)persistentUserChanges;
            }
            set
            {
                persistentUserChanges = (PersistentUserChangesType)value;
            }
        }

        /// <summary>
        ///     Indicates whether or not the machines in a catalog are physical machines: that is, whether or not they are different
        ///     from virtual machines.
        /// </summary>
        public Nullable<bool> IsMachinePhysical { get; set; }

        /// <summary>
        ///     The method used to allocate machines to users.
        /// </summary>
        private AllocationType allocationType { get; set; }
        /// <summary>
        /// Allocation type is stored as the integer of AllocationType.
        /// </summary>
        public Int32 AllocationType { get
            {
                return (int)allocationType;
            }
            set
            {
                allocationType = (AllocationType)value;
            }
        }

        /// <summary>
        ///     Indicates whether or not the machines in a catalog are enabled to support multiple HDX sessions.
        /// </summary>
        private SessionSupportCode sessionSupport { get; set; }
        /// <summary>
        /// Session support is stored as the integer of SessionSupportCode.
        /// </summary>
        public Int32 SessionSupport { get
            {
                return (int)sessionSupport;
            }
            set
            {
                sessionSupport = (SessionSupportCode)value;
            }
        }

        /// <summary>
        ///     The ID of the provisioning scheme for the machines in the machine catalog.
        /// </summary>
        public Guid? ProvisioningSchemeId { get; set; }

        /// <summary>
        /// A list of machines belonging to the Catalog
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }
    }
}
