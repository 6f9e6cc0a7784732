/*
 * Drives a wizard page where the user picks one of three mutually exclusive telemetry levels for
 * the license server component, and stores that choice in the installation user preferences. The
 * constructor decides whether the page takes part. The license server component group must be
 * selected and GetPageState must hold, and this is re-checked whenever the group's IsSelected
 * changes. An upgrade whose earlier configuration loads turns the page off. Each checkbox setter
 * clears the other two and enables Next, and the PropertyChanged handler maps whichever box became
 * true to a LicenseServerTelemetryData value. On MoveNext, validation configures the component
 * when some version of it is installed.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System.ComponentModel;

    using Obrotro.MetaInstaller.Server.ComponentGroups;
    using Obrotro.MetaInstaller.Server.Components;
    using Obrotro.MetaInstaller.WizardFramework;

    public sealed class LicenseServerComplianceViewModel : BasePageViewModel
    {
        /// <summary>
        /// Backing fields for the three choices; all start false, and a setter only clears the
        /// other two when its own box is set to true.
        /// </summary>
        private bool _callHomeChecked;
        private bool _ceipChecked;
        private bool _neitherChecked;

        /// <summary>
        /// Cache filled by GetLSComponent; PageValidate reads it and retries the lookup while it is
        /// still null.
        /// </summary>
        private LicenseServerComponent _lsComponent;

        /// <summary>
        /// Null when the data model has no LicenseServerComponentGroup view model, in which case
        /// the page is disabled outright.
        /// </summary>
        private ComponentGroupViewModel _licenseServerVM;

        public ComponentGroupViewModel LicenseServerVM
        {
            get { return _licenseServerVM; }
        }

        public LicenseServerComplianceViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = Resources.PageStrings.LicenseServerTelemetryPage_Title;
            NavigationTitle = Resources.PageStrings.LicenseServerTelemetryPage_NavigationTitle;
            // Subscribed before any checkbox can change, so every later check reaches the user
            // preferences through the handler.
            PropertyChanged += LicenseServerViewModelPropertyChanged;

            // Cannot go back from this page
            NextButtonEnabled = false;
            BackButtonEnabled = false;

            _licenseServerVM = BaseDataModel.GetComponentViewModel<LicenseServerComponentGroup>();
            if (_licenseServerVM != null)
            {
                // Enabled needs both conditions, e.g. the group selected during a Reconfigure that
                // is not an upgrade gives false.
                Enabled = _licenseServerVM.IsSelected && GetPageState();                
                // Recomputes Enabled each time the group's selection toggles, so deselecting the
                // license server elsewhere in the wizard drops this page.
                RegisterOnPropertyChangedHandler(() => LicenseServerVM.IsSelected, () =>
                {
                    Enabled = LicenseServerVM.IsSelected && GetPageState();                    
                });
            }
            else
            {
                Log.TraceMsg("LicenseServerTelemetry page not enabled - component group is null.");
                Enabled = false;
            }

            // Runs even when the group view model is null, and also primes the _lsComponent cache
            // used by PageValidate.
            var lsComp = GetLSComponent();
            // Short-circuit order matters: GetConfig is only called during an upgrade, and when it
            // returns true the page is disabled so the user is not asked again.
            if (lsComp != null && lsComp.LicenseServerUpgrading && lsComp.GetConfig())
            {
                lsComp.IsConfigured();
                Log.TraceMsg("LicenseServerTelemetry page not enabled - previous configuration is already set.");
                Enabled = false;
            }
        }

        /// <summary>
        /// Queries the installation manager on every call and overwrites the cache, logging an
        /// error when the lookup or cast yields null.
        /// </summary>
        private LicenseServerComponent GetLSComponent()
        {
            // Caches the component in _lsComponent, which PageValidate relies on; PageValidate
            // calls this method again when the field is still null.
            _lsComponent = InstallationEnvironment.Manager.GetComponent(typeof(LicenseServerComponent)) as LicenseServerComponent;
            if (_lsComponent == null)
            {
                Log.TraceErr("LicenseServerComplianceViewModel: ls component has been not initialized yet ");
            }
            return _lsComponent;
        }
        /// <summary>
        /// True for a fresh install or for any upgrade; Reconfigure or Remove without an upgrade
        /// gives false.
        /// </summary>
        public override bool GetPageState()
        {
            return (InstallationEnvironment.InstallationMode == InstallMode.Install) ||
                InstallationEnvironment.Upgrading;
        }
       
        /// <summary>
        /// Only a change to true writes a preference; the setters' own clearing of the other boxes
        /// to false leaves the stored value alone, so the last box checked wins.
        /// </summary>
        private void LicenseServerViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "CallHomeChecked":
                    if (CallHomeChecked)
                        InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Diagnostic;
                    break;
                case "CeipChecked":
                    if (CeipChecked)
                        InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Unidentified;
                    break;
                case "NeitherChecked":
                    if (NeitherChecked)
                        InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.None;
                    break;
            }
        }

        public bool CallHomeChecked
        {
            get { return _callHomeChecked; }
            set
            {
                // Any click, even an uncheck, enables Next; until the first click the user cannot
                // move forward.
                NextButtonEnabled = true;
                OnPropertyChanged(ref _callHomeChecked, value, () => CallHomeChecked);
                // Only checking clears the siblings, so unchecking can leave all three false.
                if (value)
                {
                    OnPropertyChanged(ref _ceipChecked, !value, () => CeipChecked);
                    OnPropertyChanged(ref _neitherChecked, !value, () => NeitherChecked);
                }
            }
        }
        public bool CeipChecked
        {
            get { return _ceipChecked; }
            set
            {
                NextButtonEnabled = true;
                OnPropertyChanged(ref _ceipChecked, value, () => CeipChecked);
                if (value)
                {
                    OnPropertyChanged(ref _callHomeChecked, !value, () => CallHomeChecked);
                    OnPropertyChanged(ref _neitherChecked, !value, () => NeitherChecked);
                }
            }
        }
        public bool NeitherChecked
        {
            get { return _neitherChecked; }
            set
            {
                NextButtonEnabled = true;
                // Here the siblings are cleared before NeitherChecked is raised, the reverse of
                // the other setters; the handler only acts on the property that became true, so
                // the stored preference is the same.
                if (value)
                {
                    OnPropertyChanged(ref _ceipChecked, !value, () => CeipChecked);
                    OnPropertyChanged(ref _callHomeChecked, !value, () => CallHomeChecked);
                }
                OnPropertyChanged(ref _neitherChecked, value, () => NeitherChecked);
            }
        }

        public override Result PageActivate(WizardOperation action)
        {
            // Outcome of the installation run, kept on the shared data model by the progress page.
            var result = BaseDataModel.Result;

            // Log whether the previous installation has succeeded or not
            if (result == InstallResult.Failed)
            {
                Log.TraceMsg("License Server Installed has failed. Jumping to next page");
                // After requesting the jump, activation still falls through to base.PageActivate
                // below.
                JumpToNextPage();
            }
            else
            {
                Log.TraceMsg("Installation successful proceeding to activate the LS telemetry page");
            }
            
            base.PageActivate(action);

            return Result.Success;
        }

        /// <summary>
        /// Page validator
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        public override Result PageValidate(WizardOperation action)
        {
            // Only forward navigation triggers configuration; any other operation just goes to the
            // base validator.
            if (action == WizardOperation.MoveNext)
            {
                if (_lsComponent == null)
                    GetLSComponent();
                // Configures only when some version of the license server is present, using the
                // manager's shared install context.
                if (_lsComponent != null && _lsComponent.AVersionIsInstalled)
                {
                    Log.TraceMsg("A version of LS is installed. Proceeding to configure");
                    _lsComponent.IsConfigured();
                    _lsComponent.Configure(InstallationEnvironment.Manager.InstallContext);
                }
            }

            base.PageValidate(action);

            return Result.Success;
        }
    }
}
