/*
 * Describes the orchestration PowerShell snap-in package to the MsiComponent base, with
 * per-bitness upgrade codes and MSI paths, constant costs and a display name. Both
 * OrchestrationServiceComponent and ManagementConsoleComponent list it as a dependency. It
 * declares none of its own, leaves the incompatible-product check at the base default, and
 * installs only on server or supported workstation operating systems.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class OrchestrationServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{53BCFCDD-551B-EC85-6254-31E02606700A}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{49C3EB42-710D-F362-453D-6844CCBD918F}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Orchestration_PowershellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Orchestration_PowershellSnapIn_x64.msi";
            }
        }

        public OrchestrationServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 1.0093666666666667;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.0012666666666666666;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.66118;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentOrchestrationServiceSDK;
            }
        }

        /// <summary>
        /// Empty body: Dependencies stays empty for this snap-in.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// The base result is checked first. The OS flags are evaluated only when it is true,
        /// because &amp;&amp; short-circuits.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
