/*
 * Describes the supportability tools as an optional VDA MSI component with separate x86 and x64
 * packages, one upgrade code for both bitnesses, no dependencies and UseInstallDir set to true.
 * XdsComponentGroup adds it or leaves it out along with the other optional components, according
 * to install mode and user choices.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class SupportabilityToolsComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{39B23EA4-5A36-474C-9B6F-1AE6D2119AF2}"; } }
        protected override string UpgradeCode64 { get { return UpgradeCode32; } }
        protected override string MsiPath32 { get { return "Virtual Desktop Components\\SupportabilityTools_x86.msi"; } }
        protected override string MsiPath64 { get { return "Virtual Desktop Components\\SupportabilityTools_x64.msi"; } }

        public override string Name { get { return Properties.Resources.ComponentSupportabilityTools; } }

        public override double InstallCost { get { return 1.239275; } }
        public override double ConfigureCost { get { return -1.0; } }
        public override double UninstallCost { get { return 0.959333333333335; } }

        public override bool IsOptionalComponent { get { return true; } }

        public SupportabilityToolsComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override void InitializeDependencies() { }

        protected override bool UseInstallDir { get { return true; } }
    }
}
