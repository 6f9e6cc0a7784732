/*
 * Describes the licensing admin PowerShell snap-in package to the MsiComponent base. It supplies
 * MSI paths under the Licensing folder, per-bitness upgrade codes, constant costs and a display
 * name. It has no dependencies, skips the incompatible-product check and installs only on server
 * or supported workstation operating systems.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class LicensingAdminPowerShellSnapIn : MsiComponent
    {
        public LicensingAdminPowerShellSnapIn(InstallationManager manager) : base(manager)
        {
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Licensing\LicensingAdmin_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Licensing\LicensingAdmin_PowerShellSnapIn_x64.msi";
            }
        }

        protected override string UpgradeCode32
        {
            get
            {
                return "{5C3B8EF9-B35A-456B-8FC7-06E9ED199699}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{6BDBA44C-4068-454A-BA56-91FF7BBF4089}";
            }
        }

        public override string Name
        {
            // The display name comes from the ComponentLicenseConfigServiceSDK resource, whose key
            // does not match the class name.
            get { return Properties.Resources.ComponentLicenseConfigServiceSDK; }
        }

        public override double InstallCost
        {
            get { return 2.5133666666666668; }
        }

        public override double ConfigureCost
        {
            get { return 0.0013333333333333333; }
        }

        public override double UninstallCost
        {
            get { return 0.60078; }
        }

        protected override void InitializeDependencies()
        {
            // Returns immediately, so Dependencies stays empty.
            return;
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            // Returning false makes the base skip the incompatible-product check for this package.
            get { return false; }
        }

        /// <summary>
        /// Both conditions must hold. &amp;&amp; short-circuits, so a false base result skips the
        /// OS checks.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
