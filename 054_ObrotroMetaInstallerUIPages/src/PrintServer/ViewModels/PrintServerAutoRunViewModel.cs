namespace Obrotro.MetaInstaller.UI.Pages.PrintServer.ViewModels
{
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

    public class PrintServerAutoRunViewModel : AutoRunViewModel
    {
        /// <summary>
        /// Initializes a new instance of the PrintServerAutoRunViewModel.
        /// </summary>
        /// <param name="mainWindowViewModel">Main WindowViewModel</param>
        public PrintServerAutoRunViewModel(PrintServerMainWindowViewModel mainWindowViewModel)
            : base()
        {
            this.MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }

        /// <summary>
        /// Launches the meta installer UI
        /// </summary>
        public override void LaunchPrintServerInstallation()
        {
            ShowMetaInstaller();
        }
    }
}
