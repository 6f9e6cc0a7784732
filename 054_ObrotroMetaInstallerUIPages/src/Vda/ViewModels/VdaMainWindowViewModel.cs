/*
 * Builds and runs the VDA installation wizard window. It fixes the page sequence, hands the shared
 * data model to every page and the install action to the progress page, and when resuming jumps
 * straight to progress. Leaving the wizard hides it and shows a single autorun window instead,
 * which is created once and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Common.Views;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    public class VdaMainWindowViewModel : MainWindowViewModel
    {
        private VdaDataModel _dataModel;
        private readonly DoInstall _installAction;

        public VdaMainWindowViewModel(IUnityContainer container, VdaDataModel dataModel,
            DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null) throw new ArgumentNullException("dataModel");
            _dataModel = dataModel;

            // A null installAction falls back to the installation manager's DoAction.
            _installAction = installAction ?? InstallationEnvironment.Manager.DoAction;

            ExitAction = CoreUtilities.ExitAction;
        }

        protected override IEnumerable<WizardPage> CreatePages()
        {
            // Pages run in this array order; only the progress page also receives the page list
            // and the install action that does the work.
            return new WizardPage[] {
                new EnvironmentPageViewModel(this, _dataModel),
                new ComponentPageViewModel(this, _dataModel),
                new VdaOptionalComponentPageViewModel(this, _dataModel),
                new VdaControllerPageViewModel(this, _dataModel),
                new PortPageViewModel(this, _dataModel),
                new VdaFeaturesPageViewModel(this, _dataModel),
                new FirewallPageViewModel(this, _dataModel),
                new VdaSummaryPageViewModel(this, _dataModel),
                new ProgressPageViewModel(this, _dataModel, Pages, _installAction),
                new CeipPageViewModel(this, _dataModel),
                new FinishedPageViewModel(this, _dataModel),
            };
        }

        public override void Initialize()
        {
            base.Initialize();

            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // Resuming requires a WizardState entry in the saved metadata, since First throws
                // when there is none; a page stays enabled only if its assembly-qualified type
                // name was recorded in that state, and the progress page becomes the current page.
                var oldState = (WizardState)InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (var currentPage in Pages)
                {
                    currentPage.Enabled = oldState.Pages.Contains(currentPage.GetType().AssemblyQualifiedName);
                    if (currentPage is ProgressPageViewModel)
                    {
                        CurrentPage = currentPage;
                    }
                }
            }

            // RefreshPage runs only when at least one page exists.
            if (Pages.Count > 0)
            {
                RefreshPage();
            }
        }

        /// <summary>
        /// Hides this window and releases the single-instance mutex before autorun is shown; the
        /// autorun window is stored on the application, so later calls only make its existing view
        /// model visible.
        /// </summary>
        protected override void GoToPreWizardState()
        {
            Visible = Visibility.Hidden;
            MetaInstallerApplication.ReleaseSingleInstanceMutex();
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                var viewModel = new VdaAutoRunViewModel(this);

                MetaInstallerWpfApplication.AutoRunWindow = new AutorunWindow(viewModel);

                // The new autorun view becomes visible only after it reports ready with true, and
                // the change is made through the window's Dispatcher.
                viewModel.AutoRunReadyEventHandler += (b =>
                {
                    if (b) MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(new Action(() =>
                    {
                        viewModel.Visible = Visibility.Visible;
                    }));
                });

                return;
            }

            ((VdaAutoRunViewModel)MetaInstallerWpfApplication.AutoRunWindow.DataContext).Visible = Visibility.Visible;
        }
    }
}
