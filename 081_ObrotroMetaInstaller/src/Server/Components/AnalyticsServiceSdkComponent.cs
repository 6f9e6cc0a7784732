/*
 * Declares the analytics PowerShell snap-in package as a plain MSI component, which the analytics
 * service component pulls in as a dependency. It supplies upgrade codes, x86 and x64 package
 * paths, fixed phase costs and a resource name, and it requires nothing else. It turns off the
 * incompatible-product check and restricts installation to machines the base allows that also run
 * a server or supported workstation OS.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class AnalyticsServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{EE57CC27-5016-26C7-8FB3-28D6985DF9E5}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{670F89E6-CFFD-4A7F-0A08-44945EFD896D}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Analytics_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Analytics_PowerShellSnapIn_x64.msi"; }
        }

        public AnalyticsServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.9887375; }
        }

        public override double ConfigureCost
        {
            get { return 0.0009875; }
        }

        public override double UninstallCost
        {
            get { return 0.59696; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentAnalyticsServiceSDK; }
        }

        protected override void InitializeDependencies()
        { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Because of short-circuit order, the OS properties are only read when the base check
            // passes.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
