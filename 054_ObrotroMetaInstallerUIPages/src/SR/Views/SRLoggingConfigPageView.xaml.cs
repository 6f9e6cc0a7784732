/*
 * Code-behind for the view that the DataTemplated attribute ties to SRLoggingConfigPageViewModel.
 * The database name box uses the same 123-character limit as the database page and the same static
 * validators from SRDatabaseAndServerConfigPageViewModel. Only the instance error message takes
 * focus for screen readers, and the viewer scrolls to the end whenever its height changes.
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
    /// Interaction logic for SRLoggingConfigPageView.xaml
    /// </summary>
    [DataTemplated(typeof (SRLoggingConfigPageViewModel))]
    public partial class SRLoggingConfigPageView : UserControl
    {
        private double _scrollViewerHeight;

        public SRLoggingConfigPageView()
        {
            InitializeComponent();

            _scrollViewerHeight = 0;

            DatabaseNameTextBox.MaxLength = 123;

            // Pasted text does not pass through text-composition input, so this handler lets
            // pasted data be validated by the same static rule.
            DataObject.AddPastingHandler(DatabaseNameTextBox, DatabaseNameTextBoxPasteValidate);

            // Focusing the instance error message when it appears lets a screen reader announce
            // it; without a screen reader, focus stays where the user left it.
            if (ScreenReader.Enabled)
            {
                InstanceErrorMessage.IsVisibleChanged += (sender, args) =>
                {
                    if ((bool) args.NewValue)
                    {
                        InstanceErrorMessage.Focus();
                    }
                };
            }
        }

        private void SRLoggingViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Comparing against the stored height means ScrollToEnd runs once per height change
            // rather than on every scroll event, so the user can still scroll up freely.
            if (_scrollViewerHeight != this.SRLoggingViewer.ScrollableHeight)
            {
                _scrollViewerHeight = this.SRLoggingViewer.ScrollableHeight;
                this.SRLoggingViewer.ScrollToEnd();
            }
        }

        /// <summary>
        /// These validators use the database page view model's static rules rather than the logging
        /// view model's, so both pages accept the same database names.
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
