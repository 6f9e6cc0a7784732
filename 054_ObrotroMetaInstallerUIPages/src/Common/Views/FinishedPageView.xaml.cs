using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Common.Views
{
    [DataTemplated(typeof(FinishedPageViewModel))]
    public partial class FinishedPageView
    {
        #region Constructor

        /// <summary>
        /// Page view for the finished step; on load and on each page activation it moves keyboard
        /// focus to the first failed item, the status text or the restart option.
        /// </summary>
        public FinishedPageView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        #endregion

        #region Methods

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            if (DataContext is FinishedPageViewModel vm)
            {

                // Runs once on load so focus is placed before any page-activate or focus-lost
                // event arrives.
                UpdateFailedButtonAndSetFocus();

                vm.OnPageActivate += UpdateFailedButtonAndSetFocus;
                // Focus is placed again whenever the main window loses keyboard focus, so it lands
                // on the same target the page chose on load.
                vm.OnMainWindowsLostKeyboardFocus += (o, args) =>
                {
                    UpdateFailedButtonAndSetFocus();
                };
            }
        }


        /// <summary>
        /// Focus to failed link button and set tab navigation for that group box and it's all parent group boxes. 
        /// </summary>
        private void UpdateFailedButtonAndSetFocus()
        {
            // Called before the screen reader check so the group box navigation modes are set even
            // when focus goes to the status text.
            var button = CheckFailuresAndGetFailedLinkButton();

            // With a screen reader active the status text is focused instead of the failed link,
            // so the reader starts at the overall result.
            if (ApiUtilities.ScreenReaderIsActive)
            {
                InstallationStateTextBlock.Focus();
                return;
            }

            // focusing the button breaks accessibility for JAWS and Narrator.
            if (button != null)
            {
                // Null when no item failed or its container has not been generated yet; the
                // restart option is then considered instead.
                button.Focus();
            }
            else if (this.DataContext is FinishedPageViewModel vm && ((vm.State == FinishedState.Complete && vm.Result == InstallResult.UserCanceled) ||
                (vm.State == FinishedState.Failed && vm.Result == InstallResult.UserCanceled) ||
                vm.Result == InstallResult.SuccessRebootNeeded))
            {
                // Setting focus to restart button for restart installer and reboot case.
                RestartMachineCheckBox.Focus();
            }

        }

        /// <summary>
        /// Set focus to failed link. Also, set tab navigation for that group box and it's all parent group boxes. 
        /// With JAWS no need to set Tab navigation. If doesn't set will not able to go inside next group box using tab. We have to use Up or Down key.
        /// But with Narration if we doesn't set Tab navigation after focusing failed link if you press down or up key it will come from first main group box and 
        /// last main group box respectively. 
        /// </summary>
        private Button CheckFailuresAndGetFailedLinkButton()
        {
            var vm = DataContext as FinishedPageViewModel;
            if (vm == null)
            {
                return null;
            }

            // Stays null when nothing failed, when the item has no generated container, or when
            // the container holds no Button.
            Button failedButton = null;
            //Check for failures. Prereqs should be examined first as they appear highest in the page.
            if (vm.Prerequisites.Any(x => x.Progress == ProgressState.Failed))
            {
                var failedItem = vm.Prerequisites.FirstOrDefault(x => x.Progress == ProgressState.Failed);
                if (failedItem != null)
                {
                    // ContainerFromItem returns null until the ItemsControl has generated
                    // containers, for example before layout has run.
                    var firstFailedGroupContainer = PreequisitesItemsConrol?.ItemContainerGenerator?.ContainerFromItem(failedItem);
                    if (firstFailedGroupContainer != null)
                    {
                        failedButton = firstFailedGroupContainer.FindVisualChild<Button>();
                    }

                    // Continue lets Tab and arrow keys move past this group box into the next one;
                    // it is set even when no button was found.
                    KeyboardNavigation.SetTabNavigation(PrerequisitesGroupBox, KeyboardNavigationMode.Continue);
                    KeyboardNavigation.SetDirectionalNavigation(PrerequisitesGroupBox, KeyboardNavigationMode.Continue);
                }
            }
            else if (vm.ComponentGroups.Any(x => x.Progress == ProgressState.Failed))
            {
                var firstFailedGroup = vm.ComponentGroups.First(x => x.Progress == ProgressState.Failed);
                if (firstFailedGroup != null)
                {
                    var firstFailedGroupContainer = ComgpGroupsItemsConrol?.ItemContainerGenerator?.ContainerFromItem(firstFailedGroup);
                    if (firstFailedGroupContainer != null)
                    {
                        failedButton = firstFailedGroupContainer.FindVisualChild<Button>();
                    }

                    KeyboardNavigation.SetTabNavigation(CompGroupsGroupBox, KeyboardNavigationMode.Continue);
                    KeyboardNavigation.SetDirectionalNavigation(CompGroupsGroupBox, KeyboardNavigationMode.Continue);
                }
            }
            else if (vm.PostInstallTasks.Any(x => x.Progress == ProgressState.Failed))
            {
                var firstFailedTask = vm.PostInstallTasks.First(x => x.Progress == ProgressState.Failed);
                if (firstFailedTask != null)
                {
                    var firstFailedGroupContainer = PostInstallItemsConrol?.ItemContainerGenerator?.ContainerFromItem(firstFailedTask);
                    if (firstFailedGroupContainer != null)
                    {
                        failedButton = firstFailedGroupContainer.FindVisualChild<Button>();
                    }

                    KeyboardNavigation.SetTabNavigation(PostInstallGroupBox, KeyboardNavigationMode.Continue);
                    KeyboardNavigation.SetDirectionalNavigation(PostInstallGroupBox, KeyboardNavigationMode.Continue);
                }
            }

            // Null means the caller falls back to the restart option or leaves focus unchanged.
            return failedButton;
        }
        #endregion
    }
}
