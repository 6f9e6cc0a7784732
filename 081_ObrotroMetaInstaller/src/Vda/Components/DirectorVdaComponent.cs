/*
 * Defines an internal VDA plugin component installed from separate 32-bit and 64-bit MSI packages
 * identified by their own upgrade codes. It provides a display name from resources and fixed cost
 * weights for each phase. The VdaMsiComponent base carries out the MSI operations. Its only
 * prerequisite is the .NET component, looked up through the InstallationManager.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class DirectorVdaComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{3869CFC2-A369-457E-A4A8-1BD47F9A592B}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{2CB0DF32-8046-4E21-8B06-FE2D50BEADB9}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\DirectorVDAplugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\DirectorVDAplugin_x64.msi"; }       
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentDirectorVdaPlugin; }
        }
        
        public override double InstallCost
        {
            get { return 1.23233333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.0104; }
        }

        public override double UninstallCost
        {
            get { return 1.08338333333333; }
        }

        public DirectorVdaComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Only .NET is required; no Visual C++ runtime is added, so the dependency list is the
        /// same on both architectures.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }
    }
}
