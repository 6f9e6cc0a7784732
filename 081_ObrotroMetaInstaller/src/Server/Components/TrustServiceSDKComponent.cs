/*
 * Declares the trust service PowerShell snap-in package as an MSI component. The trust service
 * depends on it, and the high-level PowerShell SDK adds it for all but one application type. It
 * supplies upgrade codes, x86 and x64 paths, fixed costs and a resource name, has no dependencies,
 * and narrows the base installability rule to server or supported workstation operating systems.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class TrustServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{7B2148F8-9609-0C1E-28E5-41C75180F6DE}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{70BB7233-A1A9-5CBB-B0CC-797F2C04C03B}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Trust_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Trust_PowerShellSnapIn_x64.msi"; }
        }

        public TrustServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 1.003; } }
        public override double ConfigureCost { get { return 0.002; } }
        public override double UninstallCost { get { return 0.66118; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentTrustServiceSDK; }
        }

        /// <summary>
        /// Unlike the other snap-in components, this one does not override
        /// ShouldCheckForIncompatibleProducts, so it keeps whatever the base class decides for that
        /// check.
        /// </summary>
        protected override void InitializeDependencies()
        { }

        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
