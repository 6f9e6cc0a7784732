/*
 * Describes browser content redirection as a VDA MSI component with separate x86 and x64 packages,
 * where one upgrade code serves both bitnesses. Its dependencies are the VC2017 runtime component
 * and, on 64-bit systems only, the 32-bit runtime as well.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroBrowserContentRedirectionComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{274CF9BA-65D0-4703-8099-A48DBEA43EFD}"; } }
        protected override string UpgradeCode64 { get { return UpgradeCode32; } }
        protected override string MsiPath32 { get { return "Virtual Desktop Components\\BCR_x86.msi"; } }
        protected override string MsiPath64 { get { return "Virtual Desktop Components\\BCR_x64.msi"; } }

        public override string Name { get { return Properties.Resources.ComponentBrowserContentRedirection; } }

        public override double InstallCost { get { return 3.25; } }
        public override double ConfigureCost { get { return 0.00186666666666667; } }
        public override double UninstallCost { get { return 0.95332; } }

        public ObrotroBrowserContentRedirectionComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));

            // A 32-bit system gets just the one runtime. On x64 both are listed, so the list ends
            // up with one or two entries.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
        }
    }
}
