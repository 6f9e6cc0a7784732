/*
 * Backs the wizard page where the user lists up to eight controller addresses, and each address is
 * checked by an HTTPS ping before it joins the list. Add, delete, edit, save and test are exposed
 * as commands. Their can-execute checks read the Adding, Editing and Testing flags and the address
 * collection held by the data model. Adding or testing hands an AddressViewModel to a
 * BackgroundWorker whose DoWork handler calls the static TestAddress; the completion handlers then
 * clear Testing and, for an add, append the entry and reset the entry box. The Next button is
 * recomputed whenever the collection or Editing changes, and on page activation.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
{
    public class ConnectorControllerPageViewModel : BasePageViewModel
    {
        // Begin properties and member variables

        bool _allowAdd;
        /// <summary>
        /// True while the entry box may add addresses; it turns false when the list reaches
        /// _maxAddresses or an edit starts.
        /// </summary>
        bool _adding;
        /// <summary>
        /// Fixed at 8 in the constructor; adding stops once the list holds this many entries.
        /// </summary>
        readonly int _maxAddresses;
        /// <summary>
        /// True while a list entry is in edit mode; it blocks Next and further edits.
        /// </summary>
        bool _editing;
        /// <summary>
        /// Held while a test is being set up, so add and test never prepare a worker at the same
        /// time.
        /// </summary>
        readonly Object _testAddresslock = new Object();
        /// <summary>
        /// Connector component group found in the constructor; it stays null if no group or more
        /// than one group matches.
        /// </summary>
        ComponentGroupViewModel _connector;

        #region publicMembers

        /// <summary>
        /// Returns the data model's own collection rather than a copy, so changes made here change
        /// the data model.
        /// </summary>
        public ObservableCollection<AddressViewModel> RegistryBasedAddresses
        {
            get
            {
                return BaseDataModel.ControllerAddresses;
            }
        }

        public ComponentGroupViewModel Controller
        {
            get
            {
                return _connector;
            }
        }

        // currently edited Obrotro Controller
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

        // Commands 
        public SimpleParameterCommand AddCommand { get; set; }
        public SimpleParameterCommand DeleteCommand { get; set; }
        public SimpleParameterCommand EditCommand { get; set; }
        public SimpleParameterCommand SaveCommand { get; set; }
        public SimpleParameterCommand TestCommand { get; set; }
        #endregion

        /// <summary>
        /// Next is enabled only when at least one address is listed and no entry is in edit mode;
        /// for example, two addresses with one being edited leave Next disabled.
        /// </summary>
        protected virtual void UpdateNextButtonState()
        {
            NextButtonEnabled = RegistryBasedAddresses.Count > 0 &&
                                 Editing==false;
        }

        // Begin Methods
        #region Constructor
        public ConnectorControllerPageViewModel(MainWindowViewModel mainWindowViewModel, ConnectorDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            if (dataModel == null)
                throw (new ArgumentNullException("dataModel"));

            // Delete has no can-execute check; the other commands depend on the flags and on
            // address validity.
            AddCommand = new SimpleParameterCommand(AddAddress, AddAddressCanExecute);
            DeleteCommand = new SimpleParameterCommand(DeleteAddress);
            EditCommand = new SimpleParameterCommand(EditAddress, EditAddressCanExecute);
            SaveCommand = new SimpleParameterCommand(SaveAddress, SaveAddressCanExecute);
            TestCommand = new SimpleParameterCommand(TestAddress, TestAddressCanExecute);

            // Model of the entry box; its Index is 0 when the list starts empty and -1 otherwise,
            // and adds and deletes reapply the same rule.
            CurrentRegistryBasedAddress = new AddressViewModel();

            if(BaseDataModel.ControllerAddresses.Count == 0)
            {
                CurrentRegistryBasedAddress.Index = 0;
            }
            else
            {
                CurrentRegistryBasedAddress.Index = -1;
            }
            
            // The page opens ready to add and not editing.
            Adding = true;
            Editing = false;
            _maxAddresses = 8;

            PageTitle = PageStrings.ControllerPage_PageTitle;
            NavigationTitle = PageStrings.ControllerPage_NavigationTitle;
            // These two hooks keep Next in step with the list and with edit mode, so callers need
            // not refresh it.
            RegistryBasedAddresses.CollectionChanged += delegate { UpdateNextButtonState();};
            RegisterOnPropertyChangedHandler(() => Editing, UpdateNextButtonState);

            // Single throws when zero or several groups match; the exception is logged and
            // _connector is left null.
            try
            {
                _connector = BaseDataModel.ComponentGroups.Single(x => x.ComponentGroup is ConnectorComponents.ComponentGroups.ConnectorComponentGroup);
            }
            catch(Exception)
            {
                Log.TraceErr("ConnectorControllerPageViewModel: One or more Connector component groups not found.");
            }
        }
        #endregion

        // Commands CanExecute & Execete
        private void AddAddress(object item)
        {
            // Trimmed in place, so the value that is tested and later stored has no surrounding
            // spaces.
            CurrentRegistryBasedAddress.Address = CurrentRegistryBasedAddress.Address.Trim();
            lock (_testAddresslock)
            {
                // The text is tested in a new AddressViewModel; the entry box only carries the
                // Testing flag, which blocks AddAddressCanExecute until the worker finishes.
                AddressViewModel a = new AddressViewModel { Address = CurrentRegistryBasedAddress.Address };
                CurrentRegistryBasedAddress.Testing = true;
                a.TestSuccess = null;
                a.TestOnAddSuccess = null;
                a.Testing = true;
                if (a.Address != null)
                {
                    using (var worker = new BackgroundWorker())
                    {
                        // DoWork runs the ping on a worker thread; TestAddressOnAddComplete then
                        // appends the result.
                        worker.DoWork += TestAddress;
                        worker.RunWorkerCompleted += TestAddressOnAddComplete;
                        worker.RunWorkerAsync(a);
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the add-time test finishes and appends the address whether or not the ping
        /// succeeded, keeping the outcome in TestOnAddSuccess.
        /// </summary>
        private void TestAddressOnAddComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // The entry box's Testing flag is cleared; a null result adds nothing.
            var ret = e.Result as AddressViewModel;
            CurrentRegistryBasedAddress.Testing = false;
            if (ret == null)
                return;
            // Index counts from 1: with two entries already listed, the appended copy gets Index
            // 3.
            ret.Testing = false;

            // Add the tested address to the registered sources list
            RegistryBasedAddresses.Add(new AddressViewModel
            {
                Address = ret.Address,
                TestOnAddSuccess = ret.TestOnAddSuccess,
                Index = RegistryBasedAddresses.Count + 1 
            });

            // The entry box is reset to -1 and emptied, ready for the next address.
            CurrentRegistryBasedAddress.Index = -1; 
            CurrentRegistryBasedAddress.Address = string.Empty;
            // Reaching 8 entries turns Adding off; DeleteAddress turns it back on.
            if (RegistryBasedAddresses.Count == _maxAddresses)
            {
                Adding = false;
            }
        }

        /// <summary>
        /// Removes the passed entry, ends edit mode if that entry was being edited, and restores
        /// the empty-list index and adding where allowed.
        /// </summary>
        private void DeleteAddress(object item)
        {
            var obrotroController = item as AddressViewModel;
            if (obrotroController != null)
            {
                RegistryBasedAddresses.Remove(obrotroController);

                if (obrotroController.Editing)
                {
                    obrotroController.Editing = false;
                    Editing = false;
                }

                if (RegistryBasedAddresses.Count == 0)
                {
                    CurrentRegistryBasedAddress.Index = 0;
                }

                // Adding is turned back on only while the list is under the limit and no other
                // entry is still being edited.
                if (RegistryBasedAddresses.Count < _maxAddresses && !Editing)
                {
                    Adding = true;
                }
            }
        }

        /// <summary>
        /// Only one entry is edited at a time: adding is suspended and the page-level Editing flag,
        /// which also disables Next, is raised.
        /// </summary>
        private void EditAddress(object item)
        {
            var address = item as AddressViewModel;
            if (address != null)
            {
                Adding = false;
                Editing = true;
                address.Editing = true;
            }
        }

        /// <summary>
        /// Entries whose text is null or empty are ignored, and they stay in edit mode.
        /// </summary>
        private void SaveAddress(object item)
        {
            var address = item as AddressViewModel;
            if(address != null && !string.IsNullOrEmpty(address.Address))
            {
                address.Editing = false;
                Editing = false;
                // Turning Adding back on and calling UpdateControllerString both happen only when
                // the list is below the limit.
                if (RegistryBasedAddresses.Count < _maxAddresses)
                {
                    Adding = true;
                    BaseDataModel.UpdateControllerString();
                }
            }
        }

        /// <summary>
        /// Retests an existing entry with the same DoWork handler used for adds, but
        /// TestAddressComplete only clears the Testing flag.
        /// </summary>
        private void TestAddress(object item)
        {
            AddressViewModel address = (AddressViewModel)item;
            lock (_testAddresslock)
            {
                // Earlier outcomes are reset to null before the new test starts.
                address.TestSuccess = null;
                address.TestOnAddSuccess = null;
                address.Testing = true;
                if (address.Address != null)
                {
                    using (var worker = new BackgroundWorker())
                    {
                        worker.DoWork += TestAddress;
                        worker.RunWorkerCompleted += TestAddressComplete;
                        worker.RunWorkerAsync(address);
                    }
                }
            }
        }

        /// <summary>
        /// The worker's result is the tested view model; if it is not an AddressViewModel, the
        /// entry box's Testing flag is cleared instead.
        /// </summary>
        private void TestAddressComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            var ret = e.Result as AddressViewModel;
            if (ret == null)
                CurrentRegistryBasedAddress.Testing = false;
            else
                ret.Testing = false;
        }

        /// <summary>
        /// Runs on the worker thread: the argument is passed through as the result so the
        /// completion handlers get the same view model, and both success flags are set to whether
        /// the test returned SUCCESS.
        /// </summary>
        private void TestAddress(object sender, DoWorkEventArgs e)
        {
            var addressViewModel = (AddressViewModel)e.Argument;
            e.Result = e.Argument;
            string errorMessage;
            addressViewModel.TestOnAddSuccess = addressViewModel.TestSuccess
                = TestAddress(addressViewModel.Address, out errorMessage) ==
                CoreUtilities.TestAddressResult.SUCCESS;
            addressViewModel.ErrorMessage = errorMessage;
        }

        #region exposedFunctions

        /// <summary>
        /// When CoreUtilities.ValidateAddress returns true, its result is returned without
        /// contacting the host; otherwise the extracted host is pinged on the configured connector
        /// port, or on 443 when none is set.
        /// </summary>
        public static CoreUtilities.TestAddressResult TestAddress(string address, out string errorMessage)
        {
            string host;
            CoreUtilities.TestAddressResult result;
            if (CoreUtilities.ValidateAddress(address, out errorMessage, out host, out result))
            {
                return result;
            }
            return PingController(host, InstallationEnvironment.UserPrefs.ConnectorPort ?? 443,
                out errorMessage);
        }

        /// <summary>
        /// Any response counts as success; a WebException maps to CONNECT_FAILURE and any other
        /// exception maps to UNEXPECTED_ERROR, and both are logged. errorMessage is always empty
        /// from this method.
        /// </summary>
        private static CoreUtilities.TestAddressResult PingController(string host, int port, out string errorMessage)
        {
            errorMessage = string.Empty;
            string connectorUrl = ConvertFdqnToUri(host, port);
            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.DownloadString(connectorUrl);
                }
                catch (WebException e)
                {
                    Log.TraceException(e);
                    return CoreUtilities.TestAddressResult.CONNECT_FAILURE;
                }
                catch (Exception e)
                {
                    Log.TraceException(e);
                    return CoreUtilities.TestAddressResult.UNEXPECTED_ERROR;
                }
            }
            return CoreUtilities.TestAddressResult.SUCCESS;
        }

        private static string ConvertFdqnToUri(string fdqn, int port)
        {
            string uri = "HTTPS://";
            uri = string.Concat(uri, fdqn, ":", port, "/Obrotro/Trust/ObrotroOnPremises/Ping");
            return uri;
        }

        #endregion exposedFunctions

        /// <summary>
        /// Adding is allowed only when no add test is running, the entry box holds non-blank text,
        /// and no listed address matches it, ignoring case and the entry's surrounding spaces; for
        /// example, ' ABC ' duplicates a stored 'abc'.
        /// </summary>
        private bool AddAddressCanExecute(object item)
        {
            if (!CurrentRegistryBasedAddress.Testing &&
                (ValidateAddress(CurrentRegistryBasedAddress.Address)) &&
                RegistryBasedAddresses.Where(address => address.Address.ToUpperInvariant() == CurrentRegistryBasedAddress.Address.Trim().ToUpperInvariant()).Count() == 0)
                return true;

            return false;
        }

        private bool EditAddressCanExecute(object arg)
        {
            return !Editing;
        }

        /// <summary>
        /// Duplicate check for edits: saving is blocked if the entry matches another listed
        /// address, ignoring case and surrounding spaces. A match whose Address is the very same
        /// string instance is skipped, so the edited entry is not compared with itself.
        /// </summary>
        private bool SaveAddressCanExecute(object item)
        {
            var address = item as AddressViewModel;
            if (address != null && 
                (ValidateAddress(address.Address) &&
                RegistryBasedAddresses.Where(
                    lAddress =>
                        (lAddress.Address.Trim().ToUpperInvariant() == address.Address.Trim().ToUpperInvariant() &&
                         !ReferenceEquals(lAddress.Address, address.Address))).Count() == 0))
                return true;

            return false;
        }

        /// <summary>
        /// Testing needs an entry that is not already being tested and has non-blank text.
        /// </summary>
        private bool TestAddressCanExecute(object item)
        {
            var address = item as AddressViewModel;
            return (address != null && !address.Testing && ValidateAddress(address.Address));
        }

        /// <summary>
        /// Null, empty and whitespace-only text fail; any other text passes, and the real check is
        /// left to TestAddress.
        /// </summary>
        public static bool ValidateAddress(string address)
        {
            if (address == null)
                return false;

            address = address.Trim();
            return (!string.IsNullOrEmpty(address));
        }

        /// <summary>
        /// Returns true only when the installation mode is Install.
        /// </summary>
        public override bool GetPageState()
        {
            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }

        /// <summary>
        /// Next is recomputed on every activation, before the base handling runs.
        /// </summary>
        public override Result PageActivate(WizardOperation action)
        {
            UpdateNextButtonState();
            return base.PageActivate(action);
        }
    } // class ConnectorControllerPageViewModel
} // Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
