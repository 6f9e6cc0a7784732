namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    using System.Windows;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

    /// <summary>
    /// The autorun chooser's window; its content is the chooser's view model, shown through the data templates. It
    /// shows while the view model is Visible, as the wizard's MainWindow does.
    /// </summary>
    public class AutorunWindow : Window
    {
        public AutorunWindow(AutoRunWindowViewModel viewModel)
        {
            DataContext = viewModel;
            Content = viewModel;
            SetBinding(VisibilityProperty, "Visible");
        }
    }
}
