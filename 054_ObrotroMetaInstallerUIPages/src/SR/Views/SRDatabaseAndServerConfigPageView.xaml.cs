/*
 * Code-behind for the view that the DataTemplated attribute ties to
 * SRDatabaseAndServerConfigPageViewModel. It limits the database name box, checks pasted, typed
 * and key input through static validators on that view model, and scrolls to the end whenever the
 * content height changes. With a screen reader enabled, each of the three error messages takes
 * focus when it becomes visible, so the message is read out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Pages.SR.ViewModels;
using Obrotro.Console.CommonControls.Text;

namespace Obrotro.MetaInstaller.UI.Pages.SR.Views
{
    /// <summary>
    /// Interaction logic for SRDatabaseAndServerConfigPageView.xaml
    /// </summary>
    [DataTemplated(typeof (SRDatabaseAndServerConfigPageViewModel))]
    public partial class SRDatabaseAndServerConfigPageView : UserControl
    {
        private double _scrollViewerHeight;

        public SRDatabaseAndServerConfigPageView()
        {
            InitializeComponent();
            
            _scrollViewerHeight = 0;
            
            // Typing in the database name box stops at 123 characters.
            DatabaseNameTextBox.MaxLength = 123;

            // Pasting does not raise text-composition input, so a separate pasting handler is
            // attached here in code to route pasted data through the same view-model validation.
            DataObject.AddPastingHandler(DatabaseNameTextBox, DatabaseNameTextBoxPasteValidate);

            // One focus handler is wired per error message, so whichever message appears is the
            // one focused. If several show at once, the last to change visibility keeps focus.
            if (ScreenReader.Enabled)
            {
                InstanceErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool) args.NewValue)
                    {
                        InstanceErrorMessage.Focus();
                    }
                };
                DatabaseNameErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool) args.NewValue)
                    {
                        DatabaseNameErrorMessage.Focus();
                    }
                };
                ServerAddressErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool) args.NewValue)
                    {
                        ServerAddressErrorMessage.Focus();
                    }
                };
            }
        }

        private void SRDatabaseViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Scrolling only on a height change keeps manual scrolling intact; a layout that grows
            // from 80 to 200 moves once to the end.
            if (_scrollViewerHeight != SRDatabaseViewer.ScrollableHeight)
            {
                _scrollViewerHeight = SRDatabaseViewer.ScrollableHeight;
                SRDatabaseViewer.ScrollToEnd();
            }
        }

        /// <summary>
        /// All three validators forward to static methods on the view model, so the same rules also
        /// serve the logging page view.
        /// </summary>
        public void DatabaseNameTextBoxTextValidate(object sender, TextCompositionEventArgs e)
        {
            SRDatabaseAndServerConfigPageViewModel.DatabaseNameTextBoxTextValidate(sender, e);
        }

        public void DatabaseNameTextBoxKeyValidate(object sender, KeyEventArgs e)
        {
            SRDatabaseAndServerConfigPageViewModel.DatabaseNameTextBoxKeyValidate(sender, e);
        }

        public void DatabaseNameTextBoxPasteValidate(object sender, DataObjectPastingEventArgs e)
        {
            SRDatabaseAndServerConfigPageViewModel.DatabaseNameTextBoxPasteValidate(sender, e);
        }
    }
}
