/*
 * Declares the PowerShell snap-in package of the AD identity service as an MSI component. It does
 * so by supplying the values the base class consumes: per-architecture upgrade codes and package
 * paths, older upgrade codes to remove during install, fixed phase costs and a name from
 * resources. It has no dependencies of its own and skips the incompatible-product check. It also
 * adds an operating-system condition on top of the base installability rule.
 */
using System.Collections.ObjectModel;

using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ADIdentityServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{608F7F16-D956-476A-906B-F136F535BF85}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{879E5F22-7012-477D-A014-ACB1C991727A}"; }
        }

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // The code to remove is chosen by architecture: a non-x64 machine gets the first
                // code and an x64 machine gets the second. A fresh collection is built on every
                // read.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string>()
                                {
                                    "{B241FE51-40E3-9173-DA34-13FFC0479118}"
                                };
                }
                return new Collection<string>()
                            {
                                "{A1592B27-754A-78F9-6106-0DFB09704E77}"
                            };
            }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\ADIdentity_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\ADIdentity_PowerShellSnapIn_x64.msi"; }
        }

        public ADIdentityServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 0.88398750; } }
        public override double ConfigureCost { get { return 0.001375; } }
        public override double UninstallCost { get { return 0.4806800; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentADIdentityServiceSDK; }
        }

        protected override void InitializeDependencies()
        { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check runs first and short-circuits, so the server-or-supported-workstation
            // test applies only when the base class already allows installation.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
