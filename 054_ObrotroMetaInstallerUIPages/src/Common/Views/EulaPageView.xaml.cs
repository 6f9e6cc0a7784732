/*
 * Runs the licence-agreement page. It loads the agreement's RTF into a viewer, keeps the Accept
 * radio button's screen-reader name in step with whether acceptance is still needed, and maps Page
 * Up/Down, Home, End and arrow keys to scrolling in the viewer. On main-window focus loss it moves
 * focus to the printable-version button. The accessible name is set once in OnLoaded from the view
 * model's Accept value, and after that the Checked and Unchecked handlers wired in the constructor
 * keep it up to date.
 */
using System.Windows.Input;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Common.Converters;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Unity;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    using System.IO;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Documents;

    /// <summary>
    /// Interaction logic for EulaPageView.xaml
    /// </summary>
    [DataTemplated(typeof(EulaPageViewModel))]
    public partial class EulaPageView
    {
        public EulaPageView()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            AcceptButton.Checked +=
                (sender, args) =>
                {
                    AutomationProperties.SetName(AcceptButton,
                        ScreenReaderTextConverter.GetCleanText(PageStrings.EulaPage_Radio_HeardAccept));;
                };

            // The mandatory-option text is added whenever Accept is not chosen.
            AcceptButton.Unchecked +=
                    (sender, args) =>
                    {
                        var automatioName = string.Format(
                            System.Globalization.CultureInfo.CurrentCulture, "{0} {1}",
                            PageStrings.EulaPage_Radio_HeardAccept,
                            PageStrings.EulaPage_Radio_HeardAccept_OptionIsMandetory);

                        AutomationProperties.SetName(AcceptButton,
                            ScreenReaderTextConverter.GetCleanText(automatioName)); ;
                    };

            // Choosing Reject renames the Accept button and not the Reject button, so the Accept
            // button's name reports that accepting is mandatory.
            RejectButton.Checked +=
                (sender, args) =>
                {
                    var automatioName = string.Format(
                            System.Globalization.CultureInfo.CurrentCulture, "{0} {1}",
                            PageStrings.EulaPage_Radio_HeardAccept,
                            PageStrings.EulaPage_Radio_HeardAccept_OptionIsMandetory);

                    AutomationProperties.SetName(AcceptButton,
                        ScreenReaderTextConverter.GetCleanText(automatioName));
                };
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            EulaPageViewModel viewModel = DataContext as EulaPageViewModel;

            if (viewModel != null)
            {
                // Upon main window lost focus, move focus to print button.
                viewModel.OnMainWindowsLostKeyboardFocus +=
                    (o, args) =>
                    {
                        PrintableVersionButton.Focus();
                    };

                // This matches the constructor's handlers for the state the page opens in. Accept
                // true gives the plain label, and false adds the mandatory notice.
                string automatioName = viewModel.Accept
                            ? PageStrings.EulaPage_Radio_HeardAccept
                            : string.Format(
                                System.Globalization.CultureInfo.CurrentCulture, "{0} {1}",
                                PageStrings.EulaPage_Radio_HeardAccept,
                                PageStrings.EulaPage_Radio_HeardAccept_OptionIsMandetory);

                AutomationProperties.SetName(AcceptButton,
                    ScreenReaderTextConverter.GetCleanText(automatioName));
            }
        }

        private void EulaTextLoaded(object sender, RoutedEventArgs e)
        {
            // A direct cast is used here, so a DataContext of another type throws instead of
            // skipping the load.
            var viewModel = (EulaPageViewModel)DataContext;
            if (File.Exists(viewModel.EulaFileName))
            {
                using (var fileStream = new FileStream(viewModel.EulaFileName, FileMode.Open, FileAccess.Read))
                {
                    // The range spans the whole document, so loading the RTF replaces the viewer's
                    // existing content. The stream is read-only and is closed by the using block.
                    var range = new TextRange(EulaText.Document.ContentStart, EulaText.Document.ContentEnd);
                    range.Load(fileStream, DataFormats.Rtf);
                }
            }
            else
            {
                EulaText.AppendText(PageStrings.EulaPage_NotFound);
            }
        }

        private void EulaTextPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Passing true for key-down and false for key-up means an auto-repeated held key
            // scrolls on each repeat, while a single press scrolls once on release. The first
            // non-repeat key-down does nothing.
            TestKey(e, true);
        }

        private void EulaTextPreviewKeyUp(object sender, KeyEventArgs e)
        {
            TestKey(e, false);
        }

        private void TestKey(KeyEventArgs e, bool needsRepeat)
        {
            if (ScreenReader.Enabled)
            {
                // This key is needed for Text to Speech and should be ignored
                if (e.Key == Key.Insert && e.IsDown)
                {
                    return;
                }
            }
            if (e.IsRepeat == needsRepeat)
            {
                // Page and Home/End keys scroll whatever has focus, but Up and Down scroll only
                // when the viewer itself is focused. Marking a key handled stops further routing.
                if (e.Key == Key.PageUp)
                {
                    EulaText.PageUp();
                    e.Handled = true;
                }
                else if (e.Key == Key.PageDown)
                {
                    EulaText.PageDown();
                    e.Handled = true;
                }
                else if (e.Key == Key.Home)
                {
                    EulaText.ScrollToHome();
                    e.Handled = true;
                }
                else if (e.Key == Key.End)
                {
                    EulaText.ScrollToEnd();
                    e.Handled = true;
                }
                else if (EulaText.IsFocused && e.Key == Key.Up)
                {
                    EulaText.LineUp();
                    e.Handled = true;
                }
                else if (EulaText.IsFocused && e.Key == Key.Down)
                {
                    EulaText.LineDown();
                    e.Handled = true;
                }
            }
        }
    }
}
