/*
 * When the view loads with a FirewallPageViewModel as its data context, it subscribes to that
 * model's lost-keyboard-focus notice, so focus goes back to the print button each time the main
 * window loses keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    /// <summary>
    /// Interaction logic for FirewallPageView.xaml
    /// </summary>
    [DataTemplated(typeof(FirewallPageViewModel))]
    public partial class FirewallPageView
    {
        public FirewallPageView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (this.DataContext is FirewallPageViewModel vm)
            {
                vm.OnMainWindowsLostKeyboardFocus += (o, args) =>
                {
                    FirewallPrintButton.Focus();
                };
            }
        }
    }
}
