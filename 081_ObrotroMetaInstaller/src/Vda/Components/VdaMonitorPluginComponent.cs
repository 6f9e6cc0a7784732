/*
 * Describes the VDA monitor plugin MSI, which uses different upgrade codes for x86 and x64, along
 * with per-architecture package paths, a localized name and fixed costs. Its single prerequisite
 * is DotNet471Component, and the VdaMsiComponent base restricts it to VDA desktop or server
 * operating systems. The class is internal to its assembly.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class VdaMonitorPluginComponent : VdaMsiComponent
    {
        #region Properties

        protected override string UpgradeCode32 { get { return "{B4181567-F801-49E0-92D8-156298AEEF27}"; } }

        protected override string UpgradeCode64 { get { return "{BCD85E54-50BE-4C33-84BB-3B28A6D0F198}"; } }

        protected override string MsiPath32 { get { return @"Virtual Desktop Components\VdaMonitorPlugin_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Virtual Desktop Components\VdaMonitorPlugin_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentVdaMonitorPlugin; }
        }

        public override double InstallCost { get { return 2.401075; } }

        public override double ConfigureCost { get { return 0.00075; } }

        public override double UninstallCost { get { return 1.88746; } }

        #endregion

        public VdaMonitorPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.DotNet471Component)));
        }
    }
}
