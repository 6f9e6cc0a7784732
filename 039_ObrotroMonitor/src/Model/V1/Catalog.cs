namespace Obrotro.Monitor.Model.V1
{
    using System;
    using System.Collections.Generic;
    using Obrotro.Monitor.Model.Attributes;
    using Enums;

    /// <summary>
    /// An instance of this class holds the details of a catalog.
    /// </summary>
    [Key("Id")]
    public class Catalog : EntityBase
    {
        /// <summary>
        /// Gets or sets the design wide unique identifier of the catalog.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the lifecycle state of the entity.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// This type belongs to the V1 namespace of the older schema, and each enum value is mapped
        /// as an int.
        /// </summary>
        public int LifecycleState { get { return (int)lifecycleState; } set { lifecycleState = (LifecycleState)value; } }

        /// <summary>
        /// Provisioning type is kept as an enum and exposed as an int for mapping.
        /// </summary>
        private ProvisioningType provisioningType { get; set; }
        /// <summary>
        /// Any int is accepted and cast to ProvisioningType with no range check.
        /// </summary>
        public int ProvisioningType { get { return (int)provisioningType; } set { provisioningType = (ProvisioningType)value; } }

        /// <summary>
        /// Persistent user changes are kept as an enum and exposed as an int.
        /// </summary>
        private PersistentUserChangesType persistentUserChanges { get; set; }
        /// <summary>
        /// Any int is accepted and cast to PersistentUserChangesType with no range check.
        /// </summary>
        public int PersistentUserChanges { get { return (int)persistentUserChanges; } set { persistentUserChanges = (PersistentUserChangesType)value; } }

        /// <summary>
        /// Null means it is not known whether the machines are physical.
        /// </summary>
        public bool? IsMachinePhysical { get; set; }

        /// <summary>
        /// Allocation type follows the same enum-to-int pattern as the other settings.
        /// </summary>
        private AllocationType allocationType { get; set; }
        /// <summary>
        /// Any int is accepted and cast to AllocationType with no range check.
        /// </summary>
        public int AllocationType { get { return (int)allocationType; } set { allocationType = (AllocationType)value; } }

        /// <summary>
        /// The full namespace picks the broker SessionSupportCode enum.
        /// </summary>
        private Fma.Monitor.BrokerCodes.SessionSupportCode sessionSupport { get; set; }
        /// <summary>
        /// Any int is accepted and cast to SessionSupportCode with no range check.
        /// </summary>
        public int SessionSupport { get { return (int)sessionSupport; } set { sessionSupport = (Fma.Monitor.BrokerCodes.SessionSupportCode)value; } }

        /// <summary>
        /// Null means the catalog has no provisioning scheme.
        /// </summary>
        public Guid? ProvisioningSchemeId { get; set; }

        /// <summary>
        /// Gets or sets list of machines belonging to the catalog object.
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }
    }
}
