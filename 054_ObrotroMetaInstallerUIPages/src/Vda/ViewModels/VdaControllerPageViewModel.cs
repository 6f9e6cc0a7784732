/*
 * Drives the delivery-controller page of the VDA wizard, where the user picks how controller
 * addresses are supplied: later, as typed registry entries, from an Active Directory site, or by
 * MCS. The chosen option is written straight through to VdaDataModel and the broker agent
 * component. A property-changed hook then recomputes the Next button and, for Active Directory,
 * starts a background site lookup whose results fill a read-only list bound to the view.
 * PageValidate copies the controller names and farm GUID aside before clearing one of them, and
 * PageActivate restores them when the page is shown again, so the two must stay paired. The MCS
 * option is added or removed on each activation depending on whether MCS is installed or offered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Obrotro.Console.CommonControls;
using Obrotro.Console.CommonControls.Commands;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Server.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    public class VdaControllerPageViewModel : ServerControllerPageViewModel, IDisposable
    {
        #region fields
        /// <summary>
        /// Backing list for the Active Directory sites; only this class adds to it, and the view
        /// sees it through the read-only wrapper ActiveDirectoryAddresses.
        /// </summary>
        private readonly ObservableCollection<ActiveDirectoryXdSiteViewModel> _writableActiveDirectoryAddresses;
        /// <summary>
        /// Runs the AD site lookup off the UI thread; its DoWork result is either a site dictionary
        /// or the exception that was caught.
        /// </summary>
        private readonly BackgroundWorker _adLookupWorker;
        /// <summary>
        /// Copies of the user preference values taken in PageValidate so that PageActivate can put
        /// them back; an empty string means there is nothing to restore.
        /// </summary>
        private string _backupFarmGuid = string.Empty;
        private string _backupControllers = string.Empty;
        /// <summary>
        /// The constructor indexes this list by the cast AddressType enum, so the positions must
        /// match the enum's numeric values; other code also relies on index 1 being the registry
        /// option and index 3 being MCS.
        /// </summary>
        private ObservableCollection<VdaControllerOption> _vdaControllerComboOptions =
            new ObservableCollection<VdaControllerOption>(new ObservableCollection<VdaControllerOption>(){
                    new VdaControllerOption(PageStrings.ControllerPage_Combo_Later, ViewModels.AddressType.ConfigureLater),
                    new VdaControllerOption(PageStrings.ControllerPage_Combo_Registry_Based, ViewModels.AddressType.RegistryBasedEntry),
                    new VdaControllerOption(PageStrings.ControllerPage_Combo_AD, ViewModels.AddressType.ActiveDirectory),
                    new VdaControllerOption(PageStrings.ControllerPage_Combo_MCS, ViewModels.AddressType.McsProvided),
                });
        private VdaControllerOption _addressType;
        /// <summary>
        /// True while a lookup is in flight, so the worker is never started twice; BackgroundWorker
        /// rejects RunWorkerAsync while it is busy.
        /// </summary>
        private bool _readingActiveDirectory;
        private bool _adNoControllersFound;
        private bool _showRetryButton;
        private string _adErrorMessage;

        /// <summary>
        /// Bound to the retry button that is shown after a failed or empty AD lookup.
        /// </summary>
        public SimpleParameterCommand RetryAdSearchCommand { get; private set; }

        private bool _disposed;

        #endregion

        public VdaControllerPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // Set before the property-changed handlers are registered below, so this first
            // selection neither starts an AD lookup nor touches the Next button; the setter still
            // updates the data model and the broker agent flag.
            AddressType = _vdaControllerComboOptions[(int)VdaDataModel.AddressType];
            ReadingActiveDirectory = false;

            _adLookupWorker = new BackgroundWorker();
            _adLookupWorker.DoWork += LookupAddressFromAd;
            _adLookupWorker.RunWorkerCompleted += LookupAddressFromAdCompleted;

            _writableActiveDirectoryAddresses = new ObservableCollection<ActiveDirectoryXdSiteViewModel>();
            ActiveDirectoryAddresses = new ReadOnlyObservableCollection<ActiveDirectoryXdSiteViewModel>(_writableActiveDirectoryAddresses);
            PageTitle = PageStrings.ControllerPage_PageTitle;
            NavigationTitle = PageStrings.ControllerPage_NavigationTitle;


            // From here on, changing the option runs AddressTypeChanged, and selecting a site or
            // editing the registry address list re-evaluates the Next button.
            RegisterOnPropertyChangedHandler(() => AddressType, AddressTypeChanged);
            RegisterOnPropertyChangedHandler(() => CurrentActiveDirectoryAddress, UpdateNextButtonState);
            RegistryBasedAddresses.CollectionChanged += (sender, eventArgs) => { 
                UpdateNextButtonState(); 
            };
            
            RetryAdSearchCommand = new SimpleParameterCommand(RetryAdSearchExecute);

        }

        #region properties

        /// <summary>
        /// The base DataModel cast with "as", so it is null when the model is not a VdaDataModel.
        /// </summary>
        private VdaDataModel VdaDataModel
        {
            get { return DataModel as VdaDataModel; }
        }

        public VdaControllerOption AddressType
        {
            get { return _addressType; }
            set
            {
                // A null selection falls back to index 1, which is the registry-based option while
                // the list keeps its initial order.
                if (value == null)
                {
                    value = _vdaControllerComboOptions[1];
                }
                VdaDataModel.AddressType = value.TypeOfAddress;
                // Only the MCS option sets the broker agent's McsProvidedSelected flag; every
                // other option clears it.
                if (value.TypeOfAddress == ViewModels.AddressType.McsProvided)
                {
                    BrokerAgentComponent.McsProvidedSelected = true;
                }
                else
                {
                    BrokerAgentComponent.McsProvidedSelected = false;
                }
                // The value is stored and the change raised only after the side effects above, so
                // handlers see the data model already updated.
                OnPropertyChanged(ref _addressType, value, () => AddressType);
            }
        }

        public bool AdNoControllersFound
        {
            get { return _adNoControllersFound; }
            set
            {
                OnPropertyChanged(ref _adNoControllersFound, value, () => AdNoControllersFound);
            }
        }
        public bool ShowRetryButton
        {
            get { return _showRetryButton; }
            set
            {
                OnPropertyChanged(ref _showRetryButton, value, () => ShowRetryButton);
            }
        }
        public string AdErrorMessage
        {
            get { return _adErrorMessage; }
            set
            {
                OnPropertyChanged(ref _adErrorMessage, value, () => AdErrorMessage);
            }
        }
        public ReadOnlyObservableCollection<ActiveDirectoryXdSiteViewModel> ActiveDirectoryAddresses { get; private set; }

        public bool ReadingActiveDirectory
        {
            get { return _readingActiveDirectory; }
            set
            {
                OnPropertyChanged(ref _readingActiveDirectory, value, () => ReadingActiveDirectory);
            }
        }

        /// <summary>
        /// There is no private field here: the selected site lives in VdaDataModel.SiteGuid, which
        /// is also where the lookup reads its GUID from.
        /// </summary>
        public ActiveDirectoryXdSiteViewModel CurrentActiveDirectoryAddress
        {
            get { return VdaDataModel.SiteGuid; }
            set
            {
                OnPropertyChanged(() => VdaDataModel.SiteGuid, value, () => CurrentActiveDirectoryAddress);
            }
        }

        /// <summary>
        /// The live list is exposed, so items that PageActivate adds or removes appear in the bound
        /// combo box.
        /// </summary>
        public ObservableCollection<VdaControllerOption> ComboOptions
        {
            get { return _vdaControllerComboOptions; }
        }

        #endregion

        #region methods

        /// <summary>
        /// Starts the AD lookup only when Active Directory is chosen, the site list is empty and no
        /// lookup is running; later switches reuse the loaded sites, and a failed lookup is retried
        /// through RetryAdSearchCommand.
        /// </summary>
        private void AddressTypeChanged()
        {
            if (AddressType.TypeOfAddress == ViewModels.AddressType.ActiveDirectory)
            {
                if (ActiveDirectoryAddresses.Count == 0 && !ReadingActiveDirectory)
                {
                    ReadingActiveDirectory = true;
                    _adLookupWorker.RunWorkerAsync();
                }
            }
            UpdateNextButtonState();
        }

        /// <summary>
        /// Next is allowed for registry entries only with at least one address and no edit in
        /// progress, for Active Directory only once a site with a non-empty GUID is selected, and
        /// always for Configure later and MCS.
        /// </summary>
        protected override void UpdateNextButtonState()
        {
            if (AddressType == null)
            {
                NextButtonEnabled = false;
                return;
            }
            switch (AddressType.TypeOfAddress)
            {
                case ViewModels.AddressType.RegistryBasedEntry:
                    NextButtonEnabled = RegistryBasedAddresses.Count != 0 && !Editing;
                    break;
                case ViewModels.AddressType.ActiveDirectory:
                    NextButtonEnabled = CurrentActiveDirectoryAddress.Guid != Guid.Empty;
                    break;
                default:
                    NextButtonEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Restores a value only when a backup exists and the preference is now empty; for example,
        /// leaving with Active Directory blanks ControllerNames, and activating the page again puts
        /// the saved names back.
        /// </summary>
        public override Result PageActivate(WizardOperation action)
        {
            // Back button activate.
            if (!string.IsNullOrEmpty(_backupControllers))
            {
                if (string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    InstallationEnvironment.UserPrefs.ControllerNames = _backupControllers;
                }
            }
            if (!string.IsNullOrEmpty(_backupFarmGuid))
            {
                if (string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.FarmGuid))
                {
                    InstallationEnvironment.UserPrefs.FarmGuid = _backupFarmGuid;
                }
            }
            TestControllersAsync();
            var mcsOptionEnabled = false;

            // MCS is offered when its component already has a version installed; otherwise it
            // depends on whether an offered XDS or RDS group contains it, and the last such group
            // in the loop decides the result.
            var mcsComponent = InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent));

            if (mcsComponent != null && mcsComponent.AVersionIsInstalled)
            {
                mcsOptionEnabled = true;
            }
            else
            {
                foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
                {
                    if (group is XdsComponentGroup || group is RdsComponentGroup)
                    {
                        mcsOptionEnabled = group.Components.Any(
                            component => component is MpsComponent);
                    }
                }
            }

            if (mcsOptionEnabled)
            {
                // Added at the end only if absent, so repeated activations never duplicate it.
                if (!_vdaControllerComboOptions.Any(x => x.TypeOfAddress.Equals(ViewModels.AddressType.McsProvided)))
                {
                    _vdaControllerComboOptions.Add(new VdaControllerOption(PageStrings.ControllerPage_Combo_MCS, ViewModels.AddressType.McsProvided));
                }
            }
            else
            {
                if (_vdaControllerComboOptions.Any(x => x.TypeOfAddress.Equals(ViewModels.AddressType.McsProvided)))
                {
                    // Moves an MCS selection to the registry option before the entry is removed,
                    // so the combo box is never left pointing at a removed item.
                    if (AddressType.TypeOfAddress == ViewModels.AddressType.McsProvided)
                    {
                        AddressType = _vdaControllerComboOptions[1];
                    }
                    // Index 3 is the MCS entry only while the four options keep their original
                    // order.
                    _vdaControllerComboOptions.Remove(_vdaControllerComboOptions[3]);
                }
            }
            // Recomputed here because the selection or the list may have changed above.
            UpdateNextButtonState();
            return base.PageActivate(action);
        }

        /// <summary>
        /// Takes the preference snapshot first, then acts per option: Active Directory clears
        /// ControllerNames; Configure later on Next asks the user to confirm going on without a
        /// controller; registry entries on Next prompt only if an address failed its connection
        /// test; every other case, including those two options on Back and MCS, clears FarmGuid.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            // Back navigation validate.
            _backupControllers = InstallationEnvironment.UserPrefs.ControllerNames;
            _backupFarmGuid = InstallationEnvironment.UserPrefs.FarmGuid;


            if (AddressType.TypeOfAddress == ViewModels.AddressType.ActiveDirectory)
            {
                InstallationEnvironment.UserPrefs.ControllerNames = string.Empty;
            }
            else if (AddressType.TypeOfAddress == ViewModels.AddressType.ConfigureLater && action == WizardOperation.Next)
            {
                var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                var messageDialogService = InstallationEnvironment.Container.Resolve<Obrotro.Console.CommonControls.Services.IMessageDialog>();
                Collection<string> buttons = new Collection<string> { PageStrings.Button_Yes, PageStrings.Button_No };
                // The buttons are Yes then No, with index 1 (No) as the default; any answer other
                // than index 0 (Yes) cancels and keeps the user on the page.
                var res = messageDialogService.ShowMessage(host, Obrotro.Console.CommonControls.Services.MessageDialogIcon.None, PageStrings.ConfigureVdaPage_NoDeliveryControllerSpecified, buttons, 1);
                if (res != 0)
                {
                    return Result.Cancel;
                }
            }
            else if (AddressType.TypeOfAddress == ViewModels.AddressType.RegistryBasedEntry && action == WizardOperation.Next)
            {
                // With no VDA model there is nothing to record, so the base validation decides on
                // its own.
                if (VdaDataModel == null) return base.PageValidate(action);
                VdaDataModel.VdaControllerAddressType = AddressType.TypeOfAddress;
                // Only an address whose TestOnAddSuccess is false triggers the prompt; an empty
                // address list passes.
                if (VdaDataModel.ControllerAddresses.All(t => t.TestOnAddSuccess != false))
                {
                    return base.PageValidate(action);
                }

                var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                var messageDialogService = InstallationEnvironment.Container.Resolve<Obrotro.Console.CommonControls.Services.IMessageDialog>();
                Collection<string> buttons = new Collection<string> { PageStrings.Button_Yes, PageStrings.Button_No };
                var res = messageDialogService.ShowMessage(host, Obrotro.Console.CommonControls.Services.MessageDialogIcon.None, PageStrings.ConfigureVdaPage_FailedToConnectToDeliveryController, buttons, 1);
                if (res != 0)
                {
                    return Result.Cancel;
                }
            }
            else
            {
                InstallationEnvironment.UserPrefs.FarmGuid = string.Empty;
            }
            // Reached by the branches that do not return early; it records the option so that
            // later stages see the type the user chose.
            VdaDataModel.VdaControllerAddressType = AddressType.TypeOfAddress;
            return base.PageValidate(action);
        }

        #region ad lookup

        /// <summary>
        /// Runs on the worker thread and reads the selected site's GUID from the data model; an
        /// exception is returned as the result instead of being thrown, so the completed handler
        /// tells the two outcomes apart by type.
        /// </summary>
        private void LookupAddressFromAd(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            lock (ActiveDirectoryAddresses)
            {
                try
                {
                    doWorkEventArgs.Result = CoreUtilities.LookupActiveDirectorySites(CurrentActiveDirectoryAddress.Guid);
                }
                catch (Exception ex)
                {
                    doWorkEventArgs.Result = ex;
                }
            }
        }
        /// <summary>
        /// An InvalidOperationException is shown as the machine-or-user-not-in-AD message and any
        /// other exception as a formatted message with its text; in both cases the list is emptied
        /// and the retry button is shown.
        /// </summary>
        private void LookupAddressFromAdCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result is Exception) //Error occurred while getting AD controllers
            {
                ReadingActiveDirectory = false;
                var exception = (Exception)e.Result;
                ShowRetryButton = true;
                if (exception is InvalidOperationException)
                {
                    AdErrorMessage = PageStrings.ControllerPage_MachineOrUserNotInAd;
                }
                else
                {
                    string message = string.Format(CultureInfo.CurrentCulture, PageStrings.ControllerPage_ErrorDuringAdLookup, exception.Message);
                    AdErrorMessage = message;
                }
                _writableActiveDirectoryAddresses.Clear();
                AdNoControllersFound = true;
            }
            else
            {
                var adresult = (IDictionary<Guid, string>)e.Result;

                //At this stage the GUID is known but the site name is not. Update the site name before continuing.
                //This will also update the preserved selection in the site GUID drop-down.
                string siteName;
                // Only a non-empty saved GUID that appears in the results gets its site name
                // filled in.
                if (!CurrentActiveDirectoryAddress.Guid.Equals(Guid.Empty) && adresult.TryGetValue(CurrentActiveDirectoryAddress.Guid, out siteName))
                {
                    // A saved site guid that is not among the returned sites keeps its name.
                    CurrentActiveDirectoryAddress.Name = siteName;
                }

                if (adresult.Count > 0)
                {
                    // Example: if the saved GUID matches the second returned site, the selection
                    // switches to that new list item, so the combo box shows it as selected rather
                    // than a separate object with the same GUID.
                    foreach (var entry in adresult)
                    {
                        _writableActiveDirectoryAddresses.Add(new ActiveDirectoryXdSiteViewModel(entry.Key, entry.Value));

                        //The site may have been recovered from the user preferences - update this site's selection in the UI control.
                        if (CurrentActiveDirectoryAddress.Guid.Equals(entry.Key))
                        {
                            CurrentActiveDirectoryAddress = _writableActiveDirectoryAddresses.Last();
                        }
                    }
                    ShowRetryButton = false;
                    AdNoControllersFound = false;
                }
                else
                {
                    // An empty result is treated like an error in the UI: the retry button is
                    // shown together with a no-controllers message.
                    AdNoControllersFound = true;
                    ShowRetryButton = true;
                    AdErrorMessage = PageStrings.ControllerPage_NoControllersFoundInAD;
                }
            }
            // Cleared on every path so that AddressTypeChanged and the retry command can start
            // another lookup.
            ReadingActiveDirectory = false;
        }

        /// <summary>
        /// Checks only that no lookup is running, not whether sites are already loaded.
        /// </summary>
        private void RetryAdSearchExecute(object o)
        {
            if (!ReadingActiveDirectory)
            {
                ReadingActiveDirectory = true;
                _adLookupWorker.RunWorkerAsync();
            }
        }

        #endregion

        /// <summary>
        /// The page appears only for a fresh install where no RDS, XDS or RemotePC group is already
        /// installed, or when adding components; in both cases it is skipped while an interrupted
        /// install is resuming, and it needs the VDA component to be installable here. Upgrades
        /// always skip it.
        /// </summary>
        public override bool GetPageState()
        {
            if (InstallationEnvironment.Upgrading)
            {
                return false;
            }
            var isBaseComponentInstalled = BaseDataModel.ComponentGroups.Any(
            component => (component.ComponentGroup is RdsComponentGroup || component.ComponentGroup is XdsComponentGroup || component.ComponentGroup is Obrotro.MetaInstaller.RemotePC.ComponentGroups.RemotePCComponentGroup) && component.ComponentGroup.InstallationStatus() == Obrotro.MetaInstaller.InstallState.Installed);
            // Checks the server variant IcaTS when ServerVdaInstallation is set, and otherwise the
            // workstation IcaWS.
            var vdaComponent = (!IcaWS.ServerVdaInstallation)
                ? (InstallableComponent)InstallationEnvironment.Manager.GetComponent<Obrotro.MetaInstaller.Vda.Components.IcaWS>()
                : (InstallableComponent)InstallationEnvironment.Manager.GetComponent<Obrotro.MetaInstaller.Vda.Components.IcaTS>();
            if ((InstallationEnvironment.InstallationMode == InstallMode.Install && !isBaseComponentInstalled) || InstallationEnvironment.InstallationMode == InstallMode.AddComponents)
            {
                return !InstallationEnvironment.UserPrefs.InstallationResuming && vdaComponent.CanInstallOnThisMachine();
            }
            return false;
        }
        #endregion
        #region IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The usual dispose pattern: only the explicit Dispose path releases the worker, and the
        /// flag turns repeated calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _adLookupWorker.Dispose();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
