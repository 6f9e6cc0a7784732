using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// A 32-bit-only prerequisite: the 64-bit code and path are empty, and MsiPath is pinned to the
    /// x86 package.
    /// </summary>
    internal sealed class SqlSysClrTypes32Component : PrerequisiteMsiComponent
    {
        public SqlSysClrTypes32Component(InstallationManager manager) : base(manager) { }

        protected override string UpgradeCode32
        {
            get { return "{90F584B3-8EF9-4D5E-BAAC-D84F4CB3B10A}"; }
        }

        protected override string UpgradeCode64
        {
            get { return string.Empty; }
        }

        protected override string MsiPath32
        {
            get { return @"Support\SharedManagementObjects\x86\SQLSysClrTypes.msi"; }
        }

        protected override string MsiPath64
        {
            get { return string.Empty; }
        }

        protected override string MsiPath
        {
            // Overriding MsiPath forces the x86 MSI even on x64 machines, where the base class
            // would otherwise choose MsiPath64, which is empty here.
            get { return CoreUtilities.GetPrereqFullPath(MsiPath32); }
        }

        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentSqlSysClrTypes32; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        #region Cost

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 0.96965;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 0.0012375;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 0;
            }
        }
        #endregion
        /// <summary>
        /// Log any dependencies, no dependencies in our case
        /// </summary>
        /// <override>InstallableComponent.InitializeDependencies</override>
        protected override void InitializeDependencies() { }
    }
}
