/*
 * Describes the orchestration service package to the ServerMsiComponent base. It supplies
 * per-bitness upgrade codes and MSI paths, constant costs, a display name and a registry subpath.
 * It always depends on its SDK component and, under user and feature conditions, on
 * WebStudioComponent. The configuration command line is chosen from the application type and the
 * upgrade state, and the service is stopped before an upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class OrchestrationServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{93B8D389-3F52-4EA0-B2AD-FDDD8A9841E8}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{A351FB4A-F0CF-2888-7608-16FBB3565990}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Orchestration_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Orchestration_Service_x64.msi";
            }
        }
        
        public OrchestrationServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 3.3708000000000005;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9720666666666669;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.16042;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentOrchestrationService;
            }
        }

        protected override void InitializeDependencies()
        {
            this.Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            // WebStudioComponent is added only when the user chose to install it and, in addition,
            // either the application type is RalveVanCloud or the WebStudio feature is enabled.
            if (InstallationEnvironment.UserPrefs.InstallWebStudio
                && (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud
                    || EnabledFeatures.WebStudio))
            {
                this.Dependencies.Add(Manager.GetComponent(typeof(WebStudioComponent)));
            }
        }

        protected override bool CallPipcDuringUpgrade
        {
            // Returning true opts this component in to the base's Pipc step during upgrades.
            get { return true; }
        }

        public override string RegistryConfigurationPath()
        {
            return @"Orchestration\Service";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            // Outside RalveVanCloud, this returns /INSTALL when PerformingUpgrade is false and
            // /UPGRADE when it is true. For RalveVanCloud both branches are skipped, and the base
            // parameters are returned whatever the upgrade state.
            if (!PerformingUpgrade && MetaInstallerApplication.ApplicationType != MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                return "/INSTALL";
            }

            if (MetaInstallerApplication.ApplicationType != MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                // Because && binds tighter than ||, this reads PerformingUpgrade || (Upgrading &&
                // NeedsUpgrading).
                if (PerformingUpgrade || InstallationEnvironment.Upgrading && NeedsUpgrading)
                {
                    return "/UPGRADE";
                }
            }

            return base.CalculateConfigCommandLineParams();
        }

        public override void PrepareUpgrade()
        {
            // Stopping the service is the only step taken before an upgrade.
            CoreUtilities.StopService("ObrotroOrchestration");
        }
    }
}
