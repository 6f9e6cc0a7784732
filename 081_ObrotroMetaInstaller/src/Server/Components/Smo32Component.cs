/*
 * Declares the 32-bit shared management objects package as a prerequisite MSI component. It
 * resolves its package through the prerequisite path helper using only the 32-bit path and marks
 * itself a prerequisite. It skips the incompatible-product check and, on fresh installs only,
 * depends on the SqlSysClrTypes32 component.
 */
using System;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class Smo32Component : PrerequisiteMsiComponent
    {
        public Smo32Component(InstallationManager manager) : base(manager)
        { }

        protected override string UpgradeCode32
        {
            get { return "{650ACDA5-F6D9-4E27-A549-1302AE1393DB}"; }
        }

        protected override string UpgradeCode64
        {
            get { return String.Empty; }
        }

        protected override string MsiPath32
        {
            get { return "Support\\SharedManagementObjects\\x86\\SharedManagementObjects.msi"; }
        }

        protected override string MsiPath64
        {
            get { return string.Empty; }
        }

        protected override string MsiPath
        {
            // MsiPath is pinned to the 32-bit relative path and passed through GetPrereqFullPath,
            // so the same x86 package is chosen even on an x64 machine.
            get { return CoreUtilities.GetPrereqFullPath(MsiPath32); }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentSMOObjects32; }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost { get { return 4.77535; } }
        public override double ConfigureCost { get { return 0.001375; } }
        public override double UninstallCost { get { return 0; } }

        protected override void InitializeDependencies()
        {
            // During an upgrade the SqlSysClrTypes32 dependency is not added at all, so only a
            // fresh install pulls it in.
            if (!InstallationEnvironment.Upgrading)
            {
                Dependencies.Add(Manager.GetComponent(typeof(SqlSysClrTypes32Component)));
            }
        }
    }
}
