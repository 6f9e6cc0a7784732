/*
 * Drives the component-selection page's keyboard focus and screen-reader names. Once loaded, it
 * subscribes to the view model's page-activation and main-window focus-loss events and to each
 * component group's selection-change event. Those events lead to SetFocusOnFirstControl, which
 * chooses the first visible focus target, or to OnComponentGroupSelectionChanged, which rebuilds
 * the changed item's automation name and decides where focus goes. PathSizeChanged separately caps
 * the install-path text width when its grid resizes. The handlers read the view model from
 * DataContext each time and do nothing when it is not a ComponentPageViewModel.
 */
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.Common.Converters;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Control = System.Windows.Controls.Control;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Obrotro.Console.CommonControls;

    /// <summary>
    /// Interaction logic for ComponentPageView.xaml
    /// </summary>
    [DataTemplated(typeof(ComponentPageViewModel))]
    public partial class ComponentPageView
    {
        public ComponentPageView()
        {
            InitializeComponent();
            // The view model's events are wired in OnLoaded and not here, because the DataContext
            // is read at that point.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Sets it focus on the first control on the form. This is called
        /// when the parent window has regalned focus after having lost it.
        /// </summary>
        /// <param name="args">Window Lost focus event args</param>
        private void SetFocusOnFirstControl(KeyboardFocusChangedEventArgs args)
        {
            // Targets are tried in order: the Change button, then the Select all check box, then
            // the check box of the first component group. Handled stays true when one of the
            // buttons took focus and becomes false when no target could be focused.
            bool handled = true;

            ComponentPageViewModel viewModel = DataContext as ComponentPageViewModel;
            if (ChangeButton.Visibility == Visibility.Visible)
            {
                ChangeButton.Focus();
            }
            else if (ComponentPage_SelectAll.Visibility == Visibility.Visible)
            {
                ComponentPage_SelectAll.Focus();
            }
            else if (viewModel != null && viewModel.AvailableComponentGroups.Any())
            {
                // Focus on the check box of the first component group.
                handled = false;
                ComponentGroupViewModel cgVm = viewModel.AvailableComponentGroups.FirstOrDefault() ;
                if (cgVm != null)
                {
                    // The container is null when the list has not yet generated an item for the
                    // group, and then no check box is focused.
                    DependencyObject container = AvailableComponentGroupsListBox.ItemContainerGenerator.ContainerFromItem(cgVm);
                    ObrotroCheckBox theCheckBox = container == null ? null : WpfExtensions.FindVisualChild<ObrotroCheckBox>(container);
                    if (theCheckBox != null)
                    {
                        theCheckBox.Focus();
                        handled = true;
                    }
                }
            }
            else
            {
                handled = false;
            }

            // Args is null when the call comes from OnPageActivate, so only the focus-loss path
            // reports handled.
            if (args != null)
            {
                args.Handled = handled;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            ComponentPageViewModel viewModel = DataContext as ComponentPageViewModel;

            if (viewModel != null)
            {
                viewModel.OnPageActivate += OnPageActivate;

                if (viewModel.AvailableComponentGroups.Any())
                {
                    // Each group raises IsSelectedChangedEvent so that its list item's
                    // screen-reader name and focus can be updated.
                    viewModel.AvailableComponentGroups.ForEach(x =>
                                                               {
                                                                   x.IsSelectedChangedEvent +=
                                                                       OnComponentGroupSelectionChanged;
                                                               } );
                }

                viewModel.OnMainWindowsLostKeyboardFocus +=
                    (o, args) =>
                    {
                        SetFocusOnFirstControl(args);
                    };
            }
        }

        private void OnPageActivate()
        {
            ComponentPageViewModel viewModel = DataContext as ComponentPageViewModel;

            if (viewModel != null)
            {
                // The selection handler is added to every group on each activation, in addition to
                // the subscription made in OnLoaded.
                viewModel.AvailableComponentGroups.ForEach(x =>
                {
                    x.IsSelectedChangedEvent +=
                        OnComponentGroupSelectionChanged;
                });
            }

            SetFocusOnFirstControl(null);
        }

        private void OnComponentGroupSelectionChanged(object sender)
        {
            ComponentPageViewModel viewModel = DataContext as ComponentPageViewModel;
            ComponentGroupViewModel changedVm = sender as ComponentGroupViewModel;

            if (viewModel != null && changedVm != null)
            {
                ListBoxItem groupListItem =
                    AvailableComponentGroupsListBox.ItemContainerGenerator?.ContainerFromItem(changedVm) as
                        ListBoxItem;

                if (groupListItem != null)
                {
                    // Not selected gives NotSelected. Selected on an enabled item gives Selected.
                    // Selected on a disabled item gives IsRequiredSelected, because a selected
                    // group that cannot be toggled is reported as required.
                    string state = PageStrings.ComponentPage_Component_NotSelected;

                    if (changedVm.IsSelected)
                    {
                        state = groupListItem.IsEnabled? PageStrings.ComponentPage_Component_Selected : PageStrings.ComponentPage_Component_IsRequiredSelected;

                    }

                    string automationName;
                    // The critical warning replaces the description only while installing, for an
                    // enabled critical group that has been deselected. Example: Name "Core", state
                    // NotSelected, then the shortcut text, then the Critical string.
                    if((changedVm.Critical && groupListItem.IsEnabled) && !(changedVm.IsSelected) &&ComponentPageViewModel.Installing)
                    {
                       automationName = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1} {2} {3}",
                                                      changedVm.Name, state, changedVm.KeyboardShortcutAutomationName,
                                                      PageStrings.ComponentPage_Critical);
                    }
                    else
                    {
                       automationName = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} {1} {2} {3}",
                                                      changedVm.Name, state, changedVm.KeyboardShortcutAutomationName,
                                                      changedVm.Description);
                    }

                    // GetCleanText is applied to the joined text before it becomes the item's
                    // automation name.
                    AutomationProperties.SetName(groupListItem,
                                                 ScreenReaderTextConverter.GetCleanText(automationName));

                    // Refresh the list item
                    groupListItem.InvalidateVisual();

                    // Manage focus on Select/Deselect all checkbox and the list box items.
                    bool selectAllCheckedState = ComponentPage_SelectAll.IsChecked.HasValue &&
                                                 ComponentPage_SelectAll.IsChecked.Value;


                    // When Select all has focus and AnyAndAll reports every group matching its
                    // checked state, focus stays on Select all. Otherwise focus moves to the
                    // changed item if that item does not already have it.
                    bool allSelected = viewModel.AvailableComponentGroups.AnyAndAll(
                        x => x.IsSelected == selectAllCheckedState);

                    if (ComponentPage_SelectAll.IsFocused && allSelected)
                    {
                        // We are at the Select/Deselect all check box and the state has not changed.
                        // So we will keep the focus on the same check box.
                        ComponentPage_SelectAll.InvalidateVisual();
                        ComponentPage_SelectAll.Focus();
                    }
                    else if (!groupListItem.IsFocused)
                    {
                        // Set focus on the changed check box.
                        groupListItem.Focus();
                    }
                }
            }
        }

        #region Private

        /// <summary>
        /// Get the ViewModel of the data context which is ComponentPageViewModel.
        /// </summary>
        private ComponentPageViewModel ViewModel
        {
            get { return DataContext as ComponentPageViewModel; }
        }

        private void PathSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Make the textbox fill the row (except for the column containing the 'Change' button)
            var grid = sender as Grid;
            if (grid == null)
            { 
                return;
            }

            // The widths of all Auto and pixel columns are summed. Star columns are left out
            // because they only share the leftover space.
            double sizeOfNonStarColumns = 0;
            foreach (ColumnDefinition column in grid.ColumnDefinitions)
            {
                if (column.Width.GridUnitType != GridUnitType.Star)
                {
                    sizeOfNonStarColumns += column.ActualWidth;
                }
            }

            // Adding pathText's own width back cancels its column if that column is non-star.
            // Example: grid 500, an Auto text column of 200 and a button column of 100 give 500 -
            // 300 + 200 = 400, which is everything except the button column.
            pathText.MaxWidth = grid.ActualWidth - sizeOfNonStarColumns + pathText.ActualWidth;
        }
        #endregion

    }
}
