/*
 * Defines an internal VDA plugin component backed by separate 32-bit and 64-bit MSI packages and
 * upgrade codes. It supplies a display name from resources and fixed cost weights for each phase,
 * and the VdaMsiComponent base does the MSI work with these values. Its only prerequisite is the
 * .NET component, which it looks up through the InstallationManager.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class AppDiskPluginVdaComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{D7C923E4-A418-4C27-85E7-B7E97F9655FC}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{685A0B31-C77B-4641-84FE-E58A8165F317}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\AppDiskVdaPlugin_x86.msi"; }
        }
            
        protected override string MsiPath64
        {            
            get { return @"Virtual Desktop Components\AppDiskVdaPlugin_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentAppDiskPluginVdaPlugin; }
        }

        public override double InstallCost
        {
            get { return 1.239275;}
        }

        public override double ConfigureCost
        {
            get { return 0.000375; }
        }

        public override double UninstallCost
        {
            get { return 0.959333333333335; }
        }

        public AppDiskPluginVdaComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Unlike the APPv and Broker Agent components, no Visual C++ runtime is listed, so only
        /// .NET must be present before this package, whatever the architecture.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }
    }
}
