/*
 * Autorun view model for the user credential installer. It keeps a reference to the owning main
 * window view model, and launching the user credential installation simply calls the base
 * ShowMetaInstaller.
 */
using System.Windows;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;

namespace Obrotro.MetaInstaller.UI.Pages.UserCredential.ViewModels
{
    public class UserCredentialAutoRunViewModel : AutoRunViewModel
    {
        public UserCredentialAutoRunViewModel(UserCredentialMainWindowViewModel mainWindowViewModel)
        {
            MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }

        public override void LaunchUserCredentialInstallation()
        {
            ShowMetaInstaller();
        }
    }
}
