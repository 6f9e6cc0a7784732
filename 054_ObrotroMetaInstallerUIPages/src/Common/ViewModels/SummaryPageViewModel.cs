/*
 * Backs the installer's summary page. It gathers the data model's component groups, options,
 * controller addresses and firewall ports into bindable properties, and checks the user's choices
 * before the installer goes on. The constructor wraps the data model's collections and picks the
 * Next button text from the install mode. PageActivate then fills headers, visibility flags, port
 * strings and finally the screen reader summary, in that order because the summary reads the
 * values set before it. PageValidate runs on Next and walks a chain of checks (missing features,
 * the spooler, service shutdown on upgrade, locked processes), any of which can stop with Failure
 * or Cancel. Controller connection results are written to the shared user preferences on
 * activation and again on validation, and validation also sends them as an analytics event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using Obrotro.Console.CommonControls;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UI.Common.Converters;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.CommonUpgrade.ViewModels;
using Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;
using IUnityContainer = Unity.IUnityContainer;
using ResolverOverride = Unity.Resolution.ResolverOverride;
using Session = Obrotro.MetaInstaller.Analytics.Session;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class SummaryPageViewModel : BasePageViewModel
    {
        /// <summary>
        /// Cache filled lazily from the data model by the Prerequisites getter and replaced on each
        /// activation.
        /// </summary>
        private ReadOnlyObservableCollection<ComponentViewModel> _prerequisites;
        private bool _rebootNeeded;
        private string _currentStateDescription;
        /// <summary>
        /// Holds either a label followed by the comma separated port list, or the "#HIDE_ME#"
        /// marker when no port was gathered; the UDP field below works the same way.
        /// </summary>
        private string _tcpPorts;
        private string _udpPorts;
        private InstallMode _installMode;

        private bool _configOptionsVisible;
        private bool _optionalComponentsVisible;
        /// <summary>
        /// Taken from the VDA data model on activation, otherwise forced to RegistryBasedEntry; it
        /// decides which controller text goes into the automation name.
        /// </summary>
        private AddressType _addressType;
        private ActiveDirectoryXdSiteViewModel _activeDirectoryAddress;
        private bool _isFailedToConnectToDeliveryController;
        private bool _isVdaMi;
        private string _installSummaryAutomationName;
        private string _additionalComponentsHeader;
        private string _deliveryControllersHeader;

        public SummaryPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel model)
            : base(mainWindowViewModel, model)
        {
            // Captured once here, so the page does not follow later changes of the environment's
            // mode.
            InstallMode = InstallationEnvironment.InstallationMode;
            // True for either of the two product names, so the OS build warning below applies to
            // both.
            VdaMI = Equals(InstallationEnvironment.Manager.ProductName, ProductName.Vda) ||
                 Equals(InstallationEnvironment.Manager.ProductName, ProductName.RemotePC);

            // this change to show installation progress reverse 
            if (InstallMode == InstallMode.Remove)
            {
                // Removal lists groups in reverse order. The reversed collection is a one-time
                // copy, so groups added to the data model later do not show up in it, whereas the
                // else branch wraps the live collection and reflects its changes.
                var reversedList = new ObservableCollection<ComponentGroupViewModel>();

                foreach (var item in this.BaseDataModel.ComponentGroups.Reverse())
                    reversedList.Add(item);

                ComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(reversedList);
            }
            else
            {
                ComponentGroups = new ReadOnlyObservableCollection<ComponentGroupViewModel>(this.BaseDataModel.ComponentGroups);
            }
            OptionalComponents = new ReadOnlyObservableCollection<OptionViewModel>(this.BaseDataModel.OptionalComponents);
            ConfigOptions = new ReadOnlyObservableCollection<OptionViewModel>(this.BaseDataModel.ConfigOptions);
            ControllerAddresses = new ReadOnlyObservableCollection<AddressViewModel>(this.BaseDataModel.ControllerAddresses);

            PageTitle = PageStrings.InstallPage_Summary_PageTitle;
            NavigationTitle = PageStrings.InstallPage_Summary_NavigationTitle;
            // Modes other than these three leave NextText unchanged. Upgrading only changes the
            // wording of the install case.
            switch (InstallMode)
            {
                case InstallMode.Install:
                    NextText = Upgrading ? PageStrings.SummaryPage_Upgrade : PageStrings.SummaryPage_Install;
                    break;
                case InstallMode.Reconfigure:
                    NextText = PageStrings.SummaryPage_Reconfigure;
                    break;
                case InstallMode.Remove:
                    NextText = PageStrings.SummaryPage_Remove;
                    break;
            }
        }

        /// <summary>
        /// Set on activation to true when at least one controller address failed its connection
        /// test when it was added.
        /// </summary>
        public bool IsFailedToConnectToDeliveryController
        {
            get { return _isFailedToConnectToDeliveryController; }
            set
            {
                OnPropertyChanged(ref _isFailedToConnectToDeliveryController, value,
                                  () => IsFailedToConnectToDeliveryController);
            }
        }

        /// <summary>
        /// On the first read while the cache is null, the getter takes the data model's collection;
        /// if that is null too, each later read tries again. BackgroundThread reads this property
        /// only to trigger that load.
        /// </summary>
        public ReadOnlyObservableCollection<ComponentViewModel> Prerequisites
        {
            get
            {
                if (_prerequisites == null)
                {
                    _prerequisites = BaseDataModel.Prerequisites;
                }
                return _prerequisites;
            }
            set { OnPropertyChanged(ref _prerequisites, value, () => Prerequisites); }
        }

        public ReadOnlyObservableCollection<ComponentGroupViewModel> ComponentGroups { get; private set; }

        /// <summary>
        /// The getter reads BaseDataModel.Canceled, so the flag lives on the shared data model
        /// rather than on the page; the EUEM abort in PageActivate sets it.
        /// </summary>
        public bool Canceled
        {
            get { return BaseDataModel.Canceled; }
            set { OnPropertyChanged(() => BaseDataModel.Canceled, value, () => Canceled); }
        }

        public InstallMode InstallMode
        {
            get { return _installMode; }
            private set { OnPropertyChanged(ref _installMode, value, () => InstallMode); }
        }

        public bool RebootNeeded
        {
            get { return _rebootNeeded; }
            set { OnPropertyChanged(ref _rebootNeeded, value, () => RebootNeeded); }
        }

        /// <summary>
        /// Determines if this is the Vda meta installer
        /// </summary>
        public bool VdaMI
        {
            get
            {
                return _isVdaMi;
            }
            set
            {
                OnPropertyChanged(ref _isVdaMi, value, () => VdaMI);
            }
        }

        public string CurrentStateDescription
        {
            get { return _currentStateDescription; }
            set { OnPropertyChanged(ref _currentStateDescription, value, () => CurrentStateDescription); }
        }

        public string UdpPorts
        {
            get { return _udpPorts; }
            set { OnPropertyChanged(ref _udpPorts, value, () => UdpPorts); }
        }

        public string TcpPorts
        {
            get { return _tcpPorts; }
            set { OnPropertyChanged(ref _tcpPorts, value, () => TcpPorts); }
        }

        public bool ConfigOptionsVisible
        {
            get { return _configOptionsVisible; }
            set { OnPropertyChanged(ref _configOptionsVisible, value, () => ConfigOptionsVisible); }
        }

        public bool OptionalComponentsVisible
        {
            get { return _optionalComponentsVisible; }
            set { OnPropertyChanged(ref _optionalComponentsVisible, value, () => OptionalComponentsVisible); }
        }

        public ReadOnlyObservableCollection<OptionViewModel> ConfigOptions { get; private set; }

        public ReadOnlyObservableCollection<OptionViewModel> OptionalComponents { get; private set; }

        public AddressType AddressType
        {
            get
            {
                return _addressType;
            }
            set
            {
                OnPropertyChanged(ref _addressType, value, () => AddressType);
            }
        }

        public ReadOnlyObservableCollection<AddressViewModel> ControllerAddresses { get; private set; }

        public ActiveDirectoryXdSiteViewModel ActiveDirectoryAddress
        {
            get
            {
                return _activeDirectoryAddress;
            }
            set
            {
                OnPropertyChanged(ref _activeDirectoryAddress, value, () => ActiveDirectoryAddress);
            }
        }

        public string InstallSummaryAutomationName
        {
            get { return _installSummaryAutomationName; }
            set { OnPropertyChanged(ref _installSummaryAutomationName, value, () => InstallSummaryAutomationName); }
        }

        /// <summary>
        /// Recomputed on every read and counts only options that are selected, visible and marked
        /// ShowInSummary. For example, three selected options of which one is not visible give 2.
        /// It is read once per activation to build AdditionalComponentsHeader.
        /// </summary>
        public int AdditionalComponents
        {
            get
            {
                return OptionalComponents.Count(option => option.IsSelected && option.Visible && option.ShowInSummary);
            }
        }

        public string AdditionalComponentsHeader
        {
            get { return _additionalComponentsHeader; }
            set { OnPropertyChanged(ref _additionalComponentsHeader, value, () => AdditionalComponentsHeader); }
        }

        public string DeliveryControllersHeader
        {
            get { return _deliveryControllersHeader; }
            set { OnPropertyChanged(ref _deliveryControllersHeader, value, () => DeliveryControllersHeader); }
        }

        /// <summary>
        /// Determines if the user is on the Windows 10 1709 version build
        /// </summary>
        public bool Windows10Build1709PvDWarning
        {
            // Always false outside VdaMI; otherwise compares the running OS build number with one
            // fixed build. The value is recomputed on each read and never cached.
            get
            {
                bool windows10Build1709PvDWarning = false;
                if (VdaMI)
                {
                    windows10Build1709PvDWarning = Environment.OSVersion.Version.Build == 16299;
                }

                return windows10Build1709PvDWarning;
            }
        }

        /// <summary>
        /// Checks run only for Next; any other operation returns OK at once. The two feature checks
        /// come first in Install mode. Then controller results are recorded and reported, then
        /// services are stopped on upgrade, and the locked process check comes last.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            if (action == WizardOperation.Next)
            {
                // Wider than InstallationEnvironment.Upgrading alone, because upgrading any single
                // component also counts; this decides whether the locked process check runs.
                bool upgrading = InstallationEnvironment.Manager.UpgradingAnyComponent ||
                                      InstallationEnvironment.Upgrading;

                if (InstallationEnvironment.InstallationMode == InstallMode.Install &&
                    !CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.WindowsN))
                {
                    var dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
                    var dialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                    // The dialog's OK button aborts: the wizard is canceled and Next is disabled.
                    // Any other answer counts as an override, which is logged and remembered in
                    // the user preferences so installation continues.
                    var result = dialog.ShowOkCancelMessage(dialogHost,
                        new SimpleMessage(new SimpleMessageViewModel(PageStrings.ComponentPage_RequiredFeaturesPresent_Case1)));

                    if (result == MessageDialogButton.OK)
                    {
                        WizardCanceled();
                        NextButtonEnabled = false;
                        return Result.Failure;
                    }
                    Log.TraceErr("User Override of Windows Media Feature not installed.");
                    InstallationEnvironment.UserPrefs.UserOverridenMediaFeature = true;
                }

                if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // RalveVan Obrotro_PrintSpoolerService 
                    if (BaseDataModel.ComponentGroups.SelectMany(x => x.Components).Any(a => ((a is UpsClient) || (a is IcaWS) || (a is IcaTS)))
                        && !CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.Spooler))
                    {
                        var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                        var messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                        messageDialog.ShowError(host, PageStrings.ComponentPage_SpoolerNotRunning);
                        NextButtonEnabled = false;
                        Log.TraceErr("Spooler service is not running. Installation is being aborted.");
                        return Result.Failure;
                    }
                }

                // Record the failure to connect to the Delivery Controller data
                InstallationEnvironment.UserPrefs.NumControllerFailedToConnect = ControllerAddresses.Count(t => t.TestOnAddSuccess == false);
                // Stores the enum's underlying value plus one, so a member with value 0 is
                // recorded as 1.
                InstallationEnvironment.UserPrefs.ControllerAddressType = (int)AddressType + 1;

                // Send the failure to connect to the Delivery Controller metric
                Session.Controller.AddPkgEvent("DDCcfg",
                                              "config",
                                              ShortName,
                                              InstallationEnvironment.UserPrefs.NumControllerFailedToConnect,
                                              InstallationEnvironment.UserPrefs.ControllerAddressType.ToString("D", CultureInfo.InvariantCulture),
                                              InstallationEnvironment.UserPrefs.NumControllerFailedToConnect == 0);

                // RalveVan Obrotro Desktop Service
                if (BaseDataModel.ComponentGroups.SelectMany(x => x.Components).Any(a => (a is IcaTS) || (a is IcaWS)) && InstallationEnvironment.Upgrading)
                {
                    var serviceResult = CoreUtilities.StopAllVdaServices(true);
                    if (serviceResult != null) // Failed to stop an essential service, abort the installation
                    {
                        Log.TraceErr("Failed to stop service {0}. Installation is aborting.", serviceResult);
                        var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                        var messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                        string message = string.Format(CultureInfo.CurrentCulture, PageStrings.ComponentPage_ServiceNotStopping, serviceResult);
                        messageDialog.ShowError(host, message);
                        NextButtonEnabled = false;
                        return Result.Failure;
                    }
                }

                // Only upgrades and removals reach the locked process check, and Reconfigure is
                // excluded again inside, so a reconfigure that also upgrades a component skips it
                // and returns OK.
                if (upgrading || InstallationEnvironment.InstallationMode == InstallMode.Remove)
                {
                    // Do not check for locked processes when there is nothing to change
                    if (InstallationEnvironment.InstallationMode != InstallMode.Reconfigure)
                    {
                        var result = TryToDetectAndDisplayLockedProcesses();

                        if (result == Result.OK)
                        {
                            // Remind the user that an upgrade/uninstall cannot be cancelled once it has started
                            if (InstallationEnvironment.Upgrading || InstallationEnvironment.InstallationMode == InstallMode.Remove)
                            {
                                var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
                                var dialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                                string message = InstallationEnvironment.Upgrading ? PageStrings.SummaryPage_Upgrade_CannotBeCancelled : PageStrings.SummaryPage_Uninstall_CannotBeCancelled;
                                var dialogResult = dialog.ShowOkCancelMessage(host, new SimpleMessage(new SimpleMessageViewModel(message)));
                                if (dialogResult == MessageDialogButton.OK)
                                {
                                    WizardCanceled();
                                    return Result.Cancel;
                                }
                            }
                        }

                        // Returns OK or Cancel from the locked process check, unless the reminder
                        // above already returned Cancel.
                        return result;
                    }
                }                
            }

            return Result.OK;
        }
      
        /// <summary>
        /// Finds processes that may make installing the page's components fail, plus processes that
        /// could force an extra reboot. It shows them in a dialog until no must-close process
        /// remains or the user cancels.
        /// </summary>
        private Result TryToDetectAndDisplayLockedProcesses()
        {
            bool retry = false;
            // Built from ComponentGroups, which in Remove mode is the reversed copy, and includes
            // each group's components whether or not the group is selected.
            var smallestSetOfComponentsToInstall = new List<IInstallableComponent>();
            
            foreach (var group in ComponentGroups)
                smallestSetOfComponentsToInstall.AddRange(group.Components);

            do
            {
                IList<LockingProcessInfo> mustCloseProcesses = null;
                IList<LockingProcessInfo> warningProcesses = null;
                try
                {
                    mustCloseProcesses = LockedResourceHelper.DetectProcessesThatMayCauseInstallationFailure(smallestSetOfComponentsToInstall);
                    warningProcesses = LockedResourceHelper.DetectProcessesThatMayCauseAdditionalReboot();
                }
                catch(EntryPointNotFoundException ex)
                {
                    Log.TraceException(ex);
                    return Result.OK;
                }

                if ((mustCloseProcesses != null && mustCloseProcesses.Any()) ||
                    (warningProcesses != null && warningProcesses.Any()))
                {
                    // A false return from the dialog means the user declined, which cancels the
                    // wizard and returns Cancel.
                    bool continueInstallation = DisplayLockedProcesses(mustCloseProcesses, warningProcesses);

                    if (!continueInstallation)
                    {
                        WizardCanceled();
                        return Result.Cancel;
                    }
                }

                // do not retry if there is nothing else that can be done (warning may still be returned)
                if (mustCloseProcesses == null || !mustCloseProcesses.Any())
                    retry = true;

            } while (!retry);

            return Result.OK;
        }

        /// <summary>
        /// Shows both lists in one BackgroundApplicationsViewModel dialog and returns the dialog's
        /// result directly; either list may be null or empty.
        /// </summary>
        private static bool DisplayLockedProcesses(IList<LockingProcessInfo> mustCloseProcesses,
            IList<LockingProcessInfo> warningProcesses)
        {
            var host = InstallationEnvironment.Container.Resolve<IDialogHost>();
            var dialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
            var viewModel = new BackgroundApplicationsViewModel(InstallationEnvironment.Container,
                                                 PageStrings.BackgroundApps_PageTitle, mustCloseProcesses, warningProcesses);
            return dialog.Show(host, viewModel);
        }

        public override Result PageActivate(WizardOperation action)
        {
            // Base activation runs first, and its result is returned unchanged at the end unless
            // the EUEM abort below returns Failure.
            Result result = base.PageActivate(action);

            //Update the header to include the optional components that are not visible on the UI (so the property would not be accumulated in AdditionalComponentsHeader getter)
            AdditionalComponentsHeader = PageStrings.InstallPage_Header_Optional_Components + ": (" + AdditionalComponents + ")";
            // Outside the VDA branch the controller header is set only when addresses exist; the
            // VDA branch below sets it unconditionally and adds the count for registry based
            // entries.
            if (ControllerAddresses.Count() > 0)
            {
                DeliveryControllersHeader = PageStrings.InstallPage_Header_Controllers;
            }

            if (CoreUtilities.IsVdaMetaInstaller)
            {
                DeliveryControllersHeader = PageStrings.InstallPage_Header_Controllers;
            
                // The cast assumes the data model is a VdaDataModel whenever IsVdaMetaInstaller is
                // true; otherwise it throws InvalidCastException.
                if (((VdaDataModel)DataModel).VdaControllerAddressType == AddressType.RegistryBasedEntry)
                {
                    DeliveryControllersHeader = PageStrings.InstallPage_Header_Controllers + ": (" + ControllerAddresses.Count + ")";
                }
                
                bool removing = InstallationEnvironment.InstallationMode == InstallMode.Remove;
                bool reconfiguring = InstallationEnvironment.InstallationMode == InstallMode.Reconfigure;
                bool upgrading = InstallationEnvironment.Manager.UpgradingAnyComponent ||
                                InstallationEnvironment.Upgrading;

                // Applies to removals and upgrades but never to reconfiguration. When the EUEM
                // requirement fails, a fresh install context carries the error for telemetry. The
                // wizard is then canceled and marked aborted, and the user is sent to the finished
                // page.
                if (!reconfiguring && (removing || upgrading) && !CoreUtilities.RequiredFeaturesPresent(CoreUtilities.RequiredFeaturesPresentCase.Euem))
                {
                    // Add new install context for telemetry purposes 
                    InstallationEnvironment.Manager.InstallContext = new InstallationContext();
                    var exception = new Obrotro.MetaInstaller.Exceptions.ComponentInstallException(PageStrings.ComponentPage_RequiredConditionPresent_EUEM, "", "", 0, PageStrings.ComponentPage_RequiredConditionPresent_EUEM);
                    exception.ComponentFailureReason = PageStrings.ExceptionPage_CTX215992;
                    exception.ComponentFailureArticleLink = "https://support.example/article/CTX215992?MSILogAnalyzer";
                    InstallationEnvironment.Manager.InstallContext.UI.Error = exception;
                    Canceled = true;

                    WizardCanceled();
                    InstallationEnvironment.Manager.InstallContext.RecordInstallAsAborted(exception);
                    JumpToPage(PageStrings.InstallPage_FinishedInstall_PageTitle);
                    return Result.Failure;
                }
            }

            // Non-VDA data models have no address choice, so the type is fixed to
            // RegistryBasedEntry. The Active Directory site is copied only when that type is
            // chosen; otherwise ActiveDirectoryAddress keeps its earlier value.
            if (DataModel is VdaDataModel)
            {
                VdaDataModel vdaModel = (VdaDataModel)DataModel;

                AddressType = vdaModel.VdaControllerAddressType;
                if (AddressType == AddressType.ActiveDirectory)
                {
                    ActiveDirectoryAddress = vdaModel.SiteGuid;
                }
            }
            else
            {
                AddressType = AddressType.RegistryBasedEntry;
            }

            // Each section is shown only if at least one of its options is selected, visible and
            // marked for the summary.
            ConfigOptionsVisible = ConfigOptions.Count(option => option.IsSelected && option.Visible && option.ShowInSummary) != 0;
            OptionalComponentsVisible = OptionalComponents.Count(option => option.IsSelected && option.Visible && option.ShowInSummary) != 0;

            IsFailedToConnectToDeliveryController = ControllerAddresses.Any(t => t.TestOnAddSuccess == false);
            // Same values PageValidate records, written here as well so the preferences hold them
            // even if Next is never pressed.
            InstallationEnvironment.UserPrefs.NumControllerFailedToConnect = ControllerAddresses.Count(t => t.TestOnAddSuccess == false);
            InstallationEnvironment.UserPrefs.ControllerAddressType = (int)AddressType + 1;

            var udpPorts = new List<string>();
            var tcpPorts = new List<string>();

            // Ports are gathered only when automatic firewall configuration is on, and only from
            // selected options. They are kept without duplicates and in first-seen order; for
            // example, UDP lists {"100","200"} and {"200","300"} give "100, 200, 300".
            if (BaseDataModel.AutomaticFirewallConfig)
            {
                foreach (var firewallOption in BaseDataModel.FirewallOptions)
                {
                    if (firewallOption.IsSelected)
                    {
                        foreach (string udpPort in firewallOption.UdpPorts)
                        {
                            if (!udpPorts.Contains(udpPort)) udpPorts.Add(udpPort);
                        }

                        foreach (string tcpPort in firewallOption.TcpPorts)
                        {
                            if (!tcpPorts.Contains(tcpPort)) tcpPorts.Add(tcpPort);
                        }
                    }
                }
            }

            // An empty list stores the "#HIDE_ME#" marker instead of text;
            // UpdateInstallSummaryAutomationName compares against the same marker, ignoring case,
            // to leave the firewall part out.
            UdpPorts = udpPorts.Count == 0 ? "#HIDE_ME#" : PageStrings.InstallPage_Summary_UdpPorts + " " + BuildPortsString(udpPorts);

            TcpPorts = tcpPorts.Count == 0 ? "#HIDE_ME#" : PageStrings.InstallPage_Summary_TcpPorts + " " + BuildPortsString(tcpPorts);

            // Reassigned on every activation. The automation name update that follows must come
            // after every assignment above, since it reads the prerequisites, visibility flags,
            // address type and port strings just set.
            Prerequisites = BaseDataModel.Prerequisites;

            // Update Install Summary automation name
            UpdateInstallSummaryAutomationName();

            // Next is enabled on each activation, undoing any disabling done by a failed
            // validation.
            NextButtonEnabled = true;

            return result;
        }

        /// <summary>
        /// Updates the accessibility property install summary with all the informaation on summary page
        /// </summary>
        private void UpdateInstallSummaryAutomationName()
        {
            // Builds one space separated text in the page's visual order: install path (Install
            // mode only), prerequisites, selected group names, optional components, controllers,
            // configuration options and, except when removing, firewall ports. It relies on
            // PageActivate having set UdpPorts and TcpPorts, since it calls Equals on them. The
            // result is passed through ScreenReaderTextConverter before being stored.
            string installSummaryAutomationName = string.Empty;
            
            if (InstallMode == InstallMode.Install)
            {
                installSummaryAutomationName = string.Format(CultureInfo.CurrentCulture, "{0} {1} ", PageStrings.InstallPage_Header_InstallPath, BaseDataModel.InstallPath);
            }

            if (Prerequisites != null && Prerequisites.Any())
            {
                installSummaryAutomationName += PageStrings.InstallPage_Header_Prerequisites + " ";

                installSummaryAutomationName +=
                    string.Join(
                        " ",
                        Prerequisites.Select(x => x.Name).ToArray());
            }

            if (ComponentGroups != null && ComponentGroups.Any())
            {
                installSummaryAutomationName += " " + PageStrings.InstallPage_Header_Components + " ";

                // Only selected groups are named here, unlike the locked process check, which uses
                // the components of all groups.
                installSummaryAutomationName +=
                    string.Join(
                        " ",
                        ComponentGroups.Where(x => x.IsSelected).Select(x => x.Name).ToArray());
            }

            if (OptionalComponentsVisible && OptionalComponents != null && OptionalComponents.Any())
            {
                installSummaryAutomationName += " " + PageStrings.InstallPage_Header_Optional_Components + " ";

                installSummaryAutomationName +=
                    string.Join(
                        " ",
                        OptionalComponents.Where(x => x.IsSelected && x.Visible && x.ShowInSummary).Select(x => x.Name).ToArray());
            }

            // Controller text depends on the address type. Registry entries list every address,
            // Active Directory adds the site name or nothing when no site is set, and
            // ConfigureLater adds the no-controller string. Registry based with no addresses
            // leaves the section out entirely.
            if (AddressType == AddressType.ConfigureLater || AddressType == AddressType.ActiveDirectory ||
                (AddressType == AddressType.RegistryBasedEntry && ControllerAddresses.Any()))
            {
                installSummaryAutomationName += " " + PageStrings.InstallPage_Header_Controllers + " ";

                if (AddressType == AddressType.RegistryBasedEntry && ControllerAddresses.Any())
                {
                    installSummaryAutomationName +=
                        string.Join(
                            " ",
                            ControllerAddresses.Select(x => x.Address).ToArray());
                }
                else if (AddressType == AddressType.ActiveDirectory)
                {
                    installSummaryAutomationName += " " + (ActiveDirectoryAddress?.Name ?? string.Empty);
                }
                else if (AddressType == AddressType.ConfigureLater)
                {
                    installSummaryAutomationName += " " + PageStrings.SummaryPage_NoDeliveryControllerSpecified;
                }
            }

            if (ConfigOptionsVisible && ConfigOptions != null && ConfigOptions.Any())
            {
                installSummaryAutomationName += " " + PageStrings.InstallPage_Header_Configuration + " ";

                installSummaryAutomationName +=
                    string.Join(
                          " ",
                          ConfigOptions.Where(x => x.IsSelected && x.Visible && x.ShowInSummary).Select(x => x.Name).ToArray());
            }

            if (InstallMode != InstallMode.Remove)
            {
                // The firewall heading appears if either port string holds real text; each string
                // already begins with its own label.
                if (!UdpPorts.Equals("#HIDE_ME#", StringComparison.OrdinalIgnoreCase) ||
                    !TcpPorts.Equals("#HIDE_ME#", StringComparison.OrdinalIgnoreCase))
                {
                    installSummaryAutomationName += " " + PageStrings.InstallPage_Header_Firewall + " ";

                    if (!UdpPorts.Equals("#HIDE_ME#", StringComparison.OrdinalIgnoreCase))
                    {
                        installSummaryAutomationName += " " + UdpPorts + " ";
                    }

                    if (!TcpPorts.Equals("#HIDE_ME#", StringComparison.OrdinalIgnoreCase))
                    {
                        installSummaryAutomationName += " " + TcpPorts;
                    }
                }
            }

            InstallSummaryAutomationName =
                 ScreenReaderTextConverter.GetCleanText(installSummaryAutomationName);
        }

        /// <summary>
        /// Reading Prerequisites here fills the lazy cache from the data model; the local is not
        /// otherwise used.
        /// </summary>
        public override void BackgroundThread()
        {
            ReadOnlyObservableCollection<ComponentViewModel> prerequisites = Prerequisites;
        }

        /// <summary>
        /// Joins ports with ", " and no trailing separator; one port gives just that port, and an
        /// empty list gives an empty string.
        /// </summary>
        private static string BuildPortsString(IList<string> ports)
        {
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < ports.Count; i++)
            {
                stringBuilder.Append(ports[i]);
                if (i != ports.Count - 1) stringBuilder.Append(", ");
            }

            return stringBuilder.ToString();
        }
    }
}
