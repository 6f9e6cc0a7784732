/*
 * Defines a VDA component installed from per-architecture MSI packages, with a display name from
 * resources and fixed cost weights. The VdaMsiComponent base handles the MSI work. Before an
 * upgrade it stops the ObrotroCseEngine service. Its prerequisites are the Visual C++ runtime
 * components, resolved through the InstallationManager.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class CseComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{391602DB-1878-4079-AC7E-DE5F48AD7982}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{0DB1DA64-30A0-470E-AE0C-CC496476926C}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\ObrotroCse_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\ObrotroCse_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentCse; }
        }

        public override double InstallCost
        {
            get { return 5.43793333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.0052; }
        }

        public override double UninstallCost
        {
            get { return 14.17232; }
        }
		
		public CseComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Only this one service is stopped before the upgrade, and nothing here restarts it.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroCseEngine");
        }

        /// <summary>
        /// No .NET component is listed. On 64-bit systems the 32-bit runtime is added alongside the
        /// native one, and on 32-bit systems only the single runtime is added.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
        }

        protected override bool UseInstallDir
        {
            get { return true; }
        }
    }
}
