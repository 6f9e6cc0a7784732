namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;

    /// <summary>
    /// The wizard's last page: the outcome of the run (from the install result, or the cancel), the rows of the
    /// prerequisites, groups and post-install tasks as the progress page left them, and the restart of the machine when
    /// the run needs one.
    /// </summary>
    public class FinishedPageViewModel : BasePageViewModel
    {
        private FinishedState state;
        private bool restartMachine;

        public FinishedPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = PageStrings.InstallPage_FinishedInstall_PageTitle;
            NavigationTitle = PageStrings.InstallPage_FinishedInstall_PageTitle;
            Prerequisites = BaseDataModel.Prerequisites;
            ComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(BaseDataModel.ComponentGroups);
            PostInstallTasks = BaseDataModel.ReadOnlyPostInstallTasks;
        }

        /// <summary>
        /// Raised at the end of each activation (the view sets the focus then).
        /// </summary>
        public event Action OnPageActivate;

        public ReadOnlyObservableCollection<ComponentViewModel> Prerequisites { get; }

        public ReadOnlyObservableCollection<ComponentGroupViewModel> ComponentGroups { get; }

        public ReadOnlyObservableCollection<ComponentGroupViewModel> PostInstallTasks { get; }

        public InstallResult Result => BaseDataModel.Result;

        public FinishedState State
        {
            get { return state; }
            set { OnPropertyChanged(ref state, value, () => State); }
        }

        /// <summary>
        /// Whether the machine restarts when the wizard finishes (offered when the run needs a restart).
        /// </summary>
        public bool RestartMachine
        {
            get { return restartMachine; }
            set { OnPropertyChanged(ref restartMachine, value, () => RestartMachine); }
        }

        public override Result PageActivate(WizardOperation action)
        {
            // A run that a page canceled (the summary's abort, the progress page's stop) shows as canceled whatever its
            // result.
            switch (BaseDataModel.Canceled ? InstallResult.UserCanceled : Result)
            {
                case InstallResult.Success:
                case InstallResult.PartialSuccess:
                    State = FinishedState.Complete;
                    break;
                case InstallResult.SuccessRebootNeeded:
                case InstallResult.PartialSuccessAndRebootNeeded:
                case InstallResult.FileLockReboot:
                    State = FinishedState.RebootNeeded;
                    break;
                case InstallResult.UserCanceled:
                    State = FinishedState.Canceled;
                    break;
                default:
                    State = FinishedState.Failed;
                    break;
            }

            RestartMachine = State == FinishedState.RebootNeeded && !InstallationEnvironment.UserPrefs.NoReboot;
            BackVisible = false;
            CancelVisible = false;

            var result = base.PageActivate(action);
            OnPageActivate?.Invoke();
            return result;
        }

        public override Result PageValidate(WizardOperation action)
        {
            if (action != WizardOperation.Back && RestartMachine)
            {
                CoreUtilities.Reboot(Result);
            }

            return base.PageValidate(action);
        }
    }
}
