/*
 * Defines an optional VDA component that is installed from two MSI packages, one per architecture,
 * each with its own upgrade code. The VdaMsiComponent base does the install, upgrade and removal
 * work using these overrides. The component also supplies a display name from resources and fixed
 * cost weights for the install, configure and uninstall phases. When InitializeDependencies runs,
 * it asks the InstallationManager for the shared .NET and Visual C++ runtime components.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Component for Microsoft Application Virtualization (App-V).
    /// </summary>
    public sealed class APPvComponent : VdaMsiComponent
    {
        
        protected override string UpgradeCode32
        {
            get { return "{42D9EA90-8C65-46FE-9B4B-026B92DF73EB}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{B94E0866-8FB0-4AAB-A92F-F561406A5DDA}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\PzAppV_VDA_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\PzAppV_VDA_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentAPPv; }
        }

        public override double InstallCost
        {
            get { return 3.25; }
        }

        public override double ConfigureCost
        {
            get { return 0.00186666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.95332; }
        }

        public override bool IsOptionalComponent { get { return true; } }

        public APPvComponent(InstallationManager manager) : base(manager) { }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof (DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof (VC2017RuntimeComponent)));
            // On a 64-bit machine the 32-bit runtime is required as well as the native one. On a
            // 32-bit machine only the single runtime component is added.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
        }
    }
}
