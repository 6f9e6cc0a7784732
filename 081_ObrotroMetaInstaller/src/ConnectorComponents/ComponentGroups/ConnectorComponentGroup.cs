namespace Obrotro.MetaInstaller.ConnectorComponents.ComponentGroups
{
    #region Using

    using ConnectorComponents.Components;
    using System.Collections.Generic;

    #endregion

    /// <summary>
    /// This class represents a group of components that can be installed to provide
    /// the functionality of a Desktop Delivery Controller.
    /// </summary>
    public sealed class ConnectorComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "CONNECTORSERVICE";
        public const string DefaultConnectorDeliveryControllerPortNumber = "80";
        /// <summary>
        /// Port 80 is the only TCP port this group reports.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string>
        {
            DefaultConnectorDeliveryControllerPortNumber
        }; 

        public ConnectorComponentGroup(InstallationManager manager)
            : base(Properties.Resources.ComponentGroupConnectorService, Properties.Resources.ComponentGroupConnectorServiceHotkey, Properties.Resources.ComponentGroupConnectorServiceDescription, manager)
        {
        }

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public override IList<string> TcpPorts
        {
            get { return _tcpPorts; }
        }

        protected override void InitializeComponents()
        {
            // The order below needs to be preserved since it corresponds to the order in which the components are installed
            this.Components.Add(Manager.GetComponent(typeof(ConnectorXaXdComponent)));           // 1
            this.Components.Add(Manager.GetComponent(typeof(HighAvailabilityComponent)));        // 2
        }
    }
}
