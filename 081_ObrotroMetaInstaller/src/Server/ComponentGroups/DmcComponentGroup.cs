/*
 * Defines the group chosen on the command line by DESKTOPDIRECTOR. It reports ports 80 and 443,
 * can be installed on Server Core, and when components are initialized it adds one component, the
 * DMC component obtained from the installation manager.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class DmcComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "DESKTOPDIRECTOR";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        protected override bool CanBeInstalledOnServerCore
        {
            get { return true; }
        }

        /// <summary>
        /// TcpPorts returns this list instance directly, so a change to it also changes what the
        /// group reports.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { @"80", @"443" };

        public DmcComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupDMC, Resources.ComponentGroupDMCHotkey, Resources.ComponentGroupDMCDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(DMCComponent)));
        }
    }
}
