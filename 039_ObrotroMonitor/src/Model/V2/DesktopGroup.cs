#region

using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;
using Obrotro.Fma.Monitor.BrokerCodes;
using Obrotro.Monitor.Model.Enums;

#endregion

namespace Obrotro.Monitor.Model.V2
{
    /// <summary>
    ///     This class holds information about delivery group.
    /// </summary>
    public class DesktopGroup : EntityBase
    {
        /// <summary>
        /// Delivery group entity.
        /// </summary>
        public DesktopGroup()
        {
            Id = new Guid();
        }

        /// <summary>
        ///     DesktopGroup GUID.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///     The name of the delivery group.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Indicates whether or not the machines is used for remote PC Access.
        /// </summary>
        public bool? IsRemotePC { get; set; }

        /// <summary>
        ///     The kind of delivery to users of the delivery group. <enum>Obrotro.Monitor.Model.Enums.DesktopKind</enum>
        /// </summary>
        private DesktopKind desktopKind { get; set; }
        /// <summary>
        /// Desktop kind as an integer. The cast accepts any value.
        /// </summary>
        public Int32 DesktopKind { get
            {
                return (int)desktopKind;
            }
            set
            {
                desktopKind = (DesktopKind)value;
            }
        }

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
        ///     Indicates whether or not the machines in the desktop group are enabled to support multiple HDX sessions.
        /// </summary>
        private SessionSupportCode sessionSupport;
        /// <summary>
        /// Unlike the other enum columns here, this one uses a plain private field for its backing
        /// value.
        /// </summary>
        public Int32 SessionSupport
        {
            get
            {
                return (int)sessionSupport;
            }
            set
            {
                sessionSupport = (SessionSupportCode)value;
            }
        }

        /// <summary>
        ///     The mode that is set for the delivery group, either single user or multiple user: <enum>Obrotro.Monitor.Model.Enums.DeliveryType</enum>
        /// </summary>
        private DeliveryType deliveryType { get; set; }
        /// <summary>
        /// Delivery type as an integer of DeliveryType.
        /// </summary>
        public Int32 DeliveryType { get
            {
                return (int)deliveryType;
            }
            set
            {
                deliveryType = (DeliveryType)value;
            }
        }

        /// <summary>
        /// A collection of machines contained in this desktop group
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        /// <value>The machines.</value>
        public virtual IList<Machine> Machines { get; set; }

        /// <summary>
        /// A collection of applications contained in this desktop group
        /// This property is defined ONLY for the purposes of cascading 'DELETE' statements.
        /// The DAL should NEVER get to this method
        /// </summary>
        /// <value>The applications.</value>
        public virtual IList<Application> Applications { get; set; }
    

        // Read by the later read side (V2 session repository); not mapped, as no schema of the tree holds them.
        [NotMapped]
        public IList<Connection> Sessions { get; set; }

        [NotMapped]
        public IList<Tag> Tags { get; set; }
    }
}
