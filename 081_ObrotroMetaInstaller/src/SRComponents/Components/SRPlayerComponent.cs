/*
 * Describes the session recording player MSI. One x86 package and one upgrade code serve both
 * architectures. MsiPath is overridden to join the layout root directly with that x86 path. The
 * component needs .NET 4.7.1 and installs only on a supported OS that also passes the base checks.
 */
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components
{
    public sealed class SRPlayerComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return @"{A0DECBE8-385A-438E-8620-012C3E4D8FB1}"; }
        }

        protected override string UpgradeCode64
        {
            // Returns the 32-bit code, so upgrade detection uses the same code on both
            // architectures.
            get { return UpgradeCode32; }
        }

        protected override string MsiPath32
        {
            get { return @"x86\Session Recording\SessionRecordingPlayer.msi"; }
        }

        protected override string MsiPath64
        {
            get { return MsiPath32; }
        }

        protected override string MsiPath
        {
            // The relative path already carries the x86 folder. For example, a layout root of D:\
            // gives D:\x86\Session Recording\SessionRecordingPlayer.msi.
            get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath32); }
        }

        public override string Name
        {
            get { return Resources.ComponentSRPlayer; }
        }

        public override double InstallCost
        {
            get { return 3.6774; }
        }

        public override double ConfigureCost
        {
            get { return 0.001; }
        }

        public override double UninstallCost
        {
            get { return 2.0804; }
        }

        public SRPlayerComponent(InstallationManager manager)
            : base(manager)
        { }
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }

        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && InstallationEnvironment.IsSupportedOS;
        }
    }
}
