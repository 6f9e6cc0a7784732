/*
 * Declares the app library PowerShell snap-in package as an MSI component that the app library
 * service depends on. It returns upgrade codes and x86 and x64 paths for the base class to choose
 * between, along with fixed costs and a resource name. It has no dependencies, skips the
 * incompatible-product check, and requires a server or supported workstation OS in addition to the
 * base condition.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class AppLibraryServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{DDBD7871-919C-8E15-76B1-180B8139F3D7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{FDE2272C-58AE-DADE-51B8-011D51346FD3}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\AppLibrary_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\AppLibrary_PowerShellSnapIn_x64.msi"; }
        }

        public AppLibraryServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 1.02036666666667; } }
        public override double ConfigureCost { get { return 0.00133333333333333; } }
        /// <summary>
        /// The uninstall cost is zero, matching the app library service component.
        /// </summary>
        public override double UninstallCost { get { return 0; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentAppLibraryServiceSDK; }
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
