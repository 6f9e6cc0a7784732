/*
 * Keeps the wizard page's list of controller addresses in step with the data model's
 * ControllerAddresses collection, with add, edit, save, delete and test commands. Each connection
 * test runs on a BackgroundWorker: TestAddress resets the entry's result flags, the DoWork handler
 * calls CoreUtilities.TestAddress and stores the outcome on the same AddressViewModel, and the
 * completion handler passed in decides what happens next. Add and Save share
 * TestAddressOnAddComplete, and the page-level Editing flag picks the branch. Adding, Editing and
 * the list count together decide whether a new entry may be typed, whether Next is enabled and
 * whether the cap is reached.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;

using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;

using Unity;

using CoreUtilities = Obrotro.MetaInstaller.CoreUtilities;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    /// <summary>
    ///   ViewModel class for the Controller page.
    /// </summary>
    public class ServerControllerPageViewModel : BasePageViewModel
    {
        #region Constructors and Destructors

        /// <summary>
        ///   Controller page view model constructor, containing logic to set up and handle commands and properties.
        /// </summary>
        /// <param name = "mainWindowViewModel">MainWindowViewModel reference</param>
        /// <param name="dataModel">DataModel reference</param>
        public ServerControllerPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // Bind the add, delete, edit, save and test commands
            AddCommand = new SimpleParameterCommand(AddAddressExecute, AddAddressCanExecute);
            DeleteCommand = new SimpleParameterCommand(DeleteAddress);
            EditCommand = new SimpleParameterCommand(EditAddress, EditAddressCanExecute);
            SaveCommand = new SimpleParameterCommand(SaveAddress, SaveAddressCanExecute);
            TestCommand = new SimpleParameterCommand(TestAddressExecute, TestAddressCanExecute);
            // The entry box is a detached AddressViewModel and is not in the list; only a finished
            // add test copies its values into a new list entry.
            CurrentRegistryBasedAddress = new AddressViewModel();

            // The entry box's Index is 0 while the list is empty and -1 otherwise, and
            // DeleteAddress and the add path keep that rule.
            if (BaseDataModel.ControllerAddresses.Count == 0)
            {
                CurrentRegistryBasedAddress.Index = 0;
            }
            else
            {
                CurrentRegistryBasedAddress.Index = -1;
            }

            Adding = true; Editing = false;
            // Caps the list at 8 entries for a VdaDataModel and 20 for any other model.
            _maxAddresses = dataModel is VdaDataModel ? 8 : 20;
            PageTitle = PageStrings.ControllerPage_PageTitle;
            NavigationTitle = PageStrings.ControllerPage_NavigationTitle;
            // Next is disabled while an entry is being edited, so this is recomputed whenever the
            // list changes or Editing flips.
            RegistryBasedAddresses.CollectionChanged +=
                (sender, eventArgs) => UpdateNextButtonState();
            RegisterOnPropertyChangedHandler(() => Editing, UpdateNextButtonState);
            if (dataModel is ServerDataModel)
            {
                try
                {
                    // Single throws when there is no match or more than one, which lands in the
                    // catch below and leaves the affected fields null.
                    controller =
                        this.BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is BrokerServicesComponentGroup);
                    desktopDirector =
                        this.BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is DmcComponentGroup);
                    // These are registered only when both groups were found, so selecting or
                    // clearing either group recomputes whether the page is shown.
                    RegisterOnPropertyChangedHandler(() => Controller.IsSelected,
                        () => Enabled = GetPageState());
                    RegisterOnPropertyChangedHandler(() => DesktopDirector.IsSelected,
                        () => Enabled = GetPageState());
                }
                catch (Exception)
                {
                    Log.TraceErr("ServerControllerPageViewModel: One or more server component groups not found.");
                }
                // Runs even after a lookup failure; with a null group GetPageState takes its
                // fallback branch.
                this.Enabled = GetPageState();
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Trims the typed text in place so the stored entry and the duplicate check both see it
        /// without surrounding spaces.
        /// </summary>
        private void AddAddressExecute(object item)
        {
            CurrentRegistryBasedAddress.Address = CurrentRegistryBasedAddress.Address.Trim();
            // verify that the address exists. If no address exists, show a error message
            // A copy is tested, so an edit of the entry box meanwhile is not stored with its result.
            CurrentRegistryBasedAddress.Testing = true;
            // The test runs on a worker thread, so this returns at once and the list changes only
            // in TestAddressOnAddComplete.
            TestAddress(new AddressViewModel { Address = CurrentRegistryBasedAddress.Address }, TestAddressOnAddComplete);
        }

        /// <summary>
        /// Shared by Add and Save: e.Result is the AddressViewModel that was tested, and the
        /// page-level Editing flag tells which of the two started it.
        /// </summary>
        private void TestAddressOnAddComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // no new address is added, so record address is set to CurrentRegistryBasedAddress
            var recordAddress = e.Result as AddressViewModel;
            if (recordAddress == null)
            {
                CurrentRegistryBasedAddress.Testing = false;
                CurrentRegistryBasedAddress.Editing = false;
            }
            else
            {
                recordAddress.Testing = false;
                recordAddress.Editing = false;
            }
            // when changing the address in edit mode, on click Save button

            if (Editing)
            {
                // Save path: the edited entry already sits in the list and holds its new test
                // result, so only the edit mode is closed and adding is reopened if there is room.
                Editing = false;
                if (RegistryBasedAddresses.Count < _maxAddresses)
                {
                    Adding = true;
                    BaseDataModel.UpdateControllerString(null, null);
                }
            }
            else
            {
                // Add path: a new entry is built from the tested copy's values, with TestSuccess
                // taken from TestOnAddSuccess.
                var tested = recordAddress ?? CurrentRegistryBasedAddress;
                CurrentRegistryBasedAddress.Testing = false;
                // Index is computed before the Add, so the first entry in an empty list gets 1 and
                // the third gets 3.
                RegistryBasedAddresses.Add(
                    new AddressViewModel
                    {
                        Address = tested.Address,
                        TestSuccess = tested.TestOnAddSuccess,
                        TestOnAddSuccess = tested.TestOnAddSuccess,
                        Index = RegistryBasedAddresses.Count + 1
                    });
                CurrentRegistryBasedAddress.Index = -1;
                CurrentRegistryBasedAddress.Address = string.Empty;
            }
            // With a cap of 20, adding the 20th entry turns Adding off until one is deleted.
            if (RegistryBasedAddresses.Count == _maxAddresses)
            {
                Adding = false;
            }
            // Forces WPF to query CanExecute again, since the Testing and list changes made here
            // raise no command events of their own.
            CommandManager.InvalidateRequerySuggested();
        }

        private void DeleteAddress(object item)
        {
            AddressViewModel selectedAddress = item as AddressViewModel;
            if (selectedAddress != null)
            {
                // Removing the entry being edited also ends page-level edit mode, which lets Next
                // be enabled again.
                RegistryBasedAddresses.Remove(selectedAddress);
                if (selectedAddress.Editing)
                {
                    selectedAddress.Editing = false;
                    Editing = false;
                }
                // An emptied list puts the entry box's Index back to 0, as the constructor does.
                if (RegistryBasedAddresses.Count == 0)
                {
                    CurrentRegistryBasedAddress.Index = 0;
                }
                // Adding is reopened only below the cap and outside edit mode, so deleting another
                // row during an edit leaves the entry box closed.
                if (RegistryBasedAddresses.Count < _maxAddresses && !Editing)
                {
                    Adding = true;
                }
            }
        }

        /// <summary>
        /// Only one entry may be edited at a time: EditAddressCanExecute is false while Editing is
        /// true, and Add is closed until the save test finishes.
        /// </summary>
        private void EditAddress(object item)
        {
            AddressViewModel selectedAddress = item as AddressViewModel;
            if (selectedAddress != null)
            {
                Adding = false;
                Editing = true;
                selectedAddress.Editing = true;
            }
        }

        /// <summary>
        /// A blank address is ignored here; the save itself happens when TestAddressOnAddComplete
        /// sees Editing set.
        /// </summary>
        private void SaveAddress(object item)
        {
            AddressViewModel recordAddress = item as AddressViewModel;
            if (recordAddress != null && !string.IsNullOrEmpty(recordAddress.Address))
            {
                // verify that the address exists. If no address exists, show a error message
                TestAddress(recordAddress, TestAddressOnAddComplete);
            }
        }

        private void TestAddressExecute(object item)
        {
            AddressViewModel controller = (AddressViewModel)item;
            TestAddress(controller, TestAddressExecuteComplete);
        }

        /// <summary>
        /// e.Result may be null, in which case the entry box's Testing flag is cleared and
        /// listeners receive null.
        /// </summary>
        private void TestAddressExecuteComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            AddressViewModel recordAddress = e.Result as AddressViewModel;
            if (recordAddress == null)
            {
                CurrentRegistryBasedAddress.Testing = false;
            }
            else
            {
                recordAddress.Testing = false;
            }
            if (OnTestCompleted != null) OnTestCompleted(recordAddress);
        }

        /// <summary>
        /// DoWork handler, run on the worker thread; returning the argument as e.Result hands the
        /// same instance to whichever completion handler was attached.
        /// </summary>
        private void TestAddress(object sender, DoWorkEventArgs e)
        {
            string result;
            AddressViewModel addressViewModel = (AddressViewModel)e.Argument;
            e.Result = e.Argument;
            // Both flags get the same outcome: Success gives true and any other
            // ConnectControllerResult gives false; the message text is stored either way.
            addressViewModel.TestSuccess =
            addressViewModel.TestOnAddSuccess = (CoreUtilities.TestAddress(addressViewModel.Address, out result) == CoreUtilities.ConnectControllerResult.Success);
            addressViewModel.ErrorMessage = result;
        }

        #endregion

        #region Delegates and Events

        /// <summary>
        /// Raised after each Test-button or bulk test completes, with the tested entry.
        /// </summary>
        internal delegate void OnTestCompletedDelegate(AddressViewModel addressViewModel);

        internal event OnTestCompletedDelegate OnTestCompleted;

        internal delegate void PageActivateDelegate();

        /// <summary>
        /// Raised from PageActivate, after the Next state is refreshed and before the base
        /// activation.
        /// </summary>
        internal event PageActivateDelegate OnPageActivate;

        #endregion

        #region Private Commands

        /// <summary>
        /// The entry box may add only when no test is running, the text is not blank, and no listed
        /// address matches it case-insensitively; listed addresses are compared untrimmed and the
        /// typed text trimmed.
        /// </summary>
        private bool AddAddressCanExecute(object item)
        {
            if (!CurrentRegistryBasedAddress.Testing && ValidateAddress(CurrentRegistryBasedAddress.Address) &&
                RegistryBasedAddresses.Where(
                    address =>
                    address.Address.ToUpperInvariant() == CurrentRegistryBasedAddress.Address.Trim().ToUpperInvariant()).
                    Count() == 0)
            {
                return true;
            }
            return false;
        }

        private bool EditAddressCanExecute(object arg)
        {
            return !Editing;
        }

        /// <summary>
        /// Duplicate check for an edited entry: a listed entry whose Address is the very same
        /// string instance is skipped, so the entry being edited does not count as its own
        /// duplicate.
        /// </summary>
        private bool SaveAddressCanExecute(object item)
        {
            AddressViewModel checkControllerAddress = item as AddressViewModel;
            if (checkControllerAddress != null && (ValidateAddress(checkControllerAddress.Address) &&
                RegistryBasedAddresses.Where(
                    address =>
                    address.Address.Trim().ToUpperInvariant() == checkControllerAddress.Address.Trim().ToUpperInvariant()
                    && !ReferenceEquals(address.Address, checkControllerAddress.Address)).Count() == 0))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Test is refused while that entry's test is still running, which stops two workers from
        /// writing one entry's results.
        /// </summary>
        private bool TestAddressCanExecute(object item)
        {
            AddressViewModel controller = item as AddressViewModel;
            // The Record Address field is not empty or is not spaces only
            return controller != null && !controller.Testing && ValidateAddress(controller.Address);
        }

        #endregion

        #region Properties

        /// <summary>
        ///   The collection of registry-based controller addresses for display in the UI.
        /// </summary>
        public ObservableCollection<AddressViewModel> RegistryBasedAddresses
        {
            get
            {
                // The page holds no list of its own; adds and removes go straight to the data
                // model's collection.
                return BaseDataModel.ControllerAddresses;
            }
        }

        #region Server-specific Properties
        /// <summary>
        /// The broker services component group, used to decide whether this page is shown.
        /// </summary>
        public ComponentGroupViewModel Controller
        {
            get
            {
                return controller;
            }
        }

        /// <summary>
        /// The DMC component group, used to decide whether this page is shown.
        /// </summary>
        public ComponentGroupViewModel DesktopDirector
        {
            get
            {
                return desktopDirector;
            }
        }
        #endregion

        /// <summary>
        /// The entry box bound to the address text field.
        /// </summary>
        public AddressViewModel CurrentRegistryBasedAddress { get; private set; }

        public bool AllowAdd
        {
            get
            {
                return _allowAdd;
            }
            set
            {
                OnPropertyChanged(ref _allowAdd, value, () => AllowAdd);
            }
        }

        /// <summary>
        /// True while a new address may be entered; false during an edit or when the list is at the
        /// cap.
        /// </summary>
        public bool Adding
        {
            get
            {
                return _adding;
            }
            set
            {
                OnPropertyChanged(ref _adding, value, () => Adding);
            }
        }

        /// <summary>
        /// True while a listed entry is being edited; drives the Next button and blocks further
        /// edits.
        /// </summary>
        public bool Editing
        {
            get
            {
                return _editing;
            }
            set
            {
                OnPropertyChanged(ref _editing, value, () => Editing);
            }
        }

        /// <summary>
        ///   Bound to the "Add" button
        /// </summary>
        public SimpleParameterCommand AddCommand { get; set; }

        /// <summary>
        ///   Bound to the "Delete" button
        /// </summary>
        public SimpleParameterCommand DeleteCommand { get; set; }

        /// <summary>
        ///   Bound to the "Edit" button
        /// </summary>
        public SimpleParameterCommand EditCommand { get; set; }

        /// <summary>
        ///   Bound to the "Save" button
        /// </summary>
        public SimpleParameterCommand SaveCommand { get; set; }

        /// <summary>
        ///   Bound to the "Test" button
        /// </summary>
        public SimpleParameterCommand TestCommand { get; set; }

        #endregion

        #region Private Methods


        /// <summary>
        /// Reads the field rather than the property; the result is the same value.
        /// </summary>
        protected virtual void UpdateNextButtonState()
        {
            NextButtonEnabled = !_editing;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Null, empty and whitespace-only text are rejected; any other text passes, since
        /// character filtering happens at typing time in AddressTextBoxInputValidate.
        /// </summary>
        public static bool ValidateAddress(string address)
        {
            if (address == null)
                return false;

            address = address.Trim();
            return !string.IsNullOrEmpty(address);
        }

        /// <summary>
        /// Serialises the resetting of an entry's flags and the start of its worker; the test
        /// itself runs outside the lock.
        /// </summary>
        private readonly object _testAddresslock = new object();

        /// <summary>
        /// Set once in the constructor: 8 or 20.
        /// </summary>
        private readonly int _maxAddresses;
        private bool _allowAdd;
        private bool _adding;
        private bool _editing;
        /// <summary>
        /// Both stay null unless the constructor found exactly one broker services group and one
        /// DMC group, in that order.
        /// </summary>
        private readonly ComponentGroupViewModel controller;
        private readonly ComponentGroupViewModel desktopDirector;

        /// <summary>
        /// Starts one worker per listed address, so the tests run in parallel and finish in any
        /// order through TestAddressExecuteComplete.
        /// </summary>
        public void TestControllersAsync()
        {
            if (BaseDataModel.ControllerAddresses != null)
            {
                foreach (AddressViewModel addressViewModel in this.BaseDataModel.ControllerAddresses)
                {
                    TestAddressExecute(addressViewModel);
                }
            }
        }

        /// <summary>
        /// TestSuccess and TestOnAddSuccess are cleared to null first, so the UI shows no stale
        /// result while the new test runs.
        /// </summary>
        private void TestAddress(AddressViewModel addressViewModel, RunWorkerCompletedEventHandler completedHandler)
        {
            lock (_testAddresslock)
            {
                addressViewModel.TestSuccess = null;
                addressViewModel.TestOnAddSuccess = null;
                addressViewModel.Testing = true;
                // With a null address no worker starts, and the entry is left with Testing set.
                if (addressViewModel.Address != null)
                {
                    using (var bw = new BackgroundWorker())
                    {
                        bw.DoWork += TestAddress;
                        bw.RunWorkerCompleted += completedHandler;
                        bw.RunWorkerAsync(addressViewModel);
                    }
                }
            }
        }

        #endregion

        #region Overrides

        public override bool GetPageState()
        {
            // No controller page during an upgrade.
            if (InstallationEnvironment.Upgrading)
            {
                return false;
            }

            // If there are multiple groups, this page only appears for an installation
            // where the DMC group is selected and the broker services group is not.
            if (desktopDirector != null && controller != null)
            {
                // The page is shown only for a fresh install where DMC is selected and broker
                // services is not.
                return InstallationEnvironment.InstallationMode == InstallMode.Install &&
                       desktopDirector.IsSelected && !controller.IsSelected;
            }
            
            // Fallback when the groups were not found: existing addresses are tested in the
            // background each time the page state is computed.
            TestControllersAsync();

            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }

        public override Result PageActivate(WizardOperation action)
        {
            UpdateNextButtonState();

            if (OnPageActivate != null)
            {
                OnPageActivate();
            }

            return base.PageActivate(action);
        }

        /// <summary>
        /// Text-input handler for the address box: Contains is a substring test, so a typed
        /// character from the listed set is blocked and an error dialog is shown.
        /// </summary>
        public static void AddressTextBoxInputValidate(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if ("{|}~[\\]^':;<=>?&@!\"#$%^`()+/,".Contains(e.Text))
            {
                e.Handled = true;
                IDialogHost dialog = InstallationEnvironment.Container.Resolve<IDialogHost>();
                IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                messageDialog.ShowError(dialog, PageStrings.ControllerPage_InvalidEntry);
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Only forward steps are checked; going back keeps unsaved entry box text without asking.
        /// </summary>
        public override Result PageValidate(WizardOperation action)
        {
            // if the record controller is not empty, add it into the collection view automatically.
            if (action == WizardOperation.StepForward)
            {
                if (!string.IsNullOrEmpty(CurrentRegistryBasedAddress.Address))
                {
                    IDialogHost dialog = InstallationEnvironment.Container.Resolve<IDialogHost>();
                    IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                    // If the user declines, the typed text is left unadded and the page still
                    // validates.
                    if (messageDialog.ShowQuestion(dialog, PageStrings.ControllerPage_QuestionAdd))
                    {
                        // Uses the same rules as the Add button, so blank, duplicate or
                        // already-testing text gives the error and keeps the user on the page.
                        if (AddAddressCanExecute(null))
                        {
                            // Starts the asynchronous add test; the entry lands in the list when
                            // that test completes.
                            AddCommand.Execute(null);
                        }
                        else
                        {
                            messageDialog.ShowError(dialog, PageStrings.ControllerPage_QuestionError);
                            return Result.Failed;
                        }
                    }
                }
            }

            return base.PageValidate(action);
        }
        #endregion
    }
}
