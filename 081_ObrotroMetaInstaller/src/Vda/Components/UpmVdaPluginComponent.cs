/*
 * Defines an optional VDA plugin component installed from separate 32-bit and 64-bit MSI packages,
 * each with its own upgrade code. It supplies a display name from resources and fixed cost weights
 * for each phase. The VdaMsiComponent base performs the MSI operations. Its only prerequisite is
 * the native Visual C++ runtime component, looked up through the InstallationManager.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpmVdaPluginComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{703DFC76-9A44-44A4-9015-4648181D9EFA}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{E926D230-8DFB-47CA-B61A-D45CC138B023}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\UpmVDAPlugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\UpmVDAPlugin_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentUpmVDAPlugin; }
        }

        public override double InstallCost { get { return 2.68245; } }

        public override double ConfigureCost { get { return 0.0003875; } }

        public override double UninstallCost { get { return 4.072025; } }

        public override bool IsOptionalComponent { get { return true; } }

        public UpmVdaPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// Only the native runtime is listed; no 32-bit runtime is added on x64 and no .NET
        /// component is required.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
        }

    }
}
