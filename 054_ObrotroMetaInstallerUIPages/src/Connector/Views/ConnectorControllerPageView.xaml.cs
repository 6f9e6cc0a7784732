/*
 * Code-behind for the controller address page. It caps address text at 255 characters, keeps the
 * address list scrolled to the bottom as it grows, and returns keyboard focus to the address box.
 * Keystrokes are filtered by the static input check shared with the server controller page, and
 * when a screen reader is on, the error message takes focus as soon as it becomes visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.Views
{
    [DataTemplated(typeof(ConnectorControllerPageViewModel))]
    public partial class ConnectorControllerPageView : UserControl
    {
        /// <summary>
        /// Last seen scrollable height; it starts at 0, so the first non-zero height triggers a
        /// scroll to the end.
        /// </summary>
        private double _scrollViewerHeight;

        public ConnectorControllerPageView()
        {
            InitializeComponent();
            _scrollViewerHeight = 0;

            // setting the max length for address text
            AddressTextBox.MaxLength = 255;

            if (ScreenReader.Enabled)
            {
                ErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool)args.NewValue)
                    {
                        ErrorMessage.Focus();
                    }
                };
            }
        }

        private void DDCViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolls only when the scrollable height changes, such as after an address is added;
            // ordinary user scrolling keeps its position.
            if (_scrollViewerHeight != DDCViewer.ScrollableHeight)
            {
                _scrollViewerHeight = DDCViewer.ScrollableHeight;
                DDCViewer.ScrollToEnd();
            }

            // The visible address box regains focus on every scroll change.
            if (AddressTextBox.Visibility == Visibility.Visible)
            {
                AddressTextBox.Focus();
            }
        }
        private void AddressTextBoxInputValidate(object sender, TextCompositionEventArgs e)
        {
            ServerControllerPageViewModel.AddressTextBoxInputValidate(sender, e);
        }
    }
}
