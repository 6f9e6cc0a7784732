namespace Obrotro.Monitor.Model
{
    using System;
    using System.Collections.Generic;
    using Enums;
    using Attributes;

    /// <summary>
    /// An instance of this class holds the details of a Hypervisor.
    /// </summary>
    [Key("Id")]
    public class Hypervisor : EntityBase
    {
        /// <summary>
        /// The constructor only initialises the identifier; the other members keep their defaults.
        /// </summary>
        public Hypervisor()
        {
            // new Guid() does not create a fresh identifier, unlike Machine, which calls
            // Guid.NewGuid.
            this.Id = new Guid();
        }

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
        /// The int is cast to LifecycleState without validation, so any stored number is kept and
        /// read back.
        /// </summary>
        public int LifecycleState { get { return (int)lifecycleState; } set { lifecycleState = (LifecycleState)value; } }

        /// <summary>
        /// Gets or sets the Machines running on the Hypervisor.
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }
    }
}
