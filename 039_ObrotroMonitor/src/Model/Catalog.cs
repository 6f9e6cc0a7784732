/*
 * Describes a machine catalog that owns a list of machines, with timestamps from EntityBase. Each
 * setting (lifecycle, provisioning type, persistent user changes, allocation type and session
 * support) is kept in a private enum-typed property and exposed as an int through casting getters
 * and setters. Session support uses the broker-code enum from the aliased namespace rather than
 * the model's own Enums namespace.
 */
using System;
using System.Collections.Generic;
using BrokerCodes = Obrotro.Fma.Monitor.BrokerCodes;

namespace Obrotro.Monitor.Model
{
    public class Catalog : EntityBase
    {
        #region Instantiation

        /// <summary>
        /// constructor for this object
        /// </summary>
        public Catalog()
        {
            // Guid.Empty is also the default value for a Guid property, so a new catalog's Id
            // holds the same value with or without this line.
            Id = Guid.Empty;
        }

        #endregion Instantiation

        #region Public Properties

        public Guid Id { get; set; }

        public string Name { get; set; }

        private Enums.LifecycleState lifecycleState { get; set; }

        /// <summary>
        /// The int round-trips unchanged: setting 7 stores (LifecycleState)7 and the getter returns
        /// 7, even if 7 is not a defined member, because enum casts do no validation.
        /// </summary>
        public int LifecycleState
        {
            get
            {
                return (int)lifecycleState;
            }
            set
            {
                lifecycleState = (Enums.LifecycleState)value;
            }
        }

        private Enums.ProvisioningType provisioningType { get; set; }

        public int ProvisioningType
        {
            get
            {
                return (int)provisioningType;
            }
            set
            {
                provisioningType = (Enums.ProvisioningType)value;
            }
        }

        private Enums.PersistentUserChangesType persistentUserChanges { get; set; }

        public int PersistentUserChanges
        {
            get
            {
                return (int)persistentUserChanges;
            }
            set
            {
                persistentUserChanges = (Enums.PersistentUserChangesType)value;
            }
        }

        /// <summary>
        /// Nullable, so a catalog can be stored with no value for this flag, as well as with true
        /// or false.
        /// </summary>
        public Nullable<Boolean> IsMachinePhysical { get; set; }

        private Enums.AllocationType allocationType { get; set; }

        public int AllocationType
        {
            get
            {
                return (int)allocationType;
            }
            set
            {
                allocationType = (Enums.AllocationType)value;
            }
        }

        private BrokerCodes.SessionSupportCode sessionSupport { get; set; }

        public int SessionSupport
        {
            get
            {
                return (int)sessionSupport;
            }
            set
            {
                sessionSupport = (BrokerCodes.SessionSupportCode)value;
            }
        }

        /// <summary>
        /// Nullable, so a catalog can exist without a provisioning scheme reference.
        /// </summary>
        public Nullable<Guid> ProvisioningSchemeId { get; set; }

        public virtual IList<Machine> Machines { get; set; }
        #endregion Public Properties
    }
}
