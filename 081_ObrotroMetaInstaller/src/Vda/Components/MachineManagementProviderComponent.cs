/*
 * Describes the machine management provider MSI to the installer: one upgrade code shared by both
 * architectures, separate x86 and x64 package paths, fixed costs, no prerequisites and
 * installation into the shared install directory. Through the VdaMsiComponent base, installation
 * also requires a VDA desktop or server OS.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class MachineManagementProviderComponent : VdaMsiComponent
    {
        #region Properties

        protected override string UpgradeCode32 { get { return "{FE52D6EF-6372-459D-8575-B84AC98D24B8}"; } }

        protected override string UpgradeCode64 { get { return "{FE52D6EF-6372-459D-8575-B84AC98D24B8}"; } }

        protected override string MsiPath32 { get { return @"Virtual Desktop Components\MachineManagementProvider_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Virtual Desktop Components\MachineManagementProvider_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentMachineManagementProvider; }
        }

        public override double InstallCost { get { return 2.1933125; } }

        public override double ConfigureCost { get { return 0.00075; } }

        public override double UninstallCost { get { return 0.8211; } }


        #endregion

        public MachineManagementProviderComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Left empty, so no prerequisite component is added.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // None
        }

        protected override bool UseInstallDir { get { return true; } }
    }
}
