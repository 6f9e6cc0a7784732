/*
 * Declares the cloud identity PowerShell snap-in package as an MSI component with fixed costs and
 * a resource name. It has no dependencies and skips the incompatible-product check. It only
 * installs where the base rule passes and the OS is a server or supported workstation edition.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class CloudIdentitySnapInComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{F32C4C6E-8220-463B-83B9-CC00104D1DB2}"; }
        }

        protected override string UpgradeCode64
        {
            // The 64-bit upgrade code is the same value as the 32-bit one, so both architectures
            // share one upgrade code while still installing different package files.
            get { return "{F32C4C6E-8220-463B-83B9-CC00104D1DB2}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Identity_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Identity_PowerShellSnapIn_x64.msi"; }
        }

        public CloudIdentitySnapInComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 0.7877600; } }
        public override double ConfigureCost { get { return 0.0012000; } }
        public override double UninstallCost { get { return 0.4806800; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentCloudIdentitySnapIn; }
        }

        protected override void InitializeDependencies()
        { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
