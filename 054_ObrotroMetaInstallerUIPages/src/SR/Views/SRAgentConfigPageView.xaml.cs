/*
 * Code-behind for the view that the DataTemplated attribute ties to SRAgentConfigPageViewModel.
 * When a screen reader is enabled, focus jumps to the server error message as soon as it becomes
 * visible. The scroll handler keeps the viewer at the bottom whenever its content height changes.
 */
using System.Windows;
using System.Windows.Controls;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.SR.ViewModels;
using Obrotro.Console.CommonControls.Text;

namespace Obrotro.MetaInstaller.UI.Pages.SR.Views
{
    /// <summary>
    /// Interaction logic for SRAgentConfigPageView.xaml
    /// </summary>
    [DataTemplated(typeof (SRAgentConfigPageViewModel))]
    public partial class SRAgentConfigPageView : UserControl
    {
        private double _scrollViewerHeight;

        public SRAgentConfigPageView()
        {
            InitializeComponent();
            
            _scrollViewerHeight = 0;
            
            // The check runs once at construction, so enabling a screen reader later does not
            // attach the focus handler.
            if (ScreenReader.Enabled)
            {
                SRServerErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool) args.NewValue)
                    {
                        SRServerErrorMessage.Focus();
                    }
                };
            }
        }

        private void SRAgentViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling happens only when ScrollableHeight differs from the last value seen.
            // Ordinary user scrolling leaves the height unchanged and is not overridden, while
            // content growing from 0 to 120 triggers a single ScrollToEnd.
            if (_scrollViewerHeight != SRAgentViewer.ScrollableHeight)
            {
                _scrollViewerHeight = SRAgentViewer.ScrollableHeight;
                SRAgentViewer.ScrollToEnd();
            }
        }
    }
}
