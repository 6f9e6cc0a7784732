namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Input;

    using Obrotro.Console.CommonControls.DialogHost;
    using Obrotro.Console.CommonControls.Services;
    using Obrotro.Console.Common;
    using Obrotro.MetaInstaller.SRComponents.ComponentGroups;
    using Obrotro.MetaInstaller.UI.Common.Commands;
    using Obrotro.MetaInstaller.UI.Controls;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;

    using Unity;

    using CC = Obrotro.Console.Common;
    using CIR = Obrotro.MetaInstaller.UI.Resources;

    /// <summary>
    ///     SRDatabaseAndServerConfigPageViewModel
    /// </summary>
    public class SRDatabaseAndServerConfigPageViewModel : BasePageViewModel
    {
        #region Fields

        /// <summary>SR server component group</summary>
        private readonly ComponentGroupViewModel srServer;

        /// <summary>SR server feature</summary>
        private readonly OptionViewModel srServerFeature;

        /// <summary>SR database feature</summary>
        private readonly OptionViewModel srDatabaseFeature;

        /// <summary>
        /// object to restrict TestDatabase
        /// </summary>
        private readonly object _testDatabaselock = new object();

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of SRDatabaseAndServerConfigPageViewModel class
        /// </summary>
        /// <param name="mainWindowViewModel">
        /// Wizard main window view model - required by BasePageViewModel
        /// </param>
        /// <param name="dataModel">
        /// Database and Server configuration data model
        /// </param>
        public SRDatabaseAndServerConfigPageViewModel(
            MainWindowViewModel mainWindowViewModel,
            SRDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // Title and navigation text are set before the try block, so the page still has them
            // if a component lookup below throws.
            this.PageTitle = PageStrings.SRDbAndServerConfigPage_PageTitle;
            this.NavigationTitle = PageStrings.SRDbAndServerConfigPage_NavigationTitle;

            try
            {
                // The three address view models are created before anything else in the try, so a
                // failed component lookup further down never leaves them null.
                this.CurrentSRInstanceName = new AddressViewModel();
                this.CurrentSRDatabaseName = new AddressViewModel();
                this.CurrentSRServerAddress = new AddressViewModel();

                // The addresses are seeded from the data model before the change handlers are
                // attached, so seeding does not write back or touch the Next button.
                this.CurrentSRInstanceName.Address = this.SRDataModel.SRDatabaseInstanceName;
                this.CurrentSRDatabaseName.Address = this.SRDataModel.SRDatabaseName;
                this.CurrentSRServerAddress.Address = this.SRDataModel.SRServerName;

                this.CurrentSRInstanceName.PropertyChanged += this.SRDatabaseAndServerConfigPageViewModelPropertyChanged;
                this.CurrentSRDatabaseName.PropertyChanged += this.SRDatabaseAndServerConfigPageViewModelPropertyChanged;
                this.CurrentSRServerAddress.PropertyChanged += this.SRDatabaseAndServerConfigPageViewModelPropertyChanged;

                // Next starts disabled and is only enabled by the address change handler once both
                // database tests have run and succeeded.
                this.NextButtonEnabled = false;
                this.TestCommand = new SimpleParameterCommand(this.TestDatabaseExecute, this.TestDatabaseCanExecute);

                // Single throws when there is no SR server component group, or more than one; the
                // catch below then leaves both feature options null as well.
                this.srServer = this.BaseDataModel.ComponentGroups.Single(
                    x => x.ComponentGroup is SRServerComponentGroup);
                // This lambda reads SRServer.IsSelected, which only works while srServer is not
                // null, so it must stay after the Single call.
                this.RegisterOnPropertyChangedHandler(() => this.SRServer.IsSelected, () =>{this.Enabled = this.GetPageState();});

                // check whether there are 'install server feature' and 'install db feature' options
                this.srServerFeature =
                    this.SRDataModel.ConfigOptions.SingleOrDefault(
                        x => x.Title.Equals(PageStrings.SRFeaturePage_InstallServerServer, StringComparison.OrdinalIgnoreCase));
                // SingleOrDefault gives null when no config option carries this title, and
                // GetPageState allows for either feature being null.
                this.srDatabaseFeature =
                    this.SRDataModel.ConfigOptions.SingleOrDefault(
                        x => x.Title.Equals(PageStrings.SRFeaturePage_InstallServerDatabase, StringComparison.OrdinalIgnoreCase));


                // These run even when a feature option is null; a failure here ends in the same
                // catch and log message as a missing server group.
                this.RegisterOnPropertyChangedHandler(() => this.SRServerFeature.IsSelected, () => { this.Enabled = this.GetPageState(); });
                this.RegisterOnPropertyChangedHandler(() => this.SRDatabaseFeature.IsSelected, () => { this.Enabled = this.GetPageState(); });
            }
            catch (Exception)
            {
                // The message names the component group, but any failure inside the try ends up
                // here.
                Log.TraceErr("SRDatabaseAndServerConfigPageViewModel: SRServer component group not found.");
            }

            // Runs whether or not construction failed, so the page falls back to the
            // install-mode-only rule when components are missing.
            this.Enabled = this.GetPageState();
        }

        #endregion Constructors and Destructors

        #region Public Properties

        /// <summary>
        /// Gets or sets SRServer.
        /// </summary>
        public ComponentGroupViewModel SRServer
        {
            get
            {
                return this.srServer;
            }
        }

        /// <summary>
        /// Gets or sets SRServerFeature.
        /// </summary>
        public OptionViewModel SRServerFeature
        {
            get
            {
                return this.srServerFeature;
            }
        }

        /// <summary>
        /// Gets or sets SRDatabaseFeature.
        /// </summary>
        public OptionViewModel SRDatabaseFeature
        {
            get
            {
                return this.srDatabaseFeature;
            }
        }

        /// <summary>
        /// Gets or sets CurrentSRInstanceName.
        /// </summary>
        public AddressViewModel CurrentSRInstanceName { get; private set; }

        /// <summary>
        /// Gets or sets CurrentSRDatabaseName.
        /// </summary>
        public AddressViewModel CurrentSRDatabaseName { get; private set; }

        /// <summary>
        /// Gets or sets CurrentSRServerAddress.
        /// </summary>
        public AddressViewModel CurrentSRServerAddress { get; private set; }

        /// <summary>
        /// Gets SRDataModel.
        /// </summary>
        public SRDataModel SRDataModel
        {
            get
            {
                // Null when the base data model is not an SRDataModel; every pass-through property
                // below would then throw.
                return this.DataModel as SRDataModel;
            }
        }

        /// <summary>
        /// Gets or sets SRDatabaseInstanceName.
        /// </summary>
        public string SRDatabaseInstanceName
        {
            get
            {
                return this.SRDataModel.SRDatabaseInstanceName;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRDatabaseInstanceName,
                    value,
                    () => this.SRDatabaseInstanceName);
            }
        }

        /// <summary>
        /// Gets or sets SRDatabaseName.
        /// </summary>
        public string SRDatabaseName
        {
            get
            {
                return this.SRDataModel.SRDatabaseName;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRDatabaseName,
                    value,
                    () => this.SRDatabaseName);
            }
        }

        /// <summary>
        /// Gets or sets SRDatabaseFailoverPartner.
        /// </summary>
        public string SRDatabaseFailoverPartner
        {
            get
            {
                return this.SRDataModel.SRDatabaseFailoverPartner;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRDatabaseFailoverPartner,
                    value,
                    () => this.SRDatabaseFailoverPartner);
            }
        }

        /// <summary>
        /// Gets or sets SRServerName.
        /// </summary>
        public string SRServerName
        {
            get
            {
                return this.SRDataModel.SRServerName;
            }

            set
            {
                this.OnPropertyChanged(
                    () => this.SRDataModel.SRServerName,
                    value,
                    () => this.SRServerName);
            }
        }

        /// <summary>
        /// Gets or sets TestCommand.
        /// </summary>
        public SimpleParameterCommand TestCommand { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// API for address viewmodel property changed event handling
        /// </summary>
        /// <param name="sender">
        /// Sender of the event, which is the address viewmodel in this case
        /// </param>
        /// <param name="e">
        /// Property changed event arguments
        /// </param>
        private void SRDatabaseAndServerConfigPageViewModelPropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            var address = sender as AddressViewModel;

            if (address == null)
            {
                return;
            }

            // The addresses are copied to the data model only when Address itself changed; changes
            // to test flags skip this and only re-check Next.
            if (string.Equals(e.PropertyName, CC.ReflectionUtilities.GetPropertyName(() => address.Address)))
            {
                this.SRDatabaseInstanceName = this.CurrentSRInstanceName.Address;
                this.SRDatabaseName = this.CurrentSRDatabaseName.Address;
                this.SRServerName = this.CurrentSRServerAddress.Address;
                if (address != this.CurrentSRServerAddress)
                {
                    address.TestSuccess = null;
                }
            }

            // TestSuccess is null before a test and while one runs, so Next stays off until both
            // the instance and database tests have a result.
            if (this.CurrentSRInstanceName.TestSuccess != null
                && this.CurrentSRDatabaseName.TestSuccess != null)
            {
                // The server address only has to be non-blank here; its format is checked in
                // PageValidate on moving forward.
                this.NextButtonEnabled = this.CurrentSRInstanceName.TestSuccess.Value
                       && this.CurrentSRDatabaseName.TestSuccess.Value
                       && ValidateNotEmpty(this.CurrentSRServerAddress.Address);
            }
            else
            {
                this.NextButtonEnabled = false;
            }
        }

        private bool TestDatabaseCanExecute(object item)
        {
            AddressViewModel addressVm = this.CurrentSRInstanceName;
            AddressViewModel addressViewModel = this.CurrentSRDatabaseName;

            if (addressVm == null || addressViewModel == null)
            {
                return false;
            }

            // A test can start only when neither field is mid-test and both names are non-blank;
            // this blocks a second test while one is running.
            return !addressVm.Testing
                   && !addressViewModel.Testing
                   && ValidateNotEmpty(addressVm.Address)
                   && ValidateNotEmpty(addressViewModel.Address);
        }

        private void TestDatabaseExecute(object item)
        {
            // The command parameter has to be an AddressViewModel, otherwise this cast throws.
            var addressViewModel = (AddressViewModel)item;
            this.TestDatabase(addressViewModel, this.TestDatabaseExecuteComplete);
        }

        /// <summary>
        ///     Gets the test result view model.
        /// </summary>
        /// <param name="addressViewModel">
        /// Address view model
        /// </param>
        /// <param name="completedHandler">
        /// Event handler for testing completed
        /// </param>
        private void TestDatabase(AddressViewModel addressViewModel, RunWorkerCompletedEventHandler completedHandler)
        {
            lock (this._testDatabaselock)
            {
                // Both fields are reset to untested and marked busy before the worker starts,
                // which disables Next through the change handler.
                this.CurrentSRInstanceName.TestSuccess = null;
                this.CurrentSRInstanceName.TestOnAddSuccess = null;
                this.CurrentSRInstanceName.Testing = true;

                this.CurrentSRDatabaseName.TestSuccess = null;
                this.CurrentSRDatabaseName.TestOnAddSuccess = null;
                this.CurrentSRDatabaseName.Testing = true;

                var databaseInstanceName = this.CurrentSRInstanceName.Address;
                var databaseName = this.CurrentSRDatabaseName.Address;

                // With a null name no worker starts, so both fields stay marked busy until another
                // test runs.
                if (databaseInstanceName != null && databaseName != null)
                {
                    // Dispose runs right after RunWorkerAsync returns; the handlers are already
                    // wired, so the work started here still runs.
                    using (var worker = new BackgroundWorker())
                    {
                        worker.DoWork += this.TestDatabase;
                        worker.RunWorkerCompleted += completedHandler;
                        worker.RunWorkerAsync(addressViewModel);
                    }
                }
            }
        }

        /// <summary>
        ///     Test SQL database
        /// </summary>
        /// <param name="sender">
        /// The sender
        /// </param>
        /// <param name="e">
        /// The eventArgs
        /// </param>
        private void TestDatabase(object sender, DoWorkEventArgs e)
        {
            AddressViewModel addressVm = this.CurrentSRInstanceName;
            AddressViewModel addressDatabaseVm = this.CurrentSRDatabaseName;

            string errorMessage;
            // Runs on a worker thread, so the TestSuccess and ErrorMessage writes raise change
            // notifications off the UI thread.
            addressVm.TestSuccess = DatabaseUtilities.TestInstance(addressVm.Address, out errorMessage);
            addressVm.ErrorMessage = errorMessage;

            // Permissions are checked only on a reachable instance; the same error string is
            // passed by ref and may be overwritten.
            if (addressVm.TestSuccess == true)
            {
                addressVm.TestSuccess = DatabaseUtilities.TestUserPermission(addressVm.Address, out errorMessage);
                addressVm.ErrorMessage = errorMessage;
            }

            if (addressVm.TestSuccess == true)
            {
                string dbFailoverPartner, instanceName;
                // The out value named dbFailoverPartner goes into the error message, while
                // instanceName becomes the failover partner setting.
                addressDatabaseVm.TestSuccess = DatabaseUtilities.TestInstanceAndDatabase(addressVm.Address, addressDatabaseVm.Address, out instanceName, out dbFailoverPartner);
                addressDatabaseVm.ErrorMessage = dbFailoverPartner;
                // The failover partner is only overwritten after a successful database test that
                // returned a non-empty name.
                if (addressDatabaseVm.TestSuccess == true && !string.IsNullOrEmpty(instanceName))
                {
                    this.SRDatabaseFailoverPartner = instanceName;
                }
            }
            else
            {
                // A failed instance test also fails the database, so both get a result and Next is
                // re-evaluated as disabled.
                addressDatabaseVm.TestSuccess = false;
            }
        }


        /// <summary>
        /// Test database after execution completed
        /// </summary>
        /// <param name="sender">
        /// Not used in this case
        /// </param>
        /// <param name="e">
        /// Not used in this case
        /// </param>
        private void TestDatabaseExecuteComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Both busy flags are cleared regardless of outcome; the results were already written
            // by the worker.
            this.CurrentSRInstanceName.Testing = false;
            this.CurrentSRDatabaseName.Testing = false;
        }

        /// <summary>
        ///     Validation - address not empty
        /// </summary>
        /// <param name="address">
        /// Address
        /// </param>
        /// <returns>
        /// True if the address is not empty, false otherwise
        /// </returns>
        public static bool ValidateNotEmpty(string address)
        {
            if (address == null)
            {
                return false;
            }

            // Only whitespace counts as empty, so "  " is rejected while " a " passes.
            address = address.Trim();

            return !string.IsNullOrEmpty(address);
        }

        /// <summary>
        /// Validates the instance name and database name.
        /// </summary>
        /// <param name="address">Input string to be verified.</param>
        /// <returns>True for valid; False for invalid.</returns>
        public static bool ValidateDatabaseName(string address)
        {
            var retVal = false;
            if (ValidateNotEmpty(address))
            {
                var instanceArray = address.Trim();
                // One to 123 ASCII letters or digits; underscores, hyphens, spaces and non-ASCII
                // letters are all rejected.
                var regEx = new Regex(@"^[A-Za-z0-9]{1,123}$");
                if (regEx.IsMatch(instanceArray))
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// validate the text changes when typing
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">TextCompositionEventArgs.</param>
        public static void DatabaseNameTextBoxTextValidate(object sender, TextCompositionEventArgs e)
        {
            // e.Text is usually the single typed character, so each keystroke is checked on its
            // own and bad ones are dropped with an error dialog.
            if (!ValidateDatabaseName(e.Text))
            {
                e.Handled = true;
                PrintErrorMsgForDatabaseNameInvalid();
                return;
            }

            e.Handled = false;
        }

        /// <summary>
        /// validate the space key when typing
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">KeyEventArgs.</param>
        public static void DatabaseNameTextBoxKeyValidate(object sender, KeyEventArgs e)
        {
            // Space is blocked here because typed spaces may not reach the text-input check above.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                PrintErrorMsgForDatabaseNameInvalid();
                return;
            }

            e.Handled = false;
        }

        /// <summary>
        /// validate validate the text pasted in
        /// </summary>
        /// <param name="sender">Object.</param>
        /// <param name="e">DataObjectPastingEventArgs.</param>
        public static void DatabaseNameTextBoxPasteValidate(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                // A paste is cancelled silently, with no dialog, if the whole pasted string fails
                // the name rule.
                var isValidText = ValidateDatabaseName(e.DataObject.GetData(typeof(string)) as string);
                if (!isValidText)
                {
                    e.CancelCommand();
                }
            }
        }

        private static void PrintErrorMsgForDatabaseNameInvalid()
        {
            // Both services come from the Unity container, so they must be registered before any
            // validation handler runs.
            var dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
            var messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
            messageDialog.ShowError(dialogHost, PageStrings.SRDbAndServerConfigPage_Error_DatabaseName_Invalid);
        }

        private static bool ValidateServerAddress(string address)
        {
            // Throws on a null address; PageValidate passes SRServerName straight in.
            var upperAddress = address.ToUpperInvariant();
            var machineName = Environment.MachineName.ToUpperInvariant();

            // Local names are ".", "LOCALHOST" or this machine's name, compared
            // case-insensitively; "srv01" passes only if it is the local machine name.
            bool isLocal = upperAddress.Equals(".") || upperAddress.Equals("LOCALHOST") || upperAddress.Equals(machineName);
            // Otherwise exactly one backslash is needed, as in "HOST\INST"; "HOST" alone and
            // "A\B\C" both fail.
            bool isInstanceName = upperAddress.Contains(@"\") && upperAddress.IndexOf(@"\", StringComparison.CurrentCultureIgnoreCase) == upperAddress.LastIndexOf(@"\", StringComparison.CurrentCultureIgnoreCase);

            return isLocal || isInstanceName;
        }

        /// <summary>
        /// API to do page validation before page switching event
        /// </summary>
        /// <param name="action">
        /// The action to be validated
        /// </param>
        /// <returns>
        /// Page switching result according to validation
        /// </returns>
        public override Result PageValidate(WizardOperation action)
        {
            if (WizardOperation.MoveForward == action)
            {
                // The server name is checked only on MoveForward, so going back never fails, even
                // with a bad address.
                if (!ValidateServerAddress(this.SRServerName))
                {
                    this.CurrentSRServerAddress.TestSuccess = false;
                    this.CurrentSRServerAddress.ErrorMessage = PageStrings.SRDbAndServerConfigPage_Error_SrServerName;
                    return Result.ValidationFailure;
                }

                // The server field is marked successful on every pass, clearing any earlier error
                // text.
                this.CurrentSRServerAddress.TestSuccess = true;
                this.CurrentSRServerAddress.ErrorMessage = string.Empty;
            }

            return base.PageValidate(action);
        }

        /// <summary>
        /// Determines whether page is accessible or not
        /// </summary>
        /// <remarks>
        /// 1. In installation mode, page is accessible when the components are selected to be installed
        /// 2. In reconfiguration mode, it will always return false because this page doesn't show any
        /// configurations which can be modified later on.
        /// </remarks>
        public override bool GetPageState()
        {
            // The feature rule applies only when the server group exists and at least one feature
            // option was found.
            if (this.srServer != null && (this.SRServerFeature != null || this.SRDatabaseFeature != null))
            {
                return InstallationEnvironment.InstallationMode == InstallMode.Install
                       && this.srServer.IsSelected
                       && ((this.SRServerFeature != null && this.SRServerFeature.IsSelected) ||
                       (this.SRDatabaseFeature != null && this.SRDatabaseFeature.IsSelected));
            }

            // If the component lookup failed, the page shows in every install run.
            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }

        #endregion
    }
}
