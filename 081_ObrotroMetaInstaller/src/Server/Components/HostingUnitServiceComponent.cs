using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Class to represent the Hosting Unit Service component installer.
    /// </summary>
    internal sealed class HostingUnitServiceComponent : ServerMsiComponent
    {
        /// <summary>
        /// Fixed 32-bit upgrade code for the hosting service package.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{E4192051-68EF-8B9F-D89F-E50769BCD448}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{4368EFE2-F9F1-232E-898E-8EE1F44579DF}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Host_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Host_Service_x64.msi"; }
        }

        /// <summary>
        /// Constructor for the class representing the Hosting Unit Service component installer.
        /// </summary>
        /// <param name="manager">Reference to an instance of the Component Manager class that
        ///                       handles installer animation control changes in response to changes in
        ///                       component installation status.</param>
        public HostingUnitServiceComponent(InstallationManager manager)
                : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 6.62293333333333; }
        }

        public override double ConfigureCost
        {
            get { return 2.00673333333333; }
        }

        public override double UninstallCost
        {
            get { return 1.4081; }
        }

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentHostingUnitService;
            }
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // Both the SDK and the VC 2017 runtime must be resolved before this service installs.
            Dependencies.Add(Manager.GetComponent(typeof(HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
        }

        /// <summary>
        /// When different than null, this function returns a string
        /// representing the path where the configuration data for
        /// this component is saved in the registry.
        /// </summary>
        /// <returns></returns>
        public override string RegistryConfigurationPath()
        {
            // Relative registry path for this service's configuration.
            return @"Host\Service";
        }

        /// <summary>
        /// The host service is stopped so the upgrade can replace files it would otherwise keep
        /// locked.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroHostService");
        }
    }
}
