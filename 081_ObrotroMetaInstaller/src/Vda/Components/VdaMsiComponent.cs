/*
 * Base for MSI-packaged VDA components. CanInstallOnThisMachine is true only when the MsiComponent
 * check passes and CoreUtilities reports a VDA desktop or server OS.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public abstract class VdaMsiComponent: MsiComponent
    {
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsVdaOS || CoreUtilities.IsVdaServerOS);
        }

        protected VdaMsiComponent(InstallationManager manager) : base(manager)
        {
        }
    }
}
