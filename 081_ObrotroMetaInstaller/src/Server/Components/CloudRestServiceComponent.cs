/*
 * Declares a cloud REST API service package as a public MSI component, deriving from the plain MSI
 * base rather than the server MSI one. One package file is used on both architectures under two
 * different upgrade codes. Costs are fixed, the name comes from resources, and no dependencies are
 * declared.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class CloudRestServiceComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{C4BE0E2B-4E34-4202-A397-B87EB9FB6742}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{CB7ABB89-456A-4C8F-8B6A-E0108D8E8828}"; }
        }

        protected override string MsiPath32
        {
            get { return "Obrotro Desktop Delivery Controller\\RalveVanRestApiService.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "Obrotro Desktop Delivery Controller\\RalveVanRestApiService.msi"; }
        }

        public CloudRestServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// All three costs equal those of the cloud proxy service component.
        /// </summary>
        public override double InstallCost { get { return 2.7993600; } }
        public override double ConfigureCost { get { return 1.9213200; } }
        public override double UninstallCost { get { return 1.2602600; } }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentCloudRestService; }
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
