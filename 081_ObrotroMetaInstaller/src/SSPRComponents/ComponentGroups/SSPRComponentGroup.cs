/*
 * Defines the SSPR group, chosen on the command line by SSPR. It reports one TCP port, 443, and
 * when components are initialized it adds only the SSPR component, obtained from the installation
 * manager.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.SSPRComponents.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SSPRComponents.ComponentGroups
{
    public sealed class SSPRComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "SSPR";

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        /// <summary>
        /// TcpPorts returns this list instance itself, so a caller that edits it changes what the
        /// group reports.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string> { "443" };

        public override IList<string> TcpPorts
        {
            get { return _tcpPorts; }
        }

        public SSPRComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupSSPR, Resources.ComponentGroupSSPRHotkey, Resources.ComponentGroupSSPRDescription, manager)
        {

        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(SSPRComponent)));
        } 
    }
}
