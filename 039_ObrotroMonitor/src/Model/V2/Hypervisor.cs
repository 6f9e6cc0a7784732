#region

using System;
using System.Collections.Generic;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    /// Hypervisor entity.
    /// </summary>
    public class Hypervisor : EntityBase
    {
        public Hypervisor()
        {
            Id = new Guid();
        }

        /// <summary>
        ///     hypervisor GUID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///     The name of the hypervisor.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     SessionDB enforced lifecycle state of machine
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Lifecycle state as an integer, defaulting to the enum's 0.
        /// </summary>
        public Int32 LifecycleState { get
            {
                return (int)lifecycleState;
            }
            set
            {
                lifecycleState = (LifecycleState)value;
            }
        }

        /// <summary>
        /// A list of machines belonging to the hypervisor
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        /// <value>The machines.</value>
        public virtual IList<Machine> Machines { get; set; }
    }
}
