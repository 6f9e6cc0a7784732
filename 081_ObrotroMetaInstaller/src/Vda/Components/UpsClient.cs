/*
 * Describes the UPS client MSI: one upgrade code for both architectures, per-architecture package
 * paths, fixed costs and the VC2017 runtime as a prerequisite. Whether it installs into the shared
 * install directory depends on the situation. Fresh installs always do, while upgrades do so only
 * from certain base product versions.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpsClient : VdaMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{9637E4BB-A2C0-43AF-8E68-1C3FDFF18A58}"; } }

        protected override string UpgradeCode64 { get { return "{9637E4BB-A2C0-43AF-8E68-1C3FDFF18A58}"; } }

        protected override string MsiPath32 { get { return @"Virtual Desktop Components\UpsClient_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Virtual Desktop Components\UpsClient_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentUpsClient; }
        }

        public override double InstallCost { get { return 12.7677; } }

        public override double ConfigureCost { get { return 0.00744; } }

        public override double UninstallCost { get { return 6.7682; } }

        public UpsClient(InstallationManager manager) : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
        }

        protected override bool UseInstallDir
        {
            get
            {
                if (!InstallationEnvironment.Upgrading)
                    return true;

                // Upgrades from a base version at or above Arthur, or at or below Ibiza, use the
                // install directory. Any base version strictly between the two returns false.
                return InstallationEnvironment.BaseProductVersion >= ProductVersion.Arthur || InstallationEnvironment.BaseProductVersion <= ProductVersion.Ibiza;
            }
        }
    }
}
