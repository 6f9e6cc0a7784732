/*
 * Describes the profile management MSI: one upgrade code for both architectures, x86 and x64
 * package paths, a localized name, fixed costs and VC2017RuntimeComponent as its single
 * prerequisite. It is marked optional, and the VdaMsiComponent base limits it to VDA desktop or
 * server operating systems.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpmComponent : VdaMsiComponent
    {
        #region Properties

        protected override string UpgradeCode32 { get { return "{DA464100-2415-471F-A52E-6342AE9D9CDC}"; } }

        protected override string UpgradeCode64 { get { return "{DA464100-2415-471F-A52E-6342AE9D9CDC}"; } }

        protected override string MsiPath32 { get { return @"ProfileManagement\profilemgt_x86.msi"; } }

        protected override string MsiPath64 { get { return @"ProfileManagement\profilemgt_x64.msi"; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentUpm; }
        }

        public override double InstallCost { get { return 3.9247; } }

        public override double ConfigureCost { get { return 0.00166666666666667; } }

        public override double UninstallCost { get { return 8.06818; } }

        public override bool IsOptionalComponent { get { return true; } }

        #endregion

        public UpmComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Only VC2017RuntimeComponent is added. Unlike IcaWS, no 32-bit runtime is added on x64.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
        }
    }
}
