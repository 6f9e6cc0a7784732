/*
 * Describes the session recording web player MSI. It has different upgrade codes per architecture
 * but one x64 package, which MsiPath joins to the layout root. Its only dependency is IIS. It adds
 * no MSI properties of its own and installs only on a server OS that also passes the base checks.
 */
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Properties;
using System.IO;

namespace Obrotro.MetaInstaller.SRComponents.Components
{
    public sealed class SRWebPlayerComponent : MsiComponent
    {
        protected override string UpgradeCode64
        {
            get { return @"{45EC5577-5B5F-4006-B856-D4E2A0D5DF3A}"; }
        }

        protected override string UpgradeCode32
        {
            // This 32-bit code differs from UpgradeCode64, while MsiPath32 reuses the x64 path.
            get { return @"{BDB5E732-40FE-48A2-B5BE-A9E5F75E7AD2}"; }
        }

        protected override string MsiPath64
        {
            get { return @"x64\Session Recording\SessionRecordingWebPlayer.msi"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath
        {
            // For example, a layout root of D:\ gives D:\x64\Session
            // Recording\SessionRecordingWebPlayer.msi.
            get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath64); }
        }

        public override string Name
        {
            get { return Resources.ComponentSRWebPlayer; }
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

        public SRWebPlayerComponent(InstallationManager manager)
            : base(manager)
        { }
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Passes msiParams straight to the base without appending anything, so the base alone
            // builds this component's properties.
            base.CalculateMsiParameters(msiParams);
        }

        public override bool CanInstallOnThisMachine()
        {
            return (CoreUtilities.IsServerOS && base.CanInstallOnThisMachine());
        }
    }
}
