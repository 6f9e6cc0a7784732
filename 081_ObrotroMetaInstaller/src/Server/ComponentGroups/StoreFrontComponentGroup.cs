/*
 * Defines the STOREFRONT group. It reports TCP ports 80 and 443 and, when components are
 * initialized, adds only the StoreFront component obtained from the installation manager.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class StoreFrontComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "STOREFRONT";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        /// <summary>
        /// TcpPorts returns this same list instance, so a caller that edits it changes the group's
        /// reported ports.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { @"80", @"443" };

        public StoreFrontComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupStoreFront, Resources.ComponentGroupStoreFrontHotkey, Resources.ComponentGroupStoreFrontDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(StoreFrontComponent)));
        }
    }
}
