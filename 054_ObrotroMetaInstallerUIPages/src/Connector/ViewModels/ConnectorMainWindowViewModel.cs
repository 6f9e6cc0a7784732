/*
 * Builds and drives the Connector install wizard. CreatePages fixes the page order. Initialize
 * resumes an interrupted installation by enabling only the pages recorded in the saved WizardState
 * and jumping to the progress page. GoToPreWizardState hides this window and shows the connector
 * autorun window, creating it on first use. The install action is the one passed in, or the
 * installation manager's DoAction when that is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
{
    public class ConnectorMainWindowViewModel : MainWindowViewModel
    {
        private readonly ConnectorDataModel _dataModel;
        private readonly DoInstall _installAction;

        public ConnectorMainWindowViewModel(IUnityContainer container,
            ConnectorDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null) throw (new ArgumentNullException("dataModel"));

            _dataModel = dataModel;
            _installAction = installAction ?? (InstallationEnvironment.Manager.DoAction);
            ExitAction = CoreUtilities.ExitAction;
        }

        /// <summary>
        /// Pages run in this order; the progress page receives the Pages collection and the install
        /// action.
        /// </summary>
        protected override IEnumerable<WizardPage> CreatePages()
        {
            return new WizardPage[] {
                new EulaPageViewModel(this, _dataModel),
                new ConnectorX509PageViewModel(this, _dataModel),
                new ComponentPageViewModel(this, _dataModel),
                new ConnectorControllerPageViewModel(this, _dataModel),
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
                // First throws if resuming is flagged but the metadata holds no WizardState.
                WizardState resumeState =
                    (WizardState) InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (WizardPage page in Pages)
                {
                    // A page stays enabled only if its assembly-qualified type name was saved; the
                    // progress page becomes current whether or not it is enabled.
                    page.Enabled = resumeState.Pages.Contains(page.GetType().AssemblyQualifiedName);
                    if (page is ProgressPageViewModel)
                    {
                        CurrentPage = page;
                    }
                }
            }
            // Runs on both the fresh and the resumed path.
            RefreshPage();
        }

        protected override void GoToPreWizardState()
        {
            Visible = System.Windows.Visibility.Hidden;
            // The single-instance mutex is released when the wizard gives way to the autorun
            // window.
            MetaInstallerApplication.ReleaseSingleInstanceMutex();

            // The autorun window is created once and kept on MetaInstallerWpfApplication; later
            // calls only make its existing view model visible, casting its DataContext to
            // ConnectorAutoRunViewModel.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                var viewModel = new ConnectorAutoRunViewModel(this);
                MetaInstallerWpfApplication.AutoRunWindow =
                    new Pages.Common.Views.AutorunWindow(viewModel);

                // The new window becomes visible only when the ready event passes true, and the
                // change goes through the window's Dispatcher.Invoke so it runs on that window's
                // thread whichever thread raises the event.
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
                ((ConnectorAutoRunViewModel) MetaInstallerWpfApplication.AutoRunWindow.DataContext).Visible =
                    System.Windows.Visibility.Visible;
            }
        }
    }
}
