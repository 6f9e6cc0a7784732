/*
 * Declares the 64-bit shared management objects package as a prerequisite MSI component, which the
 * high-level PowerShell SDK adds only on x64 machines. Its package path is fixed to the 64-bit
 * entry and passed through the prerequisite path helper. It skips the incompatible-product check
 * and depends on the 64-bit SqlSysClrTypes component except during an upgrade.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class Smo64Component : PrerequisiteMsiComponent
    {
        public Smo64Component(InstallationManager manager) : base(manager)
        { }

        protected override string UpgradeCode32
        {
            get { return string.Empty; }
        }

        protected override string UpgradeCode64
        {
            get { return "{00FD3E33-A5FA-47D5-882C-4C6D18DCD662}"; }
        }

        protected override string MsiPath32
        {
            get { return string.Empty; }
        }

        protected override string MsiPath64
        {
            get { return "Support\\SharedManagementObjects\\x64\\SharedManagementObjects.msi"; }
        }

        protected override string MsiPath
        {
            // Overriding MsiPath this way always selects the x64 relative path instead of leaving
            // the choice to the machine's architecture.
            get { return CoreUtilities.GetPrereqFullPath(MsiPath64); }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.Resources.ComponentSMOObjects64; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost { get { return 4.23635; } }
        public override double ConfigureCost { get { return 0.00128571428571429; } }
        public override double UninstallCost { get { return 1.15677; } }

        protected override void InitializeDependencies()
        {
            // When upgrading, the SqlSysClrTypes64 prerequisite is left out of the dependency
            // list.
            if (!InstallationEnvironment.Upgrading)
            {
                Dependencies.Add(Manager.GetComponent(typeof(SqlSysClrTypes64Component)));
            }
        }
    }
}
