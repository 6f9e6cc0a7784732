namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

    /// <summary>
    /// The autorun chooser that the VDA wizard goes back to.
    /// </summary>
    public class VdaAutoRunViewModel : AutoRunViewModel
    {
        public VdaAutoRunViewModel(VdaMainWindowViewModel mainWindowViewModel)
            : base()
        {
            this.MetaInstallerMainWindowViewModel = mainWindowViewModel;
        }
    }
}
