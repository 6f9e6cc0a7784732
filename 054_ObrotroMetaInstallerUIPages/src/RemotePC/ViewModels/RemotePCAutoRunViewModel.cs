/*
 * Auto-run view model for RemotePC; the constructor stores the given RemotePC main window view
 * model in the inherited MetaInstallerMainWindowViewModel property.
 */
namespace Obrotro.MetaInstaller.UI.Pages.RemotePC.ViewModels
{
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

    public class RemotePCAutoRunViewModel : AutoRunViewModel
    {
        public RemotePCAutoRunViewModel(RemotePCMainWindowViewModel mainWindowViewModel)
            : base()
        {
            this.MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }
    }
}
