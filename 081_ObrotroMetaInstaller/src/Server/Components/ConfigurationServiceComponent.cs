/*
 * Describes the configuration service package to the ServerMsiComponent base: upgrade codes, MSI
 * paths, costs, display name and registry subpath. It depends on ConfigurationServiceSDKComponent
 * and stops its Windows service before an upgrade. On a fresh install it extends the base
 * configuration command line with a controller product version built from the media's major and
 * minor numbers.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ConfigurationServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{6E3EE0F4-33B0-8D64-DADF-364428FD8637}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{A2596951-5918-8BBD-7587-FC75E5E9AC7F}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Configuration_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Configuration_Service_x64.msi";
            }
        }

        public ConfigurationServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 2.2556624999999999;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9050999999999998;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.21006;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentConfigurationService;
            }
        }

        protected override void InitializeDependencies()
        {
            // The SDK component is the only dependency, fetched from the Manager by type.
            this.Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return @"Configuration\Service";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            // This is read before the mode check, so the media version is fetched even when
            // nothing gets appended.
            var mediaVersion = MetaInstallerComponent.GetMediaVersion(false);

            string baseParameters = base.CalculateConfigCommandLineParams();

            // Only Install mode adds the version; any other mode returns the base parameters
            // unchanged.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                // The leading space separates this switch from the base parameters. For example, a
                // media version with Major 3 and Minor 2 appends " /CONTROLLERPRODUCTVERSION 3.2",
                // and any build or revision parts are dropped.
                baseParameters += " /CONTROLLERPRODUCTVERSION " + mediaVersion.Major + "." + mediaVersion.Minor;
            }

            return baseParameters;
        }

        public override void PrepareUpgrade()
        {
            // Stopping the service is the only step taken before an upgrade.
            CoreUtilities.StopService("ObrotroConfigurationService");
        }
    }
}
