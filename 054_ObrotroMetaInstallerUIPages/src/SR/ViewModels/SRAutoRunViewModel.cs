/*
 * Autorun view model tied to an SR main window view model; launching SR installation calls the
 * base ShowMetaInstaller and does nothing else.
 */
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{

    public class SRAutoRunViewModel : AutoRunViewModel
    {
        #region Constructors

        public SRAutoRunViewModel(SRMainWindowViewModel mainWindowViewModel)
        {
            MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }

        #endregion

        public override void LaunchSRInstallation()
        {
            ShowMetaInstaller();
        }
    }
}
