/*
 * Declares an AppV PowerShell snap-in package as a server MSI component. Unlike the other packages
 * here, it is taken from a studio folder rather than the controller folder. It has fixed costs, a
 * resource name and no dependencies.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class AppVComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{0103AB7D-C32E-4BE0-9094-49584DA23A1C}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{647C9477-1376-42ED-A577-9C021C604B84}"; }
        }

        protected override string MsiPath32
        {
            get { return "DesktopStudio\\PzAppV_Studio_PowershellSnapin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return "DesktopStudio\\PzAppV_Studio_PowershellSnapin_x64.msi"; }
        }

        public AppVComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost { get { return 0.4705125; } }
        public override double ConfigureCost { get { return 0.0008750; } }
        public override double UninstallCost { get { return 0; } }

        public override string Name
        {
            get { return Properties.Resources.ComponentAppVSnapIn; }
        }

        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // Unlike the snap-in components, this override never calls the base check. It allows
            // installation on a server, an IsVdaOS machine or a supported workstation, whatever
            // the base class would decide.
            return (CoreUtilities.IsServerOS || CoreUtilities.IsVdaOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
