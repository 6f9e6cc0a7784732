/*
 * Sets where keyboard focus goes on the summary page when the main window loses it, and refreshes
 * the controller address list whenever the control receives focus.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    [DataTemplated(typeof(SummaryPageViewModel))]
    public partial class SummaryPageView
    {
        #region Constructor

        public SummaryPageView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        #endregion

        #region Methods

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var vm = DataContext as SummaryPageViewModel;
            if (vm != null)
            {
                vm.OnMainWindowsLostKeyboardFocus += (o, args) =>
                {
                    // Install and uninstall modes focus the installation state text even when a
                    // reboot is needed. Other modes focus the reboot text when RebootNeeded is
                    // set, and the scroll view otherwise.
                    if (vm.InstallMode == InstallMode.Install || vm.InstallMode == InstallMode.Uninstall)
                    {
                        InstallationStateText.Focus();
                    }
                    else if (vm.RebootNeeded)
                    {
                        RebootText.Focus();
                    }
                    else
                    {
                        SummaryScrollView.Focus();
                    }
                };
            }
        }
        #endregion

        private void UserControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // Items.Refresh rebuilds the list's view from its current source.
            ControllerAddressItems.Items.Refresh();
        }
    }
}
