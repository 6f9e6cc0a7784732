/*
 * Declares the trust service as a server MSI component with upgrade codes, package paths, fixed
 * costs and a resource name. It depends on the DotNet471 prerequisite component and the trust
 * snap-in SDK, and keeps its configuration under a relative Trust registry path. It also appends
 * the user's connector port to the configuration command line and stops its service before an
 * upgrade.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server.ComponentGroups;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class TrustServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{95354E2F-B5B5-D193-8D10-9C10655FA5A5}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{B72EB97C-1740-6BCA-10FD-78A5A6C132AA}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Trust_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Trust_Service_x64.msi"; }
        }

        public TrustServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 2.48476666666667; } }
        public override double ConfigureCost { get { return 1.99573333333333; } }
        public override double UninstallCost { get { return 1.16042; } }


        public override string Name
        {
            get { return Properties.Resources.ComponentTrustService; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.Prerequisites.DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return "Trust\\Service";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            string commandLineText = base.CalculateConfigCommandLineParams();
            
            // The port is appended with a leading and a trailing space. For example, a base result
            // of /X with ConnectorPort 443 becomes "/X /RestPort 443 ", with the base text kept in
            // front.
            commandLineText += " /RestPort " + InstallationEnvironment.UserPrefs.ConnectorPort + " ";

            return commandLineText;
        }

        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroTrust");
        }
    }
}
