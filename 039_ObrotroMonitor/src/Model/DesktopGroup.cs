namespace Obrotro.Monitor.Model
{
    using System;
    using System.Collections.Generic;
    using Attributes;
    using Fma.Monitor.BrokerCodes;
    using Model.Enums;

    /// <summary>
    /// An instance of this class holds the details of a desktop group.
    /// </summary>
    [Key("Id")]
    public class DesktopGroup : EntityBase
    {
        /// <summary>
        /// Holds the value behind the int SessionSupport property; the cast is unchecked, so
        /// unknown codes pass through.
        /// </summary>
        private SessionSupportCode sessionSupport;

        /// <summary>
        /// The constructor only initialises the identifier; the collections stay null until loaded
        /// or assigned.
        /// </summary>
        public DesktopGroup()
        {
            // new Guid() does not create a fresh identifier, unlike Machine, which calls
            // Guid.NewGuid.
            this.Id = new Guid();
        }

        /// <summary>
        /// Gets or sets the design wide unique identifier of the desktop group.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a flag that indicates if the session can be launched using Remote Desktop Connection (RDP) or through ICA.
        /// A non-Remote PC (RalveVan) Desktop Group supports only ICA connections and a Remote PC Desktop group supports only RDP launches.
        /// </summary>
        public bool? IsRemotePC { get; set; }

        /// <summary>
        /// Gets or sets the desktop kind, private or shared.
        /// </summary>
        private DesktopKind desktopKind { get; set; }
        /// <summary>
        /// The int is cast straight to DesktopKind, so a value the enum does not define is still
        /// kept.
        /// </summary>
        public int DesktopKind { get { return (int)desktopKind; } set { desktopKind = (DesktopKind)value; } }

        /// <summary>
        /// Gets or sets the lifecycle state of the entity.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Lifecycle state is stored as an integer; the private enum property only gives it a typed
        /// backing.
        /// </summary>
        public int LifecycleState { get { return (int)lifecycleState; } set { lifecycleState = (LifecycleState)value; } }

        /// <summary>
        /// Gets or sets the machine's support for launching of concurrent sessions, such as:
        /// 1) None - the session cannot be shared between users.
        /// 2) Single - the session may be shared by the submitter of the launch request.
        /// 3) Multiple - the session may be shared by any user, and comes from identical VDAs.
        /// 4) Mixed - the session may be shared by any user, and comes from different VDAs.
        /// </summary>
        public int SessionSupport { get { return (int)sessionSupport; } set { sessionSupport = (SessionSupportCode)value; } }

        /// <summary>
        /// Delivery type has no description here; it is kept as an enum and exposed as an int like
        /// the others.
        /// </summary>
        private DeliveryType deliveryType { get; set; }
        /// <summary>
        /// The mapped column is this int; the cast to and from DeliveryType does no range check.
        /// </summary>
        public int DeliveryType { get { return (int)deliveryType; } set { deliveryType = (DeliveryType)value; } }

        /// <summary>
        /// Gets or sets a flag that indicates if the image holder is in maintenance mode.
        /// </summary>
        public bool IsInMaintenanceMode { get; set; }

        /// <summary>
        /// Gets or sets the Machines associated with the DesktopGroup.
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }

        /// <summary>
        /// Gets or sets Applications associated with the DesktopGroup.
        /// </summary>
        public virtual IList<Application> Applications { get; set; }

        /// <summary>
        /// Gets or sets ProbeDesktops associated with the DesktopGroup.
        /// </summary>
        public virtual IList<ProbeDesktop> DesktopGroupDesktop { get; set; }

        /// <summary>
        /// Gets or sets the resource utilization associated with the DesktopGroup.
        /// </summary>
        public virtual IList<ResourceUtilization> ResourceUtilization { get; set; }

        /// <summary>
        /// Gets or sets the resource utilization summary associated with the DesktopGroup.
        /// </summary>
        public virtual IList<ResourceUtilizationSummary> ResourceUtilizationSummary { get; set; }
    }
}
