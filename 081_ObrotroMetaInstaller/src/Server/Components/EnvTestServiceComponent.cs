/*
 * Describes the EnvTest service package to the ServerMsiComponent base. It supplies per-bitness
 * upgrade codes and MSI paths, constant costs, a display name and a relative registry subpath. It
 * depends on EnvTestServiceSDKComponent and stops its Windows service before an upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class EnvTestServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{66EE00B4-D262-0FA5-4F00-4E37355F5FB8}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{481F298C-E223-B858-73FC-3152CD14A35E}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\EnvTest_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\EnvTest_Service_x64.msi";
            }
        }
        public EnvTestServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 2.79443333333333;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9791333333333334;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.1086;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentEnvTestService;
            }
        }

        protected override void InitializeDependencies()
        {
            // The SDK component is the only dependency, fetched from the Manager by type.
            this.Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Relative path with no leading backslash. DMCComponent shows such a path being
            // appended to a Software subkey.
            return @"EnvTest\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stopping the service is the only step taken before an upgrade.
            CoreUtilities.StopService("ObrotroEnvTest");
        }
    }
}
