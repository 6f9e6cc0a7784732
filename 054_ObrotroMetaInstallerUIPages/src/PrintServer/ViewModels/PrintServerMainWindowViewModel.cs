/*
 * Builds and drives the Print Server install wizard, which has EULA, component, firewall, summary,
 * progress and finished pages. Initialize resumes an interrupted installation by enabling only the
 * pages named in the saved WizardState and jumping to the progress page. GoToPreWizardState hides
 * the wizard, releases the single-instance mutex, and shows a print server autorun window that is
 * created once and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.PrintServer.ViewModels
{
    public class PrintServerMainWindowViewModel : MainWindowViewModel
    {
        private readonly PrintServerDataModel _dataModel;
        private readonly DoInstall _installAction;

        public PrintServerMainWindowViewModel(IUnityContainer container,
            PrintServerDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null) throw (new ArgumentNullException("dataModel"));

            _dataModel = dataModel;
            // A null installAction falls back to the installation manager's DoAction.
            _installAction = installAction ?? (InstallationEnvironment.Manager.DoAction);
            ExitAction = CoreUtilities.ExitAction;
        }

        /// <summary>
        /// Pages run in this order; the progress page gets the Pages collection and the install
        /// action it runs.
        /// </summary>
        protected override IEnumerable<WizardPage> CreatePages()
        {
            return new WizardPage[] {
                new EulaPageViewModel(this, _dataModel),
                new ComponentPageViewModel(this, _dataModel),
                new FirewallPageViewModel(this, _dataModel),
                new SummaryPageViewModel(this, _dataModel),
                new ProgressPageViewModel(this, _dataModel, Pages, _installAction),
                new FinishedPageViewModel(this, _dataModel)
            };
        }

        public override void Initialize()
        {
            base.Initialize();

            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // First throws when resuming is flagged but no WizardState is stored in the
                // metadata.
                WizardState resumeState =
                    (WizardState) InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (WizardPage page in Pages)
                {
                    // Pages whose assembly-qualified type name is missing from the saved state are
                    // disabled; the progress page is made current regardless.
                    page.Enabled = resumeState.Pages.Contains(page.GetType().AssemblyQualifiedName);
                    if (page is ProgressPageViewModel)
                    {
                        CurrentPage = page;
                    }
                }
            }
            RefreshPage();
        }

        protected override void GoToPreWizardState()
        {
            Visible = System.Windows.Visibility.Hidden;
            MetaInstallerApplication.ReleaseSingleInstanceMutex();

            // Later calls reuse the stored window and cast its DataContext to
            // PrintServerAutoRunViewModel.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                var viewModel = new PrintServerAutoRunViewModel(this);
                MetaInstallerWpfApplication.AutoRunWindow =
                    new Pages.Common.Views.AutorunWindow(viewModel);

                // Visibility changes only when the ready event passes true, and the change goes
                // through the window's Dispatcher.Invoke so it runs on that window's thread.
                viewModel.AutoRunReadyEventHandler += b =>
                {
                    if (b)
                        MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            viewModel.Visible = System.Windows.Visibility.Visible;
                        }));
                };
            }
            else
            {
                ((PrintServerAutoRunViewModel) MetaInstallerWpfApplication.AutoRunWindow.DataContext).Visible =
                    System.Windows.Visibility.Visible;
            }
        }
    }
}
