/*
 * Connector version of the autorun view model: it stores the connector main window view model in
 * the inherited property, and launching connector installation only shows the meta-installer.
 */
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
{
    public class ConnectorAutoRunViewModel : AutoRunViewModel
    {
        public ConnectorAutoRunViewModel(ConnectorMainWindowViewModel mainWindowViewModel)
        {
            MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }

        public override void LaunchConnectorInstallation()
        {
            ShowMetaInstaller();
        }
    }
}
