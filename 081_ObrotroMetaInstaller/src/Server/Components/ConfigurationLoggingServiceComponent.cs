/*
 * Describes the configuration logging service package to the ServerMsiComponent base. It supplies
 * per-bitness upgrade codes and MSI paths, constant cost figures, a localized display name and a
 * relative registry subpath. It depends on ConfigurationLoggingServiceSDKComponent, which the
 * Manager must be able to supply when dependencies are initialized. Before an upgrade it stops its
 * Windows service.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ConfigurationLoggingServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{B1B93C2D-9F07-398F-5680-1F2B1A70853D}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{75EDC166-999B-55E5-9F72-3EA7119E5AC5}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_Service_x64.msi";
            }
        }

        public ConfigurationLoggingServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 3.3818666666666668;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9687333333333332;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.1813;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentConfigurationLoggingService;
            }
        }

        protected override void InitializeDependencies()
        {
            // The SDK component is this service's only dependency. It is looked up by type through
            // the shared Manager rather than constructed here.
            this.Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Relative path with no leading backslash. DMCComponent shows such a path being
            // appended to a Software subkey.
            return @"ConfigurationLogging\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stopping the running service is the whole of this component's upgrade preparation.
            // No other state is touched.
            CoreUtilities.StopService("ObrotroConfigurationLogging");
        }
    }
}
