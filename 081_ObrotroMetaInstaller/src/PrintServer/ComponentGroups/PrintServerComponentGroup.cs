/*
 * Defines the print server group, chosen on the command line by PRINTSERVER. It reports two TCP
 * ports and, when its components are initialized, asks the installation manager for two components
 * in a fixed order.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.PrintServer.Components;

namespace Obrotro.MetaInstaller.PrintServer.ComponentGroups
{
    public sealed class PrintServerComponentGroup : InstallableComponentGroup
    {
        #region Member Variables

        internal const string DefaultUpsDataPort = "7229";
        internal const string DefaultUpsWebPort = "8080";

        #endregion

        #region Properties

        public override IList<string> TcpPorts { get { return _tcpPorts; } }

        public override string CommandLineName { get { return "PRINTSERVER"; } }

        #endregion

        #region Member Variables

        /// <summary>
        /// Built from the two default constants, so changing a constant changes the reported ports.
        /// TcpPorts returns this same list instance, not a copy, so a caller that edits it changes
        /// what the group reports.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string> { DefaultUpsDataPort, DefaultUpsWebPort };

        #endregion

        public PrintServerComponentGroup(InstallationManager manager)
            : base(Obrotro.MetaInstaller.Properties.Resources.ComponentGroupPrintServer, Obrotro.MetaInstaller.Properties.Resources.ComponentGroupPrintServerHotkey, Obrotro.MetaInstaller.Properties.Resources.ComponentGroupPrintServerDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));
            // The CDF component is added before the print server component, so it comes first in
            // the group's list.
            Components.Add(Manager.GetComponent(typeof(PrintServerComponent)));
        }
    }
}
