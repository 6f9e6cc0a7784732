/*
 * A shared MSI component with separate 32-bit and 64-bit packages. It has a cost of 1 for install,
 * configure and uninstall, and requires DotNet471Component.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Components
{
    internal sealed class CDFComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{C74592E1-2996-43EA-B0A9-A912C21DF9D1}"; }
        }

        /// <summary>
        /// Returns the same upgrade code as UpgradeCode32, so both architectures are tracked under
        /// one code.
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{C74592E1-2996-43EA-B0A9-A912C21DF9D1}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\cdf_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\cdf_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentCDF; }
        }

        public override double InstallCost { get { return 1; } }
        public override double ConfigureCost { get { return 1; } }
        public override double UninstallCost { get { return 1; } }

        public override bool IsShared
        {
            get { return true; }
        }

        public CDFComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// DotNet471Component is the only dependency, and it is fetched from the manager rather
        /// than created here.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }
    }
}
