/*
 * Declares the Azure RM provisioning plugin as a public server MSI component, supplying upgrade
 * codes, per-architecture package paths, fixed costs and a resource name. It has no dependencies
 * and no further overrides, so installation rules and upgrade handling are those of the server MSI
 * base class.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class AzureRMPluginComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{2DF52512-95E9-4D5E-B13B-466CAFA5F1E1}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{89F0964A-B75A-40FB-ABB4-F9730FEE6AA3}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Azure_RM_Plugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Azure_RM_Plugin_x64.msi"; }
        }

        public AzureRMPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// The configure and uninstall costs equal those of the Azure classic plugin; only the
        /// install cost differs.
        /// </summary>
        public override double InstallCost { get { return 1.46576666666667; } }
        public override double ConfigureCost { get { return 0.00166666666666667; } }
        public override double UninstallCost { get { return 0.22498; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.AzureRmPlugin; }
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
