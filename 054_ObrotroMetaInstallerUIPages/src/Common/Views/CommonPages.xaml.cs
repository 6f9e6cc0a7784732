/*
 * Code-behind for a set of installer page views, each linked to its view model type by a
 * DataTemplated attribute. The CEIP, optional-component and features views wait for Loaded, read
 * DataContext, and subscribe to view model events (page activation, main window losing keyboard
 * focus, per-option selection changes). Those events move keyboard focus to the first relevant
 * control. On a selection change, the optional-component and features views rebuild the list
 * item's screen-reader name and decide whether focus stays on the select-all box or moves to the
 * item. The remaining views only build their XAML, and CredentialsView also pushes the password to
 * its view model.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.Common.Converters;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.CommonUpgrade.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.SR.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    [DataTemplated(typeof(CeipPageViewModel))]
    public partial class CeipPageView
    {
        public CeipPageView()
        {
            InitializeComponent();

            // Handlers are attached in Loaded, where DataContext is read; the constructor never
            // reads it.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Picks the focus target by ServiceStopped: the warning text when true, otherwise the
        /// description. It runs on load, on page activation and when the main window loses keyboard
        /// focus.
        /// </summary>
        private void SetFocusOnFirstVisibleControl()
        {
            var viewModel = DataContext as CeipPageViewModel;

            if (viewModel != null)
            {
                if (viewModel.ServiceStopped)
                {
                    WarningTextBlock.Focus();
                }
                else
                {
                    DescriptionTextBlock.Focus();
                }
            }
        }

        /// <summary>
        /// If DataContext is not a CeipPageViewModel, nothing is focused or subscribed. Otherwise
        /// focus is set at once and then re-applied on each later view model event.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as CeipPageViewModel;

            if (viewModel != null)
            {
                SetFocusOnFirstVisibleControl();

                viewModel.OnPageActivate += SetFocusOnFirstVisibleControl;

                viewModel.OnMainWindowsLostKeyboardFocus +=
                    (o, args) =>
                    {
                        SetFocusOnFirstVisibleControl();
                    };

                // When the view model reports a connection, the connected-icon group is made
                // visible first, then given focus. Focusing it while it is still hidden would not
                // take.
                viewModel.OnConnected +=
                    () =>
                    {
                        ConnectedIconGroupBox.Visibility = Visibility.Visible;
                        ConnectedIconGroupBox.Focus();
                    };
            }
        }
    }

    [DataTemplated(typeof(BackgroundApplicationsViewModel))]
    public partial class BackgroundApplicationsView
    {
        public BackgroundApplicationsView()
        {
            InitializeComponent();
        }
    }

    [DataTemplated(typeof(CredentialsViewModel))]
    public partial class CredentialsView
    {
        public CredentialsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The password is pushed from code because PasswordBox does not expose its password as a
        /// bindable property. The cast throws if DataContext is another type.
        /// </summary>
        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            ((CredentialsViewModel)DataContext).Password = PasswordBox.SecurePassword;
        }
    }

    [DataTemplated(typeof(ExceptionViewModel))]
    public partial class ExceptionView
    {
        public ExceptionView()
        {
            InitializeComponent();
        }
    }
    
    [DataTemplated(typeof(Vda.ViewModels.VdaOptionalComponentPageViewModel))]
    public partial class OptionalComponentPageView
    {
        public OptionalComponentPageView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        /// <summary>
        /// args is null when called for page activation. Otherwise Handled reports whether focus
        /// was placed. Example: ShowSelectAll false and a non-focusable first item leave focused
        /// false, so the lost-focus event keeps routing.
        /// </summary>
        private void SetFocusOnFirstVisibleControl(KeyboardFocusChangedEventArgs args)
        {
            var viewModel = DataContext as OptionalComponentPageViewModel;
            var focused = false;

            if (viewModel != null)
            {
                if (viewModel.ShowSelectAll)
                {
                    SelectAllCheckBox.Focus();
                    focused = true;
                }
                else
                {
                    // FindVisualChild yields the first ListBoxItem in the visual tree, or null
                    // when no containers have been generated yet.
                    var firstItem = AvailableOptionsListBox.FindVisualChild<ListBoxItem>();

                    if (firstItem != null && firstItem.Focusable)
                    {
                        firstItem.Focus();
                        focused = true;
                    }
                }
            }

            if (args != null)
            {
                args.Handled = focused;
            }
        }

        /// <summary>
        /// Unlike the CEIP and features views, nothing is focused here on load; focus is set only
        /// on page activation or lost focus. Only options already in ListOfOptions at this point
        /// get a selection handler.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as OptionalComponentPageViewModel;

            if (viewModel != null)
            {
                viewModel.OnPageActivate += OnPageActivate;

                viewModel.OnMainWindowsLostKeyboardFocus +=
                    (o, args) =>
                    {
                        SetFocusOnFirstVisibleControl(args);
                    };

                viewModel.ListOfOptions.ForEach(x =>
                {
                    x.IsSelectedChangedEvent += OnOptionalComponentSelectionChanged;
                });
            }
        }

        /// <summary>
        /// Raised with the option whose IsSelected changed. It refreshes that item's automation
        /// name, then settles where focus should be.
        /// </summary>
        private void OnOptionalComponentSelectionChanged(object sender)
        {
            var viewModel = DataContext as OptionalComponentPageViewModel;
            var selectedItem = sender as OptionViewModel;

            if (viewModel != null && selectedItem != null)
            {
                // ContainerFromItem gives null when the item has no generated container, and then
                // nothing is updated.
                var listBoxItem = AvailableOptionsListBox.ItemContainerGenerator?.ContainerFromItem(selectedItem) as ListBoxItem;

                if (listBoxItem != null)
                {
                    var selectedString = selectedItem.IsSelected
                        ? PageStrings.OptionalComponentPage_Component_Selected
                        : PageStrings.OptionalComponentPage_Component_NotSelected;

                    // Title, selected or not-selected text, shortcut name, description and the
                    // more-info help text are joined with single spaces. The result is passed
                    // through GetCleanText before becoming the item's automation name.
                    var automationText = string.Format(
                        CultureInfo.CurrentCulture,
                        "{0} {1} {2} {3} {4}",
                        selectedItem.Title,
                        selectedString,
                        selectedItem.KeyboardShortcutAutomationName,
                        selectedItem.Description,
                        PageStrings.OptionalComponentPage_MoreInfoHelp_AutomationText);

                    AutomationProperties.SetName(listBoxItem, ScreenReaderTextConverter.GetCleanText(automationText));
                    listBoxItem.InvalidateVisual();

                    // An indeterminate (null) IsChecked counts as unchecked.
                    var selectAllCheckedState = SelectAllCheckBox.IsChecked.HasValue && SelectAllCheckBox.IsChecked.Value;
                    var allItemsSelected = viewModel.ListOfOptions.AnyAndAll(x => x.IsSelected == selectAllCheckedState);

                    // When select-all is focused and the options match its state under AnyAndAll,
                    // focus stays on select-all instead of jumping to the changed item. Otherwise
                    // the changed item takes focus if it lacks it.
                    if (SelectAllCheckBox.IsFocused && allItemsSelected)
                    {
                        SelectAllCheckBox.InvalidateVisual();
                        SelectAllCheckBox.Focus();
                    }
                    else if (!listBoxItem.IsFocused)
                    {
                        listBoxItem.Focus();
                    }
                }
            }
        }

        private void OnPageActivate()
        {
            SetFocusOnFirstVisibleControl(null);
        }

        /// <summary>
        /// The cast chain needs sender to be a FrameworkContentElement whose Parent is a
        /// FrameworkElement bound to an OptionViewModel. Any other arrangement throws.
        /// </summary>
        private void MoreInfoClick(object sender, RoutedEventArgs e)
        {
            ((OptionViewModel)((FrameworkElement)((FrameworkContentElement)sender).Parent).DataContext).MoreInfoVisible = true;
        }

        /// <summary>
        /// Uses the same lookup as ShowCurrentToolTipCommandCanExecute, so it acts only where that
        /// handler allowed the command.
        /// </summary>
        private void ShowCurrentToolTipCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            var focusedElement = Keyboard.FocusedElement;

            // The tooltip command acts only when a list item holds keyboard focus. The option is
            // found through the first ObrotroCheckBox inside that item.
            if (focusedElement is ListBoxItem)
            {
                var checkBox = (focusedElement as ListBoxItem).FindVisualChild<ObrotroCheckBox>();
                var itemViewModel = checkBox?.DataContext as OptionViewModel;

                if (itemViewModel != null)
                {
                    itemViewModel.MoreInfoVisible = true;
                }
            }
        }

        /// <summary>
        /// CanExecute keeps its default false unless the focused list item contains an
        /// ObrotroCheckBox bound to an OptionViewModel.
        /// </summary>
        private void ShowCurrentToolTipCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var focusedElement = Keyboard.FocusedElement;
            if (focusedElement is ListBoxItem)
            {
                var checkBox = (focusedElement as ListBoxItem).FindVisualChild<ObrotroCheckBox>();
                var itemViewModel = checkBox?.DataContext as OptionViewModel;

                if (itemViewModel != null)
                {
                    e.CanExecute = true;
                }
            }
        }
    }
    
    [DataTemplated(typeof(RebootViewModel))]
    public partial class RebootView
    {
        public RebootView()
        {
            InitializeComponent();
        }
    }
    
    [DataTemplated(typeof(MoreInfoViewModel))]
    public sealed partial class MoreInfoView
    {
        public MoreInfoView()
        {
            InitializeComponent();
        }
    }

    [DataTemplated(typeof(SRFeaturesPageViewModel))]
    [DataTemplated(typeof(ServerFeaturesPageViewModel))]
    [DataTemplated(typeof(VdaFeaturesPageViewModel))]
    public partial class FeaturesPageView
    {
        public FeaturesPageView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Same choice as the optional-component view, but it does not check Focusable and reports
        /// no handled state to the caller.
        /// </summary>
        private void SetFocusOnFirstVisibleControl()
        {
            var viewModel = DataContext as FeaturesPageViewModel;

            if (viewModel != null)
            {
                if (viewModel.ShowSelectAll)
                {
                    SelectAllCheckBox.Focus();
                }
                else
                {
                    var firstItem = AvailableFeaturesListBox.FindVisualChild<ListBoxItem>();

                    if (firstItem != null)
                    {
                        firstItem.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Focus is placed immediately on load and then re-applied on page activation and whenever
        /// the main window loses keyboard focus. Only options present now get a selection handler.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as FeaturesPageViewModel;

            if (viewModel != null)
            {
                SetFocusOnFirstVisibleControl();

                viewModel.OnPageActivate += SetFocusOnFirstVisibleControl;

                viewModel.OnMainWindowsLostKeyboardFocus +=
                    (o, args) =>
                    {
                        SetFocusOnFirstVisibleControl();
                    };

                viewModel.ListOfOptions.ForEach(x =>
                {
                    x.IsSelectedChangedEvent += OnFeatureSelectionChanged;
                });
            }
        }

        /// <summary>
        /// Mirrors the optional-component handler, but the automation name has four parts: Name,
        /// selected text, shortcut name and description, with no help text.
        /// </summary>
        private void OnFeatureSelectionChanged(object sender)
        {
            var viewModel = DataContext as FeaturesPageViewModel;
            var selectedItem = sender as OptionViewModel;

            if (viewModel != null && selectedItem != null)
            {
                var listBoxItem = AvailableFeaturesListBox.ItemContainerGenerator?.ContainerFromItem(selectedItem) as ListBoxItem;

                if (listBoxItem != null)
                {
                    var selectedString = selectedItem.IsSelected
                        ? PageStrings.FeaturesPage_Feature_Selected
                        : PageStrings.FeaturesPage_Feature_NotSelected;

                    var automationText = string.Format(
                        CultureInfo.CurrentCulture,
                        "{0} {1} {2} {3}",
                        selectedItem.Name,
                        selectedString,
                        selectedItem.KeyboardShortcutAutomationName,
                        selectedItem.Description);

                    AutomationProperties.SetName(listBoxItem, ScreenReaderTextConverter.GetCleanText(automationText));
                    listBoxItem.InvalidateVisual();

                    // A null IsChecked is read as false before comparing each option's IsSelected
                    // against it.
                    var selectAllCheckedState = SelectAllCheckBox.IsChecked.HasValue && SelectAllCheckBox.IsChecked.Value;
                    var allItemsSelected = viewModel.ListOfOptions.AnyAndAll(x => x.IsSelected == selectAllCheckedState);

                    // Keeps focus on select-all only when it is focused and the options agree with
                    // its state. Otherwise the changed item receives focus unless it already has
                    // it.
                    if (SelectAllCheckBox.IsFocused && allItemsSelected)
                    {
                        SelectAllCheckBox.InvalidateVisual();
                        SelectAllCheckBox.Focus();
                    }
                    else if (!listBoxItem.IsFocused)
                    {
                        listBoxItem.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Needs sender to be a FrameworkContentElement whose parent FrameworkElement is bound to
        /// an OptionViewModel. Otherwise a cast or null access throws.
        /// </summary>
        private void MoreInfoClick(object sender, RoutedEventArgs e)
        {
            ((OptionViewModel)((FrameworkElement)((FrameworkContentElement)sender).Parent).DataContext).MoreInfoVisible = true;
        }
    }
}
