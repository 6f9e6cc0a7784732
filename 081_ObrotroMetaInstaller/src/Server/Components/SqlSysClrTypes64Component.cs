/*
 * Declares the 64-bit SqlSysClrTypes package as a prerequisite MSI component, which the 64-bit
 * shared management objects component pulls in on fresh installs. Its package path is fixed to the
 * x64 entry and resolved through the prerequisite path helper. It marks itself a prerequisite,
 * skips the incompatible-product check and needs no other component.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class SqlSysClrTypes64Component : PrerequisiteMsiComponent
    {
        public SqlSysClrTypes64Component(InstallationManager manager) : base(manager)
        { }

        protected override string UpgradeCode32
        {
            get { return string.Empty; }
        }

        protected override string UpgradeCode64
        {
            get { return "{F33D7C5D-99A5-403C-AEA8-BAD7D450DCB5}"; }
        }

        protected override string MsiPath32
        {
            get { return string.Empty; }
        }

        protected override string MsiPath64
        {
            get { return "Support\\SharedManagementObjects\\x64\\SQLSysClrTypes.msi"; }
        }

        protected override string MsiPath
        {
            // The path is fixed to the x64 entry regardless of the machine's architecture.
            get { return CoreUtilities.GetPrereqFullPath(MsiPath64); }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentSqlSysClrTypes64; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost { get { return 1.064975; } }
        public override double ConfigureCost { get { return 0.00125; } }
        public override double UninstallCost { get { return 0.56184; } }

        protected override void InitializeDependencies()
        { }
    }
}
