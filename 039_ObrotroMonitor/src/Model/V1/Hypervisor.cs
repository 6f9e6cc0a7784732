namespace Obrotro.Monitor.Model.V1
{
    using System;
    using System.Collections.Generic;
    using Obrotro.Monitor.Model.Attributes;
    using Enums;

    /// <summary>
    /// An instance of this class holds the details of a Hypervisor.
    /// </summary>
    [Key("Id")]
    public class Hypervisor : EntityBase
    {
        /// <summary>
        /// Gets or sets the design wide unique identifier of the hypervisor.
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
        /// Any int is accepted and cast to LifecycleState with no range check.
        /// </summary>
        public int LifecycleState { get { return (int)lifecycleState; } set { lifecycleState = (LifecycleState)value; } }

        /// <summary>
        /// Gets or sets the Machines running on the Hypervisor.
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }
    }
}
