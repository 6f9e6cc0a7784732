/*
 * Keeps keyboard focus and screen-reader text on the install progress page in step with the
 * running install. On load it subscribes to the view model's lost-keyboard-focus notice to pick a
 * focus target. If a screen reader is enabled when the view is built, each data context change
 * hooks the model's install-start event, which subscribes ProgressChanged to every prerequisite,
 * component group and post-install task. An item that then moves into an active state gets its
 * group box focused, with an automation name built from the last finished item, its own text and
 * the overall progress.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.Common.Converters;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    [DataTemplated(typeof(ProgressPageViewModel))]
    public partial class ProgressPageView
    {
        #region Constructor

        public ProgressPageView()
        {
            InitializeComponent();
            // ScreenReader.Enabled is read once here, so the data context handler is attached only
            // if it is on when the view is constructed.
            if (Console.CommonControls.ScreenReader.Enabled)
            {
                DataContextChanged += SetProgressChangedHandlers;
            }
            this.Loaded += OnLoaded;
        }
        #endregion

        #region Methods

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (this.DataContext is ProgressPageViewModel vm)
            {
                vm.OnMainWindowsLostKeyboardFocus += (o, args) =>
                {
                    // With a screen reader active or no prerequisites, focus goes to the progress
                    // text, or to the installation state text while Progress is null or empty;
                    // otherwise the prerequisites expander gets focus.
                    if (ApiUtilities.ScreenReaderIsActive ||
                        !vm.Prerequisites.Any())
                    {
                        if (string.IsNullOrEmpty(vm.Progress))
                        {
                            InstallationStateTextBlock.Focus();
                        }
                        else
                        {
                            ProgressTextBlock.Focus();
                        }
                    }
                    else
                    {
                        ShowPrerequisitesExpander.Focus();
                    }

                    args.Handled = true;
                };
            }
        }

        private void SetProgressChangedHandlers(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var oldViewModel = dependencyPropertyChangedEventArgs.OldValue;
            if (oldViewModel != null && oldViewModel is ProgressPageViewModel)
            {
                var oldProgressPage = (ProgressPageViewModel)oldViewModel;
                // For the previous model, the handlers are removed only when that model next
                // raises InstallActionStarted, not at the moment the data context changes.
                oldProgressPage.InstallActionStarted += (o, e) =>
                {
                    foreach (var grp in oldProgressPage.ComponentGroups)
                    {
                        grp.PropertyChanged -= ProgressChanged;
                    }

                    foreach (var prereq in oldProgressPage.Prerequisites)
                    {
                        prereq.PropertyChanged -= ProgressChanged;
                    }

                    foreach (var task in oldProgressPage.PostInstallTasks)
                    {
                        task.PropertyChanged -= ProgressChanged;
                    }
                };
            }


            var newViewModel = dependencyPropertyChangedEventArgs.NewValue;
            if (newViewModel != null && newViewModel is ProgressPageViewModel)
            {
                var newProgressPage = (ProgressPageViewModel)newViewModel;
                // Subscriptions wait for InstallActionStarted, so only items already in the three
                // collections at that moment are watched; an item added afterwards gets no
                // handler.
                newProgressPage.InstallActionStarted += (o, e) =>
                {
                    foreach (var grp in newProgressPage.ComponentGroups)
                    {
                        grp.PropertyChanged += ProgressChanged;
                    }
                    foreach (var prereq in newProgressPage.Prerequisites)
                    {
                        prereq.PropertyChanged += ProgressChanged;
                    }
                    foreach (var task in newProgressPage.PostInstallTasks)
                    {
                        task.PropertyChanged += ProgressChanged;
                    }
                };
            }
        }

        private void ProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the Progress property count, and a sender of any other type keeps
            // NotStarted and so never moves focus.
            if (e.PropertyName.Equals("Progress"))
            {
                var pState = ProgressState.NotStarted;
                if (sender is ComponentGroupViewModel)
                {
                    pState = ((ComponentGroupViewModel)sender).Progress;
                }
                else if (sender is ComponentViewModel)
                {
                    pState = ((ComponentViewModel)sender).Progress;
                }

                // For example, a component group going from NotStarted to Installing is focused,
                // while any state other than the four listed leaves focus alone.
                switch (pState)
                {
                    case ProgressState.Installing:
                    case ProgressState.Removing:
                    case ProgressState.Initializing:
                    case ProgressState.Reconfiguring:
                        SetFocus(sender);
                        break;
                    default:
                        break;
                }
            }
        }

        private void SetFocus(object sender)
        {
            // Try to find the container for each list: prerequisites, groups, and post-install tasks.
            var container = PrerequisitesList.ItemContainerGenerator.ContainerFromItem(sender);
            // A null container means the item is not in that list or its container has not been
            // generated, so the next list is tried; if no list has it, nothing is focused.
            if (container == null)
            {
                container = ComponentGroupsList.ItemContainerGenerator.ContainerFromItem(sender);
            }
            if (container == null)
            {
                container = PipcList.ItemContainerGenerator.ContainerFromItem(sender);
            }

            if (container == null)
            {
                return;
            }

            // Dispatcher.Invoke runs the visual-tree search and the focus change synchronously on
            // the thread that owns this view, whatever thread raised PropertyChanged.
            base.Dispatcher.Invoke(() =>
            {
                var groupBox = container.FindVisualChild<ObrotroGroupBox>();
                if (groupBox != null)
                {
                    string name = String.Empty;
                    if (sender is ComponentViewModel)
                    {
                        name = ((ComponentViewModel)sender).AutomationTextWithState;
                    }
                    else if (sender is ComponentGroupViewModel)
                    {
                        name = ((ComponentGroupViewModel)sender).AutomationTextWithState;
                    }

                    var vm = this.DataContext as ProgressPageViewModel;
                    if (vm != null)
                    {
                        // For example, last finished name A, item text B and progress C give " A B
                        // C ", which is passed through GetCleanText before becoming the group
                        // box's automation name.
                        var groupAutomationName = String.Format(CultureInfo.CurrentCulture, " {0} {1} {2} ",
                        vm.LastFinishedAutomationName, name, vm.Progress);
                        groupBox.GroupAutomationName = ScreenReaderTextConverter.GetCleanText(groupAutomationName);
                    }
                    else
                    {
                        groupBox.GroupAutomationName = ScreenReaderTextConverter.GetCleanText(name);
                    }

                    groupBox.Focus();
                }
            });
        }
        #endregion
    }
}
