/*
 * Describes the delegated admin PowerShell snap-in package to the MsiComponent base, with
 * per-bitness upgrade codes and MSI paths, constant costs and a display name. Both
 * DelegatedAdminServiceComponent and ManagementConsoleComponent list it as a dependency. It has
 * none of its own, skips the incompatible-product check and installs only on server or supported
 * workstation operating systems.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DelegatedAdminServiceSdkComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{F55AFDBC-3871-40AD-A01C-B13A0E2CA097}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{BEB2E3B0-5D97-4432-AAFB-51AB3B12E707}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\DelegatedAdmin_PowerShellSnapIn_x64.msi";
            }
        }

        public DelegatedAdminServiceSdkComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 0.9220333333333333;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.0016333333333333332;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.66118;
            }
        }

        /// <summary>
        /// Returning false makes the base skip the incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentDelegatedAdminServiceSDK;
            }
        }

        /// <summary>
        /// Empty body: no prerequisites are added for this snap-in.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// The base check runs first. The OS flags are evaluated only if it returns true, because
        /// &amp;&amp; short-circuits.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
