/*
 * Describes the personal vDisk MSI, with separate upgrade codes and package paths per
 * architecture, but reports that it can never be installed on this machine. It adds no
 * prerequisites and no MSI parameters. It also exposes a static check for whether a separate
 * upgrade code is present at any version.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public class VDiskComponent : VdaMsiComponent
    {
        public VDiskComponent(InstallationManager manager):base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{5B29C7B6-30F3-498F-BE56-BC31FDE3F360}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{9F62F192-E0FB-4615-A686-BD79D40E8970}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\personalvDisk_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\personalvDisk_x64.msi"; }
        }

        public override double InstallCost
        {
            get { return 7.781575; }
        }

        public override double ConfigureCost
        {
            get { return 0.00125; }
        }

        public override double UninstallCost
        {
            get { return 4.58955; }
        }

        public override bool IsOptionalComponent{get { return true; }}

        public override string Name
        {
            get { return Properties.Resources.VDiskComponentName; }
        }

        protected override void InitializeDependencies()
        {
            return;
        }

        /// <summary>
        /// Returns false without calling the base, so the VdaMsiComponent OS check is never
        /// consulted.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // PvD is no longer supported. Vda does not install Pvd.
            return false;
        }
        
        /// <summary>
        /// Empty and does not call base, so no MSI parameters are added for this component.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            
        }

        public static bool OldVersionOfRingCubeFound
        {
            // True when that upgrade code is installed at any version between MsiVersion.Min and
            // MsiVersion.Max.
            get { return Msi.IsUpgradeCodeInstalled("{4A80D587-C1F4-4B5B-874C-398EDA0D0EE7}", MsiVersion.Min, MsiVersion.Max); }
        }
    }
}
