/*
 * Main window view model for the user credential installer wizard. It builds a fixed sequence of
 * pages over one shared data model, and when an interrupted installation resumes it restores which
 * pages are enabled and jumps to the progress page. Before the wizard starts it hides itself and
 * shows the autorun window. The install action defaults to the installation manager's DoAction,
 * and the progress page receives both that action and the page list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Unity;
using Obrotro.MetaInstaller.UI.Common;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.UserCredential.ViewModels
{
    public class UserCredentialMainWindowViewModel : MainWindowViewModel
    {
        private readonly UserCredentialDataModel _dataModel;
        private readonly DoInstall _installAction;

        public UserCredentialMainWindowViewModel(IUnityContainer container, UserCredentialDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion) : base(container, shortApplicationNameWithVersion)
        {
            // A data model is required because every page created in CreatePages shares it.
            if (dataModel == null)
                throw new ArgumentNullException("dataModel");

            _dataModel = dataModel;
            // A null install action falls back to the manager's DoAction, so callers pass one only
            // to substitute it.
            _installAction = installAction ?? new DoInstall(InstallationEnvironment.Manager.DoAction);

            ExitAction = CoreUtilities.ExitAction;
        }

        protected override IEnumerable<WizardPage> CreatePages()
        {
            // The array order is the wizard order. The progress page also receives Pages and the
            // install action, and Initialize later finds that page by type when resuming.
            return new WizardPage[]
                {
                    new EulaPageViewModel(this, _dataModel),
                    new ComponentPageViewModel(this, _dataModel),
                    new FirewallPageViewModel(this, _dataModel),
                    new SummaryPageViewModel(this, _dataModel),
                    new ProgressPageViewModel(this, _dataModel, Pages, _installAction),
                    new FinishedPageViewModel(this, _dataModel),
                };
        }

        public override void Initialize()
        {
            base.Initialize();

            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // First throws if the saved metadata holds no WizardState, so resuming requires
                // that state to have been stored.
                var resumeState =
                    (WizardState)
                    InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (WizardPage page in Pages)
                {
                    // A page is enabled only if its assembly-qualified type name was saved, so
                    // renaming or moving a page class disables that page on resume.
                    page.Enabled = resumeState.Pages.Contains(page.GetType().AssemblyQualifiedName);
                    if (page is ProgressPageViewModel)
                    {
                        // Resuming always lands on the progress page, whatever page was current
                        // before.
                        CurrentPage = page;
                    }
                }
            }

            // The page refresh runs on both paths, after any resume changes to enabled pages and
            // the current page.
            RefreshPage();
        }

        protected override void GoToPreWizardState()
        {
            Visible = Visibility.Hidden;
            MetaInstallerApplication.ReleaseSingleInstanceMutex();
            // The autorun window is created once and kept in a static field. Later calls only make
            // its existing view model visible again, casting its DataContext to
            // UserCredentialAutoRunViewModel.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                var viewModel = new UserCredentialAutoRunViewModel(this);
                MetaInstallerWpfApplication.AutoRunWindow = new AutorunWindow(viewModel);
                // A newly created window stays hidden until the view model reports ready with
                // true; a false report leaves it hidden.
                viewModel.AutoRunReadyEventHandler += b =>
                    {
                        if (b)
                        {
                            // Visible is set through the window's Dispatcher so the change runs on
                            // the thread that owns the window, whichever thread raised the ready
                            // event.
                            MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(() =>
                                {
                                    viewModel.Visible = Visibility.Visible;
                                });
                        }
                    };
            }
            else
            {
                ((UserCredentialAutoRunViewModel) MetaInstallerWpfApplication.AutoRunWindow.DataContext).Visible = Visibility.Visible;
            }
        }
    }
}
