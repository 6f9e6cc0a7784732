using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Class to represent the Monitoring Service component installer.
    /// </summary>
    internal sealed class MonitoringServiceComponent : ServerMsiComponent
    {
        /// <summary>
        /// The installer's upgrade code for the 32-bit package; it must stay fixed across releases
        /// so earlier versions are found and upgraded.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{AC46D34F-B30C-F1DB-434F-476529CA3951}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{CB5BDF16-6DFA-E921-6D88-552049F282F9}"; }
        }

        /// <summary>
        /// Relative to the installation media root; the 32-bit or 64-bit path is chosen to match
        /// the upgrade code.
        /// </summary>
        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Monitor_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Monitor_Service_x64.msi"; }
        }

        /// <summary>
        /// Constructor for the class representing the Monitoring Service component installer.
        /// </summary>
        /// <param name="manager">Reference to an instance of the Component Manager class that
        ///                       handles installer animation control changes in response to changes in
        ///                       component installation status.</param>
        public MonitoringServiceComponent(InstallationManager manager)
                : base(manager)
        {
        }

        /// <summary>
        /// Relative weights used to apportion progress; they are only meaningful compared with the
        /// other components' costs.
        /// </summary>
        public override double InstallCost
        {
            get { return 3.6705; }
        }

        public override double ConfigureCost
        {
            get { return 2.01206666666667; }
        }

        public override double UninstallCost
        {
            get { return 1.7257; }
        }

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentMonitoringService;
            }
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // The SDK package is listed as a dependency, so it is resolved through the manager
            // before this service is installed.
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
        }

        /// <summary>
        /// When different than null, this function returns a string
        /// representing the path where the configuration data for
        /// this component is saved in the registry.
        /// </summary>
        /// <returns></returns>
        public override string RegistryConfigurationPath()
        {
            // Relative registry path under which this service's configuration is kept.
            return @"Monitor\Service";
        }

        /// <summary>
        /// The service is stopped before an upgrade so its files are not held open while the
        /// package replaces them.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroMonitor");
        }
    }
}
