#region

using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;

#endregion

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    public class SRMainWindowViewModel : MainWindowViewModel
    {
        private readonly SRDataModel _dataModel;
        private readonly DoInstall _installAction;

        public SRMainWindowViewModel(IUnityContainer container, SRDataModel dataModel, DoInstall installAction, string shortApplicationNameWithVersion)
            : base(container, shortApplicationNameWithVersion)
        {
            if (dataModel == null)
            {
                throw new ArgumentNullException("dataModel");
            }

            _dataModel = dataModel;
            // When no install action is supplied, the environment manager's default action is
            // used.
            _installAction = installAction ?? InstallationEnvironment.Manager.DoAction;

            ExitAction = CoreUtilities.ExitAction;
        }

        protected override IEnumerable<WizardPage> CreatePages()
        {
            // The order of this array is the wizard's page order. The progress page receives Pages
            // so it can see the other pages.
            return new WizardPage[]
                    {
                        new EulaPageViewModel(this, _dataModel),
                        new SRComponentPageViewModel(this, _dataModel),
                        new SRFeaturesPageViewModel(this, _dataModel),
                        new SRDatabaseAndServerConfigPageViewModel(this, _dataModel),
                        new SRLoggingConfigPageViewModel(this, _dataModel),
                        new SRAgentConfigPageViewModel(this, _dataModel),
                        new SummaryPageViewModel(this, _dataModel),
                        new ProgressPageViewModel(this, _dataModel, Pages, _installAction),
                        new FinishedPageViewModel(this, _dataModel),
                    };
        }

        public override void Initialize()
        {
            base.Initialize();

            // this is a special case where the wizard has launched in resume mode after a reboot and needs to initialize itself each page that has already been seen.
            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // pull out the wizard state from the userpreferences - it needs special handling since it's not a simple object
                var wizardState = (WizardState)InstallationEnvironment.UserPrefs.Metadata.Where(metadata => metadata is WizardState).First();

                // loop though all the pages
                foreach (var page in Pages)
                {
                    // a page is enabled only if it was recorded in the saved wizard state
                    page.Enabled = wizardState.Pages.Contains(page.GetType().AssemblyQualifiedName);
                    if (page is ProgressPageViewModel)
                    {
                        // Resuming always lands on the progress page, whatever page was current
                        // before the reboot.
                        CurrentPage = page;
                    }
                }
            }

            RefreshPage();
        }

        protected override void GoToPreWizardState()
        {
            Visible = System.Windows.Visibility.Hidden;
            // The mutex is released so the launcher can start the installer again.
            MetaInstallerApplication.ReleaseSingleInstanceMutex(); // because autorun can optionally launch the MetaInstaller
            
            // The window goes back to the autorun state instead of closing.
            if (MetaInstallerWpfApplication.AutoRunWindow == null)
            {
                // The launcher window is created once and reused on later returns.
                var autorunVm = new SRAutoRunViewModel(this);

                // create it, but don't show it. It will show itself when it's ready though.

                MetaInstallerWpfApplication.AutoRunWindow = new Common.Views.AutorunWindow(autorunVm);
                // if the autorun window says we're good to show, then show it.

                autorunVm.AutoRunReadyEventHandler += isReady =>
                {
                    if (isReady)
                    {
                        // The AutoRun Window needs to be initialized on the GUI thread before being shown
                        MetaInstallerWpfApplication.AutoRunWindow.Dispatcher.Invoke(new Action(() =>
                        {
                            autorunVm.Visible = System.Windows.Visibility.Visible;
                        }));
                    }
                };
            }
            else
            {
                ((SRAutoRunViewModel)MetaInstallerWpfApplication.AutoRunWindow.DataContext).Visible = System.Windows.Visibility.Visible;
            }
        }
    }
}
