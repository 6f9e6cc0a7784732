/*
 * Declares the Google Cloud Platform provisioning plugin as a public server MSI component. A
 * single installer file serves both architectures, each with its own upgrade code. Costs are
 * fixed, the name comes from resources, and no dependencies or further overrides are declared.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class GoogleCloudPlatformPlugin : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{6bdd5017-ae4e-42be-b0b9-510df5f9e611}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{736F5F63-BA23-438F-8AE7-6D14234B4D8B}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\Obrotro.Provisioning.Gcp.Installer.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\Obrotro.Provisioning.Gcp.Installer.msi"; }
        }

        public GoogleCloudPlatformPlugin(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// All three costs match the Azure classic plugin component exactly.
        /// </summary>
        public override double InstallCost { get { return 2.08303333333333; } }
        public override double ConfigureCost { get { return 0.00166666666666667; } }
        public override double UninstallCost { get { return 0.22498; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.GoogleCloudPlatformPlugin; }
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
