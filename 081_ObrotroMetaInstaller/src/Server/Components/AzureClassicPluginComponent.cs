/*
 * Declares the Azure classic provisioning plugin as a public server MSI component: two upgrade
 * codes, x86 and x64 package paths, fixed phase costs and a name from resources. It declares no
 * dependencies and overrides no installability or upgrade behaviour, so those come entirely from
 * the server MSI base class.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class AzureClassicPluginComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{5e9897f0-aa15-4633-a992-637faa8c9548}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{95bfc9de-cf37-4323-b6fa-ffed0617412a}"; }
        }

        protected override string MsiPath32
        {
            // Both paths sit in the same controller package folder and differ only in the
            // architecture suffix.
            get { return "Obrotro Desktop Delivery Controller\\Azure_Provisioning_Plugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Azure_Provisioning_Plugin_x64.msi"; }
        }

        public AzureClassicPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 2.08303333333333; } }
        public override double ConfigureCost { get { return 0.00166666666666667; } }
        public override double UninstallCost { get { return 0.22498; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.AzureProvisioningPlugin; }
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
