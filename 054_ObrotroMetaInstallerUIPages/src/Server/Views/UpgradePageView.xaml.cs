/*
 * Code-behind for the upgrade page. It sets the initial focus when loaded and sets it again
 * whenever the main window loses keyboard focus, as long as the DataContext is an
 * UpgradePageViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(UpgradePageViewModel))]
    public partial class UpgradePageView
    {
        public UpgradePageView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as UpgradePageViewModel;
            if (viewModel == null) return;
            SetFocusOnFirstControl();
            viewModel.OnMainWindowsLostKeyboardFocus += (o, args) => SetFocusOnFirstControl();
        }

        private void SetFocusOnFirstControl()
        {
            // With a screen reader active, focus goes to the page subtitle group box; otherwise it
            // goes to the ready-to-continue checkbox.
            if (ApiUtilities.ScreenReaderIsActive)
            {
                PageSubTitleGroupBox.Focus();
            }
            else
            {
                ReadyToContinueCheckBox.Focus();
            }
        }
    }
}
