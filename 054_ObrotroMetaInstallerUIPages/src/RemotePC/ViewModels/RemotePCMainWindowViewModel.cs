/*
 * Drives the RemotePC installation wizard over one shared VdaDataModel. The constructor keeps the
 * data model, an install action and the exit action. CreatePages builds a fixed nine-page sequence
 * in which every page shares this view model and the data model. Initialize runs base
 * initialization and, when an installation is resuming, enables only the pages recorded in the
 * saved WizardState and selects the progress page. GoToPreWizardState hides this window and shows
 * the auto-run window, which is created on first use and reused after that.
 */
namespace Obrotro.MetaInstaller.UI.Pages.RemotePC.ViewModels
{
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.Pages.Common.Views;
    using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;
    using Unity;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    public class RemotePCMainWindowViewModel : MainWindowViewModel
    {
        private readonly DoInstall _installAction;
        private VdaDataModel _dataModel;

        public RemotePCMainWindowViewModel(IUnityContainer container, VdaDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            _dataModel = dataModel;
            // A null install action falls back to the manager's DoAction, so callers may pass null
            // to get the default.
            _installAction = installAction ?? InstallationEnvironment.Manager.DoAction;
            ExitAction = CoreUtilities.ExitAction;
        }

        protected override IEnumerable<WizardPage> CreatePages()
        {
            // The progress page is the only page handed the Pages collection and the install
            // action.
            return new WizardPage[]
                {
                    new ComponentPageViewModel(this, _dataModel),
                    new VdaControllerPageViewModel(this, _dataModel),
                    new PortPageViewModel(this, _dataModel),
                    new VdaFeaturesPageViewModel(this, _dataModel),
                    new FirewallPageViewModel(this, _dataModel),
                    new VdaSummaryPageViewModel(this, _dataModel),
                    new ProgressPageViewModel(this, _dataModel, Pages, _installAction),
                    new CeipPageViewModel(this, _dataModel),
                    new FinishedPageViewModel(this, _dataModel)
                };
        }

        public override void Initialize()
        {
            base.Initialize();

            // When resuming, the saved metadata must hold a WizardState; First() throws
            // InvalidOperationException if none is present.
            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // Which components were already installed
                WizardState state = (WizardState)InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                foreach (WizardPage page in Pages)
                {
                    // Pages are matched by assembly-qualified type name, so the check is per page
                    // type: a page stays enabled only if its type was saved.
                    page.Enabled = state.Pages.Contains(page.GetType().AssemblyQualifiedName);

                    // The progress page becomes the current page whether or not the line above
                    // enabled it.
                    if (page is ProgressPageViewModel)
                    {
                        CurrentPage = page;
                    }
                }
            }

            // RefreshPage is skipped when there are no pages.
            if (Pages.Count > 0)
            {
                RefreshPage();
            }
        }

        protected override void GoToPreWizardState()
        {
            Visible = Visibility.Hidden;
            // The single-instance mutex is released as soon as the wizard window is hidden.
            MetaInstallerApplication.ReleaseSingleInstanceMutex();
            // The auto-run window is created once and kept on MetaInstallerWpfApplication; later
            // calls reuse it through its data context.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                RemotePCAutoRunViewModel autoRunModel = new RemotePCAutoRunViewModel(this);
                MetaInstallerWpfApplication.AutoRunWindow = new AutorunWindow(autoRunModel);

                // Only a true ready signal makes the auto-run model visible, and the change is
                // sent through the window's Dispatcher so it runs on that window's thread even if
                // the event is raised on another.
                autoRunModel.AutoRunReadyEventHandler += (b =>
                {
                    if (b == true)
                    {
                        MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            autoRunModel.Visible = Visibility.Visible;
                        }));
                    }
                });
            }
            else
            {
                // The cast expects the existing window to carry a RemotePCAutoRunViewModel data
                // context; any other type throws InvalidCastException.
                RemotePCAutoRunViewModel autoRunModel = (RemotePCAutoRunViewModel)MetaInstallerWpfApplication.AutoRunWindow.DataContext;
                autoRunModel.Visible = Visibility.Visible;
            }
        }
    }
}
