/*
 * Code-behind for the server controller page that keeps keyboard focus on the right address input.
 * Once the page is loaded with a ServerControllerPageViewModel as its DataContext, it focuses the
 * first control. It focuses it again on page activation, when the main window loses keyboard
 * focus, and after an address test completes. It also scrolls the viewer to the end when its
 * content grows and forwards text-input validation to the view model's static validator.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Server.Views
{
    [DataTemplated(typeof(ServerControllerPageViewModel))]
    public partial class ServerControllerPageView
    {
        private double _scrollViewerHeight;
        public ServerControllerPageView()
        {
            InitializeComponent();
            _scrollViewerHeight = 0;
            AddressTextBox.MaxLength = 255;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as ServerControllerPageViewModel;
            // Without the expected view model nothing is wired up, so this page then has no focus
            // handling.
            if (viewModel == null) return;
            SetFocusOnFirstControl();
            viewModel.OnPageActivate += SetFocusOnFirstControl;
            viewModel.OnMainWindowsLostKeyboardFocus += (o, args) => SetFocusOnFirstControl();
            viewModel.OnTestCompleted += OnTestCompleted;
        }

        private void OnTestCompleted(AddressViewModel addressViewModel)
        {
            var viewModel = DataContext as ServerControllerPageViewModel;
            if (viewModel == null) return;
            if (addressViewModel == null) return;
            // The current address is edited in the page's own AddressTextBox. Any other tested
            // address is an item of the registry list, so its generated container is looked up and
            // the text box in its AddressView is focused. If that container has not been
            // generated, the null-conditional chain leaves focus unchanged.
            if (viewModel.CurrentRegistryBasedAddress == addressViewModel)
            {
                AddressTextBox.Focus();
                return;
            }
            var container = RegistryBasedAddressesItemsConrol.ItemContainerGenerator?.ContainerFromItem(addressViewModel);
            var addressView = container?.FindVisualChild<AddressView>();
            addressView?.AddressTextBox.Focus();
        }

        private void SetFocusOnFirstControl()
        {
            var viewModel = DataContext as ServerControllerPageViewModel;
            if (viewModel == null) return;
            // An Index of 0 means the current address is the first entry, so the page's own text
            // box comes first. Otherwise focus goes to the first registry-based item's
            // AddressView, and nothing happens if the list is null or empty.
            if (viewModel.CurrentRegistryBasedAddress.Index == 0)
            {
                AddressTextBox.Focus();
                return;
            }
            var firstAddress = viewModel.RegistryBasedAddresses?.FirstOrDefault();
            if (firstAddress == null) return;
            var container = RegistryBasedAddressesItemsConrol.ItemContainerGenerator?.ContainerFromItem(firstAddress);
            var addressView = container?.FindVisualChild<AddressView>();
            addressView?.SetFocusOnFirstControl();
        }

        private void DDCViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Comparing against the last recorded ScrollableHeight makes the viewer scroll to the
            // end only when the content height changes, not on every scroll. After that, the
            // address box is refocused while it is visible and no screen reader is active.
            if (_scrollViewerHeight != DDCViewer.ScrollableHeight)
            {
                _scrollViewerHeight = DDCViewer.ScrollableHeight;
                DDCViewer.ScrollToEnd();
            }

            if (AddressTextBox.Visibility == Visibility.Visible && !ApiUtilities.ScreenReaderIsActive)
            {
                AddressTextBox.Focus();
            }
        }

        public void AddressTextBoxInputValidate(object sender, TextCompositionEventArgs e)
        {
            ServerControllerPageViewModel.AddressTextBoxInputValidate(sender, e);
        }
    }
}
