/*
 * Runs the installation from a wizard progress page and mirrors its progress into bindable view
 * models. On activation it builds the prerequisite list, which on a resume includes prerequisites
 * recorded as already done. It then saves a WizardState of enabled pages and prerequisite types
 * into the user preferences metadata and starts a BackgroundWorker that passes the selected
 * component groups to the DoInstall delegate. The page registers itself as the installation
 * manager's UI. Its callbacks read CurrentComponent, CurrentComponentGroup and
 * CurrentComponentGroupAction, which must already describe the running step, to find view models
 * in two dictionaries built when the background work starts and update their Progress.
 * Elapsed-time reports feed a remaining-time string, and when the worker completes the wizard
 * jumps to the next page.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    using Obrotro.Console.CommonControls.Services;
    using Obrotro.Console.CommonControls.DialogHost;
    using Obrotro.MetaInstaller.WizardFramework;
    using Obrotro.MetaInstaller.UI.Resources;

    using Unity;

    /// <summary>
    /// Represents an arbitrary page in the Wizard
    /// </summary>
    public class ProgressPageViewModel : BasePageViewModel, IInstallationUI
    {
        /// <summary>
        /// Delegate that performs the real installation; the constructor rejects null, so it is
        /// always set.
        /// </summary>
        private readonly DoInstall _doInstall;

        private string _progress;
        private string _currentStateDescription;
        /// <summary>
        /// Used only to record which pages are enabled in the WizardState saved for a resume.
        /// </summary>
        private readonly ReadOnlyCollection<WizardPage> _pages;

        /// <summary>
        /// Writable list behind the read-only Prerequisites property; it stays empty until
        /// PageActivate fills it.
        /// </summary>
        private readonly ObservableCollection<ComponentViewModel> _writablePrerequisites;

        /// <summary>
        /// Set just before DoInstall runs; UpdateProgressString measures real elapsed time from
        /// this moment.
        /// </summary>
        private DateTime _installStartTime;
        /// <summary>
        /// Holds the automation text of the item that most recently finished, failed or completed.
        /// </summary>
        private string _lastFinishedAutomationName;

        /// <summary>
        /// Both maps are built on the worker thread in StartInstallAction, so callbacks can only
        /// index them after that; a key not in the map throws KeyNotFoundException.
        /// </summary>
        private IDictionary<IInstallableComponent, ComponentViewModel> _prereqsToViewMap;
        private IDictionary<IInstallableComponentGroup, ComponentGroupViewModel> _groupsToViewMap;

        // The estimated installation time and progress are calculated and tracked by ViewModel
        private double _estimatedTotalTime;
        private GroupSummaryStatus _prerequisitesSummaryStatus;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mainWindowViewModel">The MainWindowViewModel</param>
        /// <param name="model">A reference to the Wiard's data model</param>
        /// <param name="pages">All pages in the wizard. Used only for provide state for "resume".</param>
        /// <param name="doInstall">A delegate used to do the actual installation</param>
        public ProgressPageViewModel(
            MainWindowViewModel mainWindowViewModel,
            BaseDataModel model,
            ReadOnlyCollection<WizardPage> pages,
            DoInstall doInstall)
                : base(mainWindowViewModel, model)
        {
            // Null arguments throw before any state is set or the page is registered with the
            // manager.
            if (doInstall == null) throw new ArgumentNullException("doInstall");
            if (pages == null) throw new ArgumentNullException("pages");

            _doInstall = doInstall;
            _pages = pages;

            // Remove mode lists groups in reverse model order, e.g. groups A, B, C display as C,
            // B, A. The reversed list is a copy taken now, while the other modes wrap the model's
            // own collection.
            if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
            {
                var reversedGroups = new ObservableCollection<ComponentGroupViewModel>();
                foreach (var group in this.BaseDataModel.ComponentGroups.Reverse())
                {
                    reversedGroups.Add(group);
                }
                this.ComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(reversedGroups);
            }
            else
            {
                this.ComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(this.BaseDataModel.ComponentGroups);
            }

            _writablePrerequisites = new ObservableCollection<ComponentViewModel>();
            this.Prerequisites = new ReadOnlyObservableCollection<ComponentViewModel>(_writablePrerequisites);

            // Starting summary; CalculatePreequisitesProgress updates it as callbacks arrive.
            PrerequisitesSummaryStatus = GroupSummaryStatus.ActionNotStarted;

            this.PostInstallTasks = this.BaseDataModel.ReadOnlyPostInstallTasks;

            // cannot go back or cancel from this page
            this.NextButtonEnabled = false;
            this.BackButtonEnabled = false;
            this.CancelButtonEnabled = false;

            if (this.Upgrading)
            {
                // Only want to let user see the close button for single component upgrades
                this.CancelVisible = false;
                this.NextVisible = false;
                this.BackVisible = false;
            }

            // Configure UI based on install mode
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:
                    // Upgrade is a variant of Install mode, so only this case picks between two
                    // sets of strings.
                    this.PageTitle = this.Upgrading ? PageStrings.InstallPage_Progress_PageTitle_Upgrading : PageStrings.InstallPage_Progress_PageTitle_Installing;
                    this.NavigationTitle = this.Upgrading ? PageStrings.InstallPage_Progress_Upgrade_NavigationTitle : PageStrings.InstallPage_Progress_Install_NavigationTitle;
                    this.NextText = this.Upgrading ? PageStrings.InstallPage_Progress_Upgrade_ButtonText : PageStrings.InstallPage_Progress_Install_ButtonText;
                    break;
                case InstallMode.Reconfigure:
                    this.PageTitle = PageStrings.InstallPage_Progress_PageTitle_Reconfiguring;
                    this.NavigationTitle = PageStrings.InstallPage_Progress_Reconfigure_NavigationTitle;
                    this.NextText = PageStrings.InstallPage_Progress_Reconfigure_ButtonText;
                    break;
                case InstallMode.Remove:
                    this.PageTitle = PageStrings.InstallPage_Progress_PageTitle_Removing;
                    this.NavigationTitle = PageStrings.InstallPage_Progress_Remove_NavigationTitle;
                    this.NextText = PageStrings.InstallPage_Progress_Remove_ButtonText;
                    break;
            }

            // Registers as the manager's UI when a manager exists; StartInstallAction registers
            // again right before installing.
            if (InstallationEnvironment.Manager != null)
            {
                InstallationEnvironment.Manager.UI = this;
            }
        }

        protected DoInstall DoInstall
        {
            get { return _doInstall; }
        }


        #region Properties

        public ReadOnlyObservableCollection<ComponentViewModel> Prerequisites { get; private set; }

        // All components need to be installed before the complete action is done.
        public ReadOnlyObservableCollection<ComponentGroupViewModel> ComponentGroups { get; private set; }

        // Post-install tasks are done after all components are installed.
        public ReadOnlyObservableCollection<ComponentGroupViewModel> PostInstallTasks { get; private set; }

        /// <summary>
        /// Static pass-through to the global install mode, available for binding.
        /// </summary>
        public static InstallMode InstallMode
        {
            get { return InstallationEnvironment.InstallationMode; }
        }

        public string LastFinishedAutomationName
        {
            get { return _lastFinishedAutomationName; }
            set { OnPropertyChanged(ref _lastFinishedAutomationName, value, () => LastFinishedAutomationName); }
        }
        public string Progress
        {
            get { return _progress; }
            set { OnPropertyChanged(ref _progress, value, () => Progress); }
        }
        public string CurrentStateDescription
        {
            get { return _currentStateDescription; }
            set { OnPropertyChanged(ref _currentStateDescription, value, () => CurrentStateDescription); }
        }

        /// <summary>
        /// Stored on the shared data model so later pages can read the outcome, as the license
        /// server page does in PageActivate.
        /// </summary>
        protected InstallResult Result
        {
            get { return BaseDataModel.Result; }
            set { BaseDataModel.Result = value; }
        }

        #endregion // Properties

        #region Wizard Events

        public override Result PageActivate(WizardOperation action)
        {
            // Navigation is locked again on every activation because the installation starts here
            // and runs unattended.
            this.BackButtonEnabled = false;
            this.NextButtonEnabled = false;

            if (this.Upgrading)
            {
                // Only want to let user see the close button for single component upgrades
                this.CancelVisible = false;
                this.NextVisible = false;
                this.BackVisible = false;
            }

            var installState = InstallationEnvironment.UserPrefs;
            // On a resume, prerequisites recorded by an earlier run are shown as already done
            // unless the data model still lists them.
            if (installState.InstallationResuming)
            {
                // A resume needs at least one WizardState in the metadata, and First throws if
                // there is none; the first one found is used.
                var state = (WizardState)installState.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (string componentType in state.Prerequisites)
                {
                    // Names are assembly-qualified, matching what is saved below; throwOnError
                    // makes an unresolvable name throw.
                    IInstallableComponent component = InstallationEnvironment.Manager.GetComponent(Type.GetType(componentType, throwOnError: true));

                    // Compares by reference against the model's prerequisites so one component is
                    // never shown twice.
                    bool alreadyAdded = false;
                    foreach (var prereq in this.BaseDataModel.Prerequisites)
                    {
                        if (prereq.Component == component)
                        {
                            alreadyAdded = true;
                            break;
                        }
                    }

                    if (!alreadyAdded)
                    {
                        var vm = new ComponentViewModel(component);

                        // The final state follows the mode, e.g. a resumed Remove shows the
                        // prerequisite as Removed.
                        switch (InstallationEnvironment.InstallationMode)
                        {
                            case InstallMode.Install:
                                vm.Progress = ProgressState.Installed;
                                break;
                            case InstallMode.Remove:
                                vm.Progress = ProgressState.Removed;
                                break;
                            case InstallMode.Reconfigure:
                                vm.Progress = ProgressState.Reconfigured;
                                break;
                        }

                        _writablePrerequisites.Add(vm);
                    }
                }
            }

            // Model prerequisites are appended after any restored ones, so restored entries come
            // first in the list.
            foreach (var prereq in this.BaseDataModel.Prerequisites)
            {
                _writablePrerequisites.Add(prereq);
            }

            // Deferred query that ToArray below evaluates on this thread, so only groups selected
            // at activation are handed to the installer.
            var componentGroups = from groupsViews in this.BaseDataModel.ComponentGroups
                                  where groupsViews.IsSelected
                                  select groupsViews.ComponentGroup;

            // The component installers are not reentrant. We should never get MoveNext invoked
            // on this page.  The Next button is always disabled.

            {
                // Snapshot for a later resume: the type of each enabled page and of each displayed
                // prerequisite, restored ones included.
                var state = new WizardState();
                foreach (var page in _pages)
                {
                    if (page.Enabled)
                    {
                        state.Pages.Add(page.GetType().AssemblyQualifiedName);
                    }
                }

                foreach (var comp in this.Prerequisites)
                {
                    state.Prerequisites.Add(comp.Component.GetType().AssemblyQualifiedName);
                }

                // Added to the metadata before installation begins, so a run interrupted midway
                // still has it.
                installState.Metadata.Add(state);

                using (var bgWorker = new BackgroundWorker())
                {
                    bgWorker.DoWork += StartInstallAction;
                    bgWorker.RunWorkerCompleted += InstallActionCompleted;
                    // RunWorkerAsync returns at once, so the installation and
                    // InstallActionCompleted run after this method has returned.
                    bgWorker.RunWorkerAsync(componentGroups.ToArray());
                }
            }

            return base.PageActivate(action);
        }

        /// <summary>
        /// Runs on the worker thread. The lookup maps cover every model group and prerequisite, not
        /// only the selected ones, so any component the installer reports can be found.
        /// </summary>
        private void StartInstallAction(object sender, DoWorkEventArgs e)
        {
            _prereqsToViewMap = new Dictionary<IInstallableComponent, ComponentViewModel>();
            _groupsToViewMap = new Dictionary<IInstallableComponentGroup, ComponentGroupViewModel>();

            foreach (var groupView in this.BaseDataModel.ComponentGroups)
            {
                _groupsToViewMap[groupView.ComponentGroup] = groupView;
            }

            foreach (var prereqView in this.BaseDataModel.Prerequisites)
            {
                _prereqsToViewMap[prereqView.Component] = prereqView;
            }

            InstallationEnvironment.Manager.UI = this;
            // The argument is the array built in PageActivate; arrays implement ICollection<T>, so
            // the cast succeeds.
            ICollection<IInstallableComponentGroup> componentGroups = (ICollection<IInstallableComponentGroup>)e.Argument;

            // Called to set up the initial UI state.  Right now this is not really
            // needed since our state is initialized from constructors.
            if (InstallActionStarted != null)
            {
                InstallActionStarted(this, new EventArgs());
            }

            try
            {
                // Invoke installation and assign result
                _installStartTime = DateTime.Now;
                // Blocks this worker thread for the whole installation, and the result goes to the
                // shared data model.
                Result = _doInstall(componentGroups);
                CancelButtonEnabled = false;

                // A reboot is only prompted after success and when the context's reboot level
                // ranks numerically above LazyReboot.
                if ((InstallResult.Success == Result) && ((int)InstallationEnvironment.Manager.InstallContext.RebootLevel > (int)RebootLevel.LazyReboot))
                {
                    PromptForRebootAction();
                }
            }
            catch (Exception ex)
            {
                // An exception becomes a Failed result instead of leaving the worker, so the
                // completion handler still moves the wizard on.
                Result = InstallResult.Failed;
                Log.TraceErr("Exception thrown during installation. Notifying GUI to abort. Exception: {0}", ex.ToString());
            }

            // Canceled can be set by the user or by PromptForRebootAction under NoReboot, and both
            // lead to CancelAction.
            if (this.Canceled)
            {
                CancelAction(componentGroups);
            }

            Log.TraceMsg("InstallationManager returned {0}", Result);
        }

        /// <summary>
        /// Runs once the worker is done. A first post-install task still marked Initializing is
        /// shown as Initialized before the wizard leaves the page.
        /// </summary>
        private void InstallActionCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (this.PostInstallTasks != null && 0 < this.PostInstallTasks.Count())
            {
                if (PostInstallTasks[0].Progress == ProgressState.Initializing)
                {
                    PostInstallTasks[0].Progress = ProgressState.Initialized;
                    this.LastFinishedAutomationName = PostInstallTasks[0].AutomationTextWithState;
                }    
            }
            JumpToNextPage();
        }

        /// <summary>
        /// Pops up a dialog asking the user if it is ok to reboot the machine.  As soon as the user
        /// agrees the installation needs to be exited as soon as possible to avoid any possible corruption
        /// of the system state and the installation state file/database.
        /// </summary>
        private void PromptForRebootAction()
        {
            // With NoReboot set, no restart is attempted and the installation is marked canceled
            // instead.
            if (!InstallationEnvironment.UserPrefs.NoReboot)
            {
                var dialog = InstallationEnvironment.Container.Resolve<IDialogHost>();
                var message = InstallationEnvironment.Container.Resolve<IMessageDialog>();

                // Pop up a message step before initiate restart.
                message.ShowMessage(dialog, new RebootViewModel(this.Upgrading));

                try
                {
                    // The current result goes to the reboot helper; a failure to start the restart
                    // is only logged, and the sleep below still follows.
                    CoreUtilities.Reboot(this.Result);
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Failed to initiate a restart, exception: {0}", ex.Message);
                }

                // Further UI and installation operation should wait for process kill triggered by reboot.
                Thread.Sleep(Int32.MaxValue);
            }
            else
            {
                Log.TraceMsg("Installation stopped because a reboot is needed and the NOREBOOT flag was specified.");
                this.Canceled = true;
            }
        }

        public override void BackgroundThread()
        {
            var installableReceiver = this.BaseDataModel.Prerequisites;
        }

        #endregion // Wizard Events

        #region IInstallationUI Implementation

        /// <summary>
        /// Called when an action is canceled.  This is fired from the InstallationManager when
        /// a cancel is received between component actions.  Each derived installation UI manager
        /// is responsible for providing any cleanup necessary.
        /// </summary>
        /// <param name="componentGroups">Component Groups that have been canceled.</param>
        public virtual void CancelAction(ICollection<IInstallableComponentGroup> componentGroups)
        {
        }

        /// <summary>
        /// Raised on the worker thread at the start of StartInstallAction, before DoInstall is
        /// called.
        /// </summary>
        public event EventHandler InstallActionStarted;

        /// <summary>
        /// Null until StartInstallAction builds the map, so derived pages should only read it
        /// during or after installation.
        /// </summary>
        protected IDictionary<IInstallableComponent, ComponentViewModel> PrereqsToViewModelMap
        {
            get { return _prereqsToViewMap; }
        }

        protected IDictionary<IInstallableComponentGroup, ComponentGroupViewModel> GroupsToViewModelMap
        {
            get { return _groupsToViewMap; }
        }

        /// <summary>
        /// These are not assigned in this class; the callbacks below read them to choose which view
        /// model to update.
        /// </summary>
        public Exception Error { get; set; }
        public IInstallableComponentGroup CurrentComponentGroup { get; set; }
        public IInstallableComponent CurrentComponent { get; set; }
        public GroupAction CurrentComponentGroupAction { get; set; }

        public bool Canceled
        {
            get { return BaseDataModel.Canceled; }
            // The flag is kept on the shared data model, and a change notification is raised for
            // this page's Canceled property.
            set { OnPropertyChanged(() => BaseDataModel.Canceled, value, () => Canceled); }
        }

        public void ActionStarted()
        {
            // Installing marks a prerequisite by component or a group by group, Removing marks
            // only groups, and Configuring marks the first post-install task.
            switch (CurrentComponentGroupAction)
            {
                case GroupAction.Installing:
                    // IsPrerequisite is read before the group null check, so CurrentComponent must
                    // be set for an Installing action.
                    if (CurrentComponent.IsPrerequisite)
                        _prereqsToViewMap[this.CurrentComponent].Progress = ProgressState.Installing;
                    else if (CurrentComponentGroup != null)
                        _groupsToViewMap[CurrentComponentGroup].Progress = ProgressState.Installing;
                    break;
                case GroupAction.Removing:
                    if (CurrentComponentGroup != null)
                        _groupsToViewMap[CurrentComponentGroup].Progress = ProgressState.Removing;
                    break;
                case GroupAction.Configuring:
                    if (this.PostInstallTasks != null)
                        PostInstallTasks[0].Progress = ProgressState.Initializing;
                    break;
            }

            // Recomputes the prerequisite summary after each start, whatever the action.
            CalculatePreequisitesProgress();
        }

        public void ActionFinished()
        {
            // With no current component nothing changes. Otherwise only prerequisite installs get
            // a per-component Installed state here, and groups are completed in
            // AllGroupActionsFinished.
            if (this.CurrentComponent != null)
            {
                if (this.CurrentComponent.IsPrerequisite && this.CurrentComponentGroupAction == GroupAction.Installing)
                {
                    var componentVM = _prereqsToViewMap[this.CurrentComponent];
                    componentVM.Progress = ProgressState.Installed;
                    this.LastFinishedAutomationName = componentVM.AutomationTextWithState;
                }
                CalculatePreequisitesProgress();
            }
        }

        /// <summary>
        /// Marks the current group Installed or Removed; other actions leave every view unchanged.
        /// Derived pages may override it.
        /// </summary>
        public virtual void AllGroupActionsFinished()
        {
            switch (CurrentComponentGroupAction)
            {
                case GroupAction.Installing:
                    _groupsToViewMap[CurrentComponentGroup].Progress = ProgressState.Installed;
                    this.LastFinishedAutomationName = _groupsToViewMap[CurrentComponentGroup].AutomationTextWithState;
                    break;
                case GroupAction.Removing:
                    _groupsToViewMap[CurrentComponentGroup].Progress = ProgressState.Removed;
                    this.LastFinishedAutomationName = _groupsToViewMap[CurrentComponentGroup].AutomationTextWithState;
                    break;
            }
        }

        public void ActionFailed()
        {
            // After a cancel, failures are not shown, and Close keeps its current state.
            if(this.Canceled)
            {
                return;
            }
            // The failed item is chosen in this order: the first post-install task while
            // configuring, then a prerequisite component, then the current group.
            if (this.CurrentComponentGroupAction == GroupAction.Configuring)
            {
                PostInstallTasks[0].Progress = ProgressState.Failed;
                this.LastFinishedAutomationName = PostInstallTasks[0].AutomationTextWithState;
            }
            else if (this.CurrentComponent.IsPrerequisite)
            {
                _prereqsToViewMap[this.CurrentComponent].Progress = ProgressState.Failed;
                var compViewModel = _prereqsToViewMap[this.CurrentComponent];
                this.LastFinishedAutomationName = compViewModel.AutomationTextWithState;
            }
            else
            {
                _groupsToViewMap[CurrentComponentGroup].Progress = ProgressState.Failed;
                var groupViewModel = _groupsToViewMap[CurrentComponentGroup];
                this.LastFinishedAutomationName = groupViewModel.AutomationTextWithState;
            }
            // Close is enabled after a failure so the user can leave the page.
            this.CloseButtonEnabled = true;
        }

        public void AllActionsFinished()
        {
            // Remove mode leaves post-install tasks alone. Otherwise the first task becomes
            // Completed, or CompletedWithErrors when the install context recorded a nonfatal
            // error.
            if (InstallationEnvironment.InstallationMode != InstallMode.Remove)
            {
                if (this.PostInstallTasks != null)
                {
                    if (0 < this.PostInstallTasks.Count)
                    {
                        PostInstallTasks[0].Progress = InstallationEnvironment.Manager.InstallContext.InstallNonfatalError ? ProgressState.CompletedWithErrors : ProgressState.Completed;
                        this.LastFinishedAutomationName = PostInstallTasks[0].AutomationTextWithState;
                    }
                }
            }
        }

        /// <summary>
        /// Estimated total time in seconds
        /// </summary>
        public double EstimatedTotalTime
        {
            get { return _estimatedTotalTime; }
            set
            {
                // Changing the total refreshes the remaining-time text at once.
                _estimatedTotalTime = value;
                UpdateProgressString();
            }
        }

        /// <summary>
        /// Sum of estimated seconds for the steps reported through RecordComponentStepsDone.
        /// </summary>
        public double EstimatedElapsedTime
        {
            get;
            set;
        }

        /// <summary>
        /// Purpose is to ensure that doesn't stay paranoid for too long
        /// </summary>
        /// <param name="seconds"></param>
        public void RecordComponentStepsDone(double seconds)
        {
            // Adds the estimated seconds of the finished steps and refreshes the remaining-time
            // text.
            this.EstimatedElapsedTime += seconds;
            UpdateProgressString();
        }

        /// <summary>
        /// Estimated time in seconds
        /// </summary>
        private void UpdateProgressString()
        {
            TimeSpan actualElapsedTimespan = DateTime.Now - _installStartTime;
            double actualElapsedTime = actualElapsedTimespan.TotalSeconds;
            // Scales the remaining estimate by real time over estimated time, or by 1.25 before
            // any step is recorded. E.g. total 600 s with 200 s estimated done in 300 s real gives
            // a ratio of 1.5, so (600 - 200) * 1.5 = 600 s remaining.
            double paranoiaProtection = this.EstimatedElapsedTime == 0 ? 1.25 : actualElapsedTime /
                this.EstimatedElapsedTime;
            double remainingEstimatedTime = (EstimatedTotalTime - EstimatedElapsedTime) * paranoiaProtection;

            // Above 120 s the whole minutes are shown, cut down (600 s shows 10, 150 s shows 2).
            // Above 60 s and up to 120 s shows about one minute. Anything else, including a
            // negative estimate once it is overrun, shows less than one minute.
            if (remainingEstimatedTime > 60 * 2)
            {                
                Progress = String.Format(
                    CultureInfo.InvariantCulture,
                    PageStrings.InstallPage_Progress_AboutMinutesRemaining,
                    (int)(remainingEstimatedTime / 60));                
            }
            else if (remainingEstimatedTime > 60)
            {                
                Progress = PageStrings.InstallPage_Progress_AboutOneMinuteRemaining;                
            }
            else
            {                
                Progress = PageStrings.InstallPage_Progress_LessThanOneMinute;                
            }
        }

        #endregion

        #region Prerequisites Progress Calculation

        /// <summary>
        /// Summary status of the Prerequisite Group
        /// </summary>
        public GroupSummaryStatus PrerequisitesSummaryStatus
        {
            get { return _prerequisitesSummaryStatus; }
            set { OnPropertyChanged(ref _prerequisitesSummaryStatus, value, () => PrerequisitesSummaryStatus); }
        }

        /// <summary>
        /// Rules are tried in order: all NotStarted, any Failed, all in a final state, any in an
        /// active state. An empty list matches the first rule and gives ActionNotStarted.
        /// </summary>
        private void CalculatePreequisitesProgress()
        {
            GroupSummaryStatus groupSummaryStatus;

            if (this.Prerequisites.All(x => (x.Progress == ProgressState.NotStarted)))
            {
                groupSummaryStatus = GroupSummaryStatus.ActionNotStarted;
            }
            else if (this.Prerequisites.Any(x => (x.Progress == ProgressState.Failed)))
            {
                groupSummaryStatus = GroupSummaryStatus.ActionFailed;
            }
            else if (this.Prerequisites.All(x => (x.Progress == ProgressState.Installed ||
                                                    x.Progress == ProgressState.Initialized ||
                                                    x.Progress == ProgressState.Reconfigured ||
                                                    x.Progress == ProgressState.Removed)))
            {
                groupSummaryStatus = GroupSummaryStatus.ActionCompleted;
            }
            else if (this.Prerequisites.Any(x => (x.Progress == ProgressState.Downloading ||
                                                    x.Progress == ProgressState.Initializing ||
                                                    x.Progress == ProgressState.Installing ||
                                                    x.Progress == ProgressState.Reconfiguring ||
                                                    x.Progress == ProgressState.Removing)))
            {
                groupSummaryStatus = GroupSummaryStatus.ActionInProgress;
            }
            else
            {
                // Reached for mixes such as one Installed and one NotStarted prerequisite, where
                // the previous summary is kept.
                groupSummaryStatus = this.PrerequisitesSummaryStatus;
            }

            this.PrerequisitesSummaryStatus = groupSummaryStatus;

        }
        #endregion //Prerequisites Progress Calculation
    }
}
