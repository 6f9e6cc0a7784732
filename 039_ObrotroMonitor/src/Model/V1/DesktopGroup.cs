namespace Obrotro.Monitor.Model.V1
{
    using System;
    using System.Collections.Generic;
    using Obrotro.Monitor.Model.Attributes;
    using Fma.Monitor.BrokerCodes;
    using Model.Enums;

    /// <summary>
    /// An instance of this class holds the details of a desktop group.
    /// </summary>
    [Key("Id")]
    public class DesktopGroup : EntityBase
    {
        /// <summary>
        /// This older desktop group has no delivery type, maintenance flag or utilization lists.
        /// </summary>
        private SessionSupportCode sessionSupport;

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
        /// Any int is accepted and cast to DesktopKind with no range check.
        /// </summary>
        public int DesktopKind { get { return (int)desktopKind; } set { desktopKind = (DesktopKind)value; } }

        /// <summary>
        /// Gets or sets the lifecycle state of the entity.
        /// </summary>
        private LifecycleState lifecycleState { get; set; }
        /// <summary>
        /// Any int is accepted and cast to LifecycleState with no range check.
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
        /// Gets or sets the Machines associated with the DesktopGroup.
        /// </summary>
        public virtual IList<Machine> Machines { get; set; }
    }
}
