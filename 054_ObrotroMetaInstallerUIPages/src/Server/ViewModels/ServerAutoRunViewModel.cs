/*
 * Maps each auto-run choice on the server media to a launch action. The constructor gives the
 * shared server main window view model to the AutoRunViewModel base so that its launch helpers can
 * use it.
 */
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.UI.Pages.Common;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    public class ServerAutoRunViewModel : AutoRunViewModel, IAutoRunRequestHandler
    {
        public ServerAutoRunViewModel(ServerMainWindowViewModel mainWindow)
        {
            MetaInstallerMainWindowViewModel = mainWindow;
        }

        public override void LaunchServerInstallation()
        {
            ShowMetaInstaller();
        }

       /// <summary>
       /// The Studio, Director and license server choices each pass a fixed component key to
       /// ShowMetaInstaller, while the server choice passes none.
       /// </summary>
       public override void LaunchObrotroStudioInstallation()
        {
            ShowMetaInstaller("DESKTOPSTUDIO");
        }

        public override void LaunchObrotroDirectorInstallation()
        {
            ShowMetaInstaller("DESKTOPDIRECTOR");
        }

        public override void LaunchObrotroLicenseServerInstallation()
        {
            ShowMetaInstaller("LICENSESERVER");
        }

        /// <summary>
        /// StoreFront alone bypasses ShowMetaInstaller and launches its own installer path.
        /// </summary>
        public override void LaunchObrotroStoreFrontInstallation()
        {
            LaunchAppAndClose(StoreFrontComponent.StoreFrontInstallerPath, null, true);
        }
    }
}
