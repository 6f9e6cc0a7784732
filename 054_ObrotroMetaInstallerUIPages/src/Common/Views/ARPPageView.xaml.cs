namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

    /// <summary>
    /// The window of the Add/Remove Programs page; it closes when its view model reports a choice.
    /// </summary>
    public partial class ARPPageView
    {
        public ARPPageView()
        {
            InitializeComponent();
            DataContextChanged += (sender, e) =>
            {
                if (e.NewValue is ARPPageViewModel viewModel)
                {
                    viewModel.Closed += Close;
                }
            };
        }
    }
}
