/*
 * Base for VDA components built on InstallableComponent. It allows installation only when the base
 * check passes and CoreUtilities reports a VDA desktop or server OS.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public abstract class VdaComponent : InstallableComponent
    {
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsVdaOS || CoreUtilities.IsVdaServerOS);
        }

        protected VdaComponent(InstallationManager manager) : base(manager)
        {
        }
    }
}
