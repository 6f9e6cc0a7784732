/*
 * Drives the server install wizard's main window. It builds the ordered page list and swaps the
 * Cancel button's command when the progress page is current, so cancelling there asks the user and
 * marks the install as canceled. When resuming, it restores which pages are enabled and jumps to
 * the progress page. The constructor saves the base wizard cancel command and registers a
 * CurrentPage handler, and that handler chooses between the two commands on every page change.
 * GoToPreWizardState hides this window and shows a single shared autorun window, creating it on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.WizardFramework;

using Unity;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    public class ServerMainWindowViewModel : MainWindowViewModel
    {
        private readonly ServerDataModel _dataModel;
        private readonly DoInstall _installAction;
        private bool _cancelRollbackCommandCanExecute;
        private readonly ICommand _cancelRollbackCommand;
        private readonly ICommand _cancelWizardCommand;

        /// <summary>
        /// dataModel is required; a null installAction falls back to the installation manager's
        /// DoAction.
        /// </summary>
        public ServerMainWindowViewModel(IUnityContainer container, ServerDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            _dataModel = dataModel;
            _installAction = installAction ?? new DoInstall(InstallationEnvironment.Manager.DoAction);
            ExitAction = CoreUtilities.ExitAction;
            // Snapshot of the base cancel command, taken before any swap, so ChangeCancelCommand
            // can restore it when leaving the progress page.
            _cancelWizardCommand = CancelCommand;
            // Rollback cancel is allowed only on a fresh install that is not an upgrade; once the
            // user confirms a cancel it is turned off and never turned back on.
            _cancelRollbackCommandCanExecute = !InstallationEnvironment.Upgrading && (InstallationEnvironment.InstallationMode == InstallMode.Install);
            
            _cancelRollbackCommand = new SimpleParameterCommand(CancelRollbackCommandExecute,
                                                                CancelRollbackCommandCanExecute);

            RegisterOnPropertyChangedHandler(() => CurrentPage, ChangeCancelCommand);
        }
        
        private bool CancelRollbackCommandCanExecute(object arg)
        {
            return _cancelRollbackCommandCanExecute;
        }

        /// <summary>
        /// Shows a yes/no question through the resolved dialog services; answering no leaves
        /// everything unchanged.
        /// </summary>
        private void CancelRollbackCommandExecute(object obj)
        {
            var dialogHost = Container.Resolve<IDialogHost>();
            var answer = Container.Resolve<IMessageDialog>().ShowQuestion(
                dialogHost,
                new SimpleMessage(
                    new SimpleMessageViewModel(
                        Resources.PageStrings.CancelDialogText)));

            if (answer)
            {
                // Mark canceled so we can optionally clean up
                _dataModel.Canceled = true;
                _cancelRollbackCommandCanExecute = false;
            }
        }

        /// <summary>
        /// Runs on every CurrentPage change, so any ProgressPageViewModel subclass gets the
        /// rollback cancel and every other page gets the wizard cancel.
        /// </summary>
        private void ChangeCancelCommand()
        {
            if (CurrentPage is ProgressPageViewModel )
            {
                CancelCommand = _cancelRollbackCommand;
            }
            else
            {
                CancelCommand = _cancelWizardCommand;
            }
        }
        /// <summary>
        /// The feature flag chooses which license-server page fills the third slot; the rest of the
        /// list is fixed.
        /// </summary>
        protected override IEnumerable<WizardPage> CreatePages()
        {
            WizardPage licenseServerComplianceViewModel;

            if (!EnabledFeatures.LSErrorsPoi)
            {
                licenseServerComplianceViewModel = new LicenseServerCompatiblityViewModel(this, _dataModel);
            }
            else
            {
                licenseServerComplianceViewModel = new LicenseServerErrorsViewModel(this, _dataModel);
            }
           
            // The progress page receives Pages, the page collection exposed by the base class,
            // along with the install action.
            return new WizardPage[]
            {
                new EulaPageViewModel(this, _dataModel),
                new UpgradePageViewModel(this, _dataModel),
                licenseServerComplianceViewModel,
                new ComponentPageViewModel(this, _dataModel),
                new ServerPreUpgradeSiteTestsPageViewModel(this, _dataModel),
                new ServerControllerPageViewModel(this, _dataModel),
                new ServerFeaturesPageViewModel(this, _dataModel),
                new FirewallPageViewModel(this, _dataModel),
                new SummaryPageViewModel(this, _dataModel),
                new ServerProgressPageViewModel(this, _dataModel, Pages, _installAction),
                new CeipPageViewModel(this, _dataModel),
                new LicenseServerComplianceViewModel(this, _dataModel),
                new ServerFinishedPageViewModel(this, _dataModel)
            };
        }

        public override void Initialize()
        {
            base.Initialize();

            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // First throws if the saved metadata holds no WizardState, so resuming requires
                // one to have been stored.
                var wizardState = (WizardState) InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (var page in Pages)
                {
                    // A page is enabled only if its assembly-qualified type name was saved in the
                    // wizard state.
                    page.Enabled = wizardState.Pages.Contains(page.GetType().AssemblyQualifiedName);

                    // Jump to the progress page
                    if (page is ProgressPageViewModel)
                    {
                        // Assigning CurrentPage here fires the change handler, which also switches
                        // Cancel to the rollback command; if several progress pages existed, the
                        // last one would win.
                        CurrentPage = page;
                    }
                }
            }

            // RefreshPage runs only when the wizard has at least one page.
            if (Pages.Count > 0)
            {
                RefreshPage();
            }
        }

        protected override void GoToPreWizardState()
        {
            Visible = Visibility.Hidden;

            // Release the mutex before the Autorun exits
            MetaInstallerApplication.ReleaseSingleInstanceMutex();

            // The autorun window is created once and reused. On first creation it becomes visible
            // only when its ready event reports true, and the Dispatcher.Invoke marshals that
            // change onto the window's thread.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                var serverAutoRunViewModel = new ServerAutoRunViewModel(this);
                MetaInstallerWpfApplication.AutoRunWindow = new AutorunWindow(serverAutoRunViewModel);
                serverAutoRunViewModel.AutoRunReadyEventHandler += b =>
                {
                    if (b)
                    {
                        MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(
                        () => { serverAutoRunViewModel.Visible = Visibility.Visible; });
                    }
                };
            }
            else
            {
                // The reused window's DataContext must be a ServerAutoRunViewModel, otherwise this
                // cast throws.
                var serverAutoRunViewModel = (ServerAutoRunViewModel)MetaInstallerWpfApplication.AutoRunWindow.DataContext;
                serverAutoRunViewModel.Visible = Visibility.Visible;
            }
        }
    }
}
