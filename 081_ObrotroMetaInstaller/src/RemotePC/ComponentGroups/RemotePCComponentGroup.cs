using System.Collections.Generic;
using System.Threading;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.RemotePC.ComponentGroups
{
    /// <summary>
    /// RemotePC componentgroup, make RemotePCHDEs install on a machine
    /// </summary>
    public sealed class RemotePCComponentGroup : InstallableComponentGroup
    {
        #region Constants and Consts

        /// <summary>
        /// Broker agent registration port
        /// </summary>
        public const string DefaultBrokerAgentPortNumber = "80";

        /// <summary>
        /// Default Tcp Port to listen to for HDX traffic.
        /// </summary>
        internal const string DefaultIcaPortNumber = "1494";

        /// <summary>
        /// Default Tcp Port to listen to for HDX rtp traffic.
        /// </summary>
        internal const string DefaultCgpPortNumber = "2598";

        /// <summary>
        /// Default Tcp Port to listen to for HDX session reliability http request.
        /// </summary>
        internal const string DefaultHTTP5PortNumber = "8008";

        /// <summary>
        /// Default Udp port to use for ICA traffic
        /// </summary>
        internal const string DefaultUdpIcaPortNumber = "1494";

        /// <summary>
        /// Default Udp port to use for RTP traffic
        /// </summary>
        internal const string DefaultUdpCgpPortNumber = "2598";

        #endregion
        
        #region Properties

        /// <summary>
        /// Gets the Tcp ports, needed to be opened on firewall, required be this component group
        /// </summary>
        public override IList<string> TcpPorts
        {
            get { return _tcpPorts; }
        }

        /// <summary>
        /// Gets the Udp ports, needed to be opened on firewall, required be this component group
        /// </summary>
        public override IList<string> UdpPorts
        {
            get { return _udpPorts; }
        }

        /// <summary>
        /// Gets the command line name. This is the name, used by the commandline to get this component group installed
        /// </summary>
        public override string CommandLineName
        {
            get { return "REMOTEPC"; }
        }

        #endregion

        #region Members

        /// <summary>
        /// These values are port strings handed to the firewall setup. ICA and CGP ports show up in
        /// both the TCP and the UDP lists.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string> {DefaultBrokerAgentPortNumber, DefaultIcaPortNumber, DefaultCgpPortNumber, DefaultHTTP5PortNumber};
        private readonly List<string> _udpPorts = new List<string> {DefaultUdpIcaPortNumber, DefaultUdpCgpPortNumber};

        #endregion

        #region ctor
        public RemotePCComponentGroup(InstallationManager manager)
            : base(Properties.Resources.ComponentGroupRemotePc, Properties.Resources.ComponentGroupRemotePc, Properties.Resources.ComponentGroupRemotePcDescription, manager) {}

        #endregion
        /// <summary>
        /// Initializes the Components in the InstallableComponentGroup
        /// </summary>
        protected override void InitializeComponents()
        {
            //Add Prerequistes
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));

            // Add Telemetry Service 
            Components.Add(Manager.GetComponent(typeof (TelemetryServiceComponent)));

            // this Adds component Icaws
            // Note that failure to have ICA Enabled causes Install to Fail.
            // As such we need to order IcaWS before BA. Refer to the ordering of 
            // the vdagroup for complete EnumWindowsListing of how the install will evolve.
            Components.Add(Manager.GetComponent(typeof(IcaWS)));

            // Add components CSE
            Components.Add(Manager.GetComponent(typeof(CseComponent)));

            // Depends on IcaWS
            Components.Add(Manager.GetComponent(typeof(BrokerAgentComponent)));

            // Components are installed in the order they are added, so new entries should go after
            // anything they rely on.
            Components.Add(Manager.GetComponent(typeof(MachineManagementProviderComponent)));

            // Add LHC dependencies
            Components.Add(Manager.GetComponent(typeof (DirectorVdaComponent)));
            Components.Add(Manager.GetComponent(typeof (VdaMonitorPluginComponent)));
            Components.Add(Manager.GetComponent(typeof (VdaWMIProxyPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)));

            // Add UPS components
            Components.Add(Manager.GetComponent(typeof(UpsClient)));

            // The disconnect button component is added last.
            Components.Add(Manager.GetComponent(typeof (DisconnectButtonComponent)));
        }

        /// <summary>
        /// The base preparation runs first, then on upgrade there is a fixed 10 second wait for the
        /// session agent to clean up.
        /// </summary>
        public override void PrepareInstall()
        {
            base.PrepareInstall();
            // added delay, to allow the session agent to clean up 
            if (InstallationEnvironment.Upgrading)
            {
                Thread.Sleep(10000);
            }
        }
    }
}
