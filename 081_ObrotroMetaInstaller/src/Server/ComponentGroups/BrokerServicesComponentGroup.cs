/*
 * Defines the controller group, chosen on the command line by CONTROLLER. It reports three TCP
 * ports, allows Server Core, and sets a physical memory requirement of 5120. Initializing it adds
 * a common list of service and plugin components. Depending on the application type, it then adds
 * either cloud-specific components or proxy and wake-on-LAN components. On upgrade, PrepareInstall
 * pauses ten seconds after the base preparation.
 */
using System.Collections.Generic;
using System.Management;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class BrokerServicesComponentGroup : InstallableComponentGroup
    {
        public override string CommandLineName
        {
            get { return "CONTROLLER"; }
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
        /// The ports are reported in this order: 80, 89 and 443.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { @"80", @"89", @"443" };

        public BrokerServicesComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupBrokerServices, Resources.ComponentGroupBrokerServicesHotkey, Resources.ComponentGroupBrokerServicesDescription, manager)
        {
            TotalPhysicalMemoryRequired = 5120;
        }

        protected override void InitializeComponents()
        {
            // Common components for both XD & XDC
            Components.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(StormBrokerComponent)));
            Components.Add(Manager.GetComponent(typeof(ADIdentityServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(AnalyticsServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(AppLibraryServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(ConfigurationServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(DelegatedAdminServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(HostingUnitServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(MonitoringServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(EnvTestServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(OrchestrationServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(StorefrontServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(TrustServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(AzureRMPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(AzureClassicPluginComponent)));

            // The RalveVanCloud application type adds four cloud components. Every other type
            // takes the else branch instead. Only MetaInstallerApplication.ApplicationType decides
            // the branch.
            if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                Components.Add(Manager.GetComponent(typeof(CloudIdentitySnapInComponent)));
                Components.Add(Manager.GetComponent(typeof(CloudProxyServiceComponent)));
                Components.Add(Manager.GetComponent(typeof(CloudRestServiceComponent)));
                Components.Add(Manager.GetComponent(typeof(GoogleCloudPlatformPlugin)));
            }
            else
            {
                Components.Add(Manager.GetComponent(typeof(TrustServiceComponent)));
                Components.Add(Manager.GetComponent(typeof(XAXDProxyComponent)));
                Components.Add(Manager.GetComponent(typeof(WakeOnLanComponent)));
            }
        }

        public override void PrepareInstall()
        {
            // The base preparation runs first, so the pause below only delays what happens after
            // it.
            base.PrepareInstall();
            if (InstallationEnvironment.Upgrading)
            {
                // Runs only when upgrading. Thread.Sleep blocks the calling thread for 10000 ms
                // (10 seconds) before PrepareInstall returns.
                System.Threading.Thread.Sleep(10000);
            }
        }
    }
}
