/*
 * Drives the SR logging configuration page. It mirrors the database instance and logging database
 * names from the SR data model into two address view models, and adds two checkboxes (enable
 * logging and forced logging) to the data model's logging options. Forced logging is usable only
 * while logging is enabled. Next stays disabled until a background test passes: it checks the
 * instance, then user permission, then the database. Editing either name clears that result. The
 * page is enabled in Install mode while both the server group and the logging feature are
 * selected.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.SRComponents.ComponentGroups;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;

#endregion

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    public class SRLoggingConfigPageViewModel : BasePageViewModel
    {
        #region Fields

        private readonly ComponentGroupViewModel srServer;
        private readonly OptionViewModel srLoggingFeature;

        /// <summary>
        /// Static and shared by all instances; each CreateListOfOptions call replaces them.
        /// </summary>
        private static OptionViewModel _srLoggingEnabledOption;
        private static OptionViewModel _srForcedLoggingEnabledOption;

        /// <summary>
        /// Serializes resetting the test flags and starting the background worker.
        /// </summary>
        private readonly Object _testLoggingDatabaseLock = new Object();

        #endregion

        #region Constructors

        #region SRLoggingConfigPageViewModel(MainWindowViewModel mainWindowViewModel, SRDataModel dataModel)

        /// <summary>
        /// The address view models must exist before the handlers below write to them.
        /// </summary>
        public SRLoggingConfigPageViewModel(MainWindowViewModel mainWindowViewModel, SRDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // initialize the display strings for this page
            PageTitle = PageStrings.SRLoggingConfigPage_PageTitle;
            NavigationTitle = PageStrings.SRLoggingConfigPage_NavigationTitle;

            try
            {
                // Initialize the logging database name and SR instance address view model for the first time
                CurrentSRLoggingDatabaseName = new AddressViewModel();
                CurrentSRInstanceName = new AddressViewModel();

                // Set the logging database name and instance name from the data model
                CurrentSRLoggingDatabaseName.Address = SRDataModel.SRLoggingDatabaseName;
                CurrentSRInstanceName.Address = SRDataModel.SRDatabaseInstanceName;

                // Listen for changes on the logging database name in order to clear the test success value if changed
                CurrentSRLoggingDatabaseName.PropertyChanged += AddressViewModelPropertyChanged;

                // A new instance name in the data model invalidates the last database test, so
                // TestSuccess is cleared and Next is disabled until a new test passes.
                RegisterOnPropertyChangedHandler(() => SRDataModel.SRDatabaseInstanceName, () =>
                {
                    CurrentSRInstanceName.Address = SRDataModel.SRDatabaseInstanceName;
                    CurrentSRLoggingDatabaseName.TestSuccess = null;
                    NextButtonEnabled = false;
                });

                // Create and listen for changes to the logging option commands
                ListOfLoggingOptions = new ReadOnlyObservableCollection<OptionViewModel>(SRDataModel.LoggingConfigOptions);
                // Each constructor call appends the two options to the shared data model
                // collection and attaches the change handler to each one.
                foreach (OptionViewModel option in CreateListOfOptions(dataModel))
                {
                    SRDataModel.LoggingConfigOptions.Add(option);
                    option.PropertyChanged += OptionViewModelPropertyChanged;
                }

                // This will prevent the page from being valid before the logging database has been tested
                NextButtonEnabled = false;

                // Create the command to test the logging database
                TestCommand = new SimpleParameterCommand(TestDatabaseExecute, TestDatabaseCanExecute);

                // get references to the features we need it for
                srServer = BaseDataModel.ComponentGroups.SingleOrDefault(x => x.ComponentGroup is SRServerComponentGroup);
                RegisterOnPropertyChangedHandler(() => SRServer.IsSelected, () =>
                {
                    Enabled = GetPageState();
                });

                // Found by matching the features page's logging title with an ordinal comparison;
                // CreatePages builds the features page before this page, so its options are
                // already in ConfigOptions.
                srLoggingFeature = SRDataModel.ConfigOptions.SingleOrDefault(x => x.Title.Equals(PageStrings.SRFeaturePage_InstallServerLogging, StringComparison.Ordinal));

                RegisterOnPropertyChangedHandler(() => SRLoggingFeature.IsSelected, () =>
                {
                    Enabled = GetPageState();
                });

            }
            catch (Exception)
            {
                Log.TraceErr("SRLoggingConfigPageViewModel: SRServer component group not found.");
            }

            // Evaluated even when setup failed.
            Enabled = GetPageState();
        }

        #endregion
        #endregion

        #region Properties

        #region Injected Properties

        public ComponentGroupViewModel SRServer
        {
            get { return srServer; }
        }
        public OptionViewModel SRLoggingFeature
        {
            get { return srLoggingFeature; }
        }
   
        public SRDataModel SRDataModel
        {
            get { return DataModel as SRDataModel; }
        }

        public AddressViewModel CurrentSRInstanceName { get; private set; }

        public AddressViewModel CurrentSRLoggingDatabaseName { get; private set; }

        /// <summary>
        /// The getter reads the data model directly; the setter hands the data model property and
        /// the value to the base OnPropertyChanged, raising change for SRLoggingDatabaseName.
        /// </summary>
        public string SRLoggingDatabaseName
        {
            get { return SRDataModel.SRLoggingDatabaseName; } 
            set
            {
                OnPropertyChanged(() => SRDataModel.SRLoggingDatabaseName, value, () => SRLoggingDatabaseName);
            }
        }

        public string SRLoggingDatabaseFailoverPartner
        {
            get { return SRDataModel.SRLoggingDatabaseFailoverPartner; }
            set
            {
                OnPropertyChanged(() => SRDataModel.SRLoggingDatabaseFailoverPartner, value, () => SRLoggingDatabaseFailoverPartner);
            }
        }

        public ReadOnlyObservableCollection<OptionViewModel> ListOfLoggingOptions { get; private set; }


        #endregion

        #region Commands

        public SimpleParameterCommand TestCommand { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Runs for every property change on the database address, not only Address, so Next is
        /// recomputed from the current TestSuccess each time.
        /// </summary>
        private void AddressViewModelPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            var address = sender as AddressViewModel;
            if (address == null) return;

            // If the database name changes after we have already tested, this will reflect into our database object
            if (string.Equals(e.PropertyName, ReflectionUtilities.GetPropertyName(() => address.Address)))
            {
                SRLoggingDatabaseName = CurrentSRLoggingDatabaseName.Address;
                CurrentSRLoggingDatabaseName.TestSuccess = null;
            }

            // Example: after a passing test with the name "Logs", Next is enabled; after editing
            // the name, TestSuccess is null and Next is disabled.
            if (CurrentSRLoggingDatabaseName.TestSuccess != null)
            {
                NextButtonEnabled = CurrentSRLoggingDatabaseName.TestSuccess.Value && ValidateNotEmpty(CurrentSRLoggingDatabaseName.Address);
            }
            else
            {
                NextButtonEnabled = false;
            }
        }

        /// <summary>
        /// Keeps forced logging subordinate to logging, whichever option changed.
        /// </summary>
        private void OptionViewModelPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            var option = sender as OptionViewModel;
            if (option == null) return;

            if (string.Equals(e.PropertyName, ReflectionUtilities.GetPropertyName(() => option.IsSelected)))
            {
                var enableLoggingOption = SRDataModel.LoggingConfigOptions.SingleOrDefault(x => string.Equals(x.Title, PageStrings.SRLoggingConfigPage_Checkbox_EnableLogging, StringComparison.Ordinal));
                var enableForcedLoggingOption = SRDataModel.LoggingConfigOptions.SingleOrDefault(x => string.Equals(x.Title, PageStrings.SRLoggingConfigPage_Checkbox_EnableForcedLogging, StringComparison.Ordinal));

                // Both options are found by title; if either is missing, nothing changes.
                if (enableLoggingOption != null && enableForcedLoggingOption != null)
                {
                    // Turning logging off clears and locks forced logging; turning it back on
                    // unlocks forced logging but does not reselect it.
                    if (!enableLoggingOption.IsSelected)
                    {
                        enableForcedLoggingOption.IsSelected = false;
                        enableForcedLoggingOption.Enabled = false;
                    }
                    else
                    {
                        enableForcedLoggingOption.Enabled = true;
                    }
                }
            }
        }

        #region CreateListOfOptions

        private static IEnumerable<OptionViewModel> CreateListOfOptions(SRDataModel dataModel)
        {
            // Default selections come from saved user preferences.
            var selectLoggingByDefault = InstallationEnvironment.UserPrefs.EnableSRLogging;
            var selectForcedLoggingByDefault = InstallationEnvironment.UserPrefs.EnableForcedSRLogging;

            var options = new List<OptionViewModel>();

        _srLoggingEnabledOption = new OptionViewModel(() => dataModel.EnableSRLogging,
                                                      PageStrings.SRLoggingConfigPage_Checkbox_EnableLogging,
                                                      PageStrings.SRLoggingConfigPage_Checkbox_EnableLogging_Description,
                                                      dataModel, selectLoggingByDefault);
            options.Add(_srLoggingEnabledOption);
            
        _srForcedLoggingEnabledOption = new OptionViewModel(() => dataModel.EnableForcedSRLogging,
                                                      PageStrings.SRLoggingConfigPage_Checkbox_EnableForcedLogging,
                                                      PageStrings.SRLoggingConfigPage_Checkbox_EnableForcedLogging_Description,
                                                      dataModel, selectForcedLoggingByDefault);
            options.Add(_srForcedLoggingEnabledOption);
            return options;
        }
        #endregion

        #region Command Methods

        /// <summary>
        /// The test is allowed only when both address view models exist, neither is testing, and
        /// both addresses contain non-whitespace text.
        /// </summary>
        private bool TestDatabaseCanExecute(Object item)
        {
            var instanceAddress = CurrentSRInstanceName;
            var databaseAddress = CurrentSRLoggingDatabaseName;

            return instanceAddress != null && databaseAddress != null && (!instanceAddress.Testing && !databaseAddress.Testing && ValidateNotEmpty(instanceAddress.Address) && ValidateNotEmpty(databaseAddress.Address));
        }

        private void TestDatabaseExecute(Object item)
        {
            // The command parameter is passed to the worker as its argument, but the DoWork
            // handler reads the page's own address view models instead.
            var destinationAddressViewModel = (AddressViewModel)item;

            TestDatabase(destinationAddressViewModel, TestDatabaseExecuteComplete );
        }

        private void TestDatabase(AddressViewModel addressViewModel, RunWorkerCompletedEventHandler completedHandler)
        {
            // Clears earlier results and sets Testing on both addresses before the worker starts;
            // Testing makes TestDatabaseCanExecute return false, so a second test cannot start
            // meanwhile.
            lock (_testLoggingDatabaseLock)
            {
                CurrentSRInstanceName.TestSuccess = null;
                CurrentSRInstanceName.TestOnAddSuccess = null;
                CurrentSRInstanceName.Testing = true;

                CurrentSRLoggingDatabaseName.TestSuccess = null;
                CurrentSRLoggingDatabaseName.TestOnAddSuccess = null; 
                CurrentSRLoggingDatabaseName.Testing = true;

            var instanceName = CurrentSRInstanceName.Address;
            var databaseName = CurrentSRLoggingDatabaseName.Address;

            // If either address is null, no worker starts and both Testing flags stay set.
            if (instanceName != null && databaseName != null)
            {
                using (var bw = new BackgroundWorker())
                {
                    bw.DoWork += TestDatabase;
                    bw.RunWorkerCompleted += completedHandler;
                    bw.RunWorkerAsync(addressViewModel);
                }
            }
            }
        }
        
        /// <summary>
        /// Runs on the worker thread in three stages, each only if the previous one passed: reach
        /// the instance, check user permission, then reach the database on that instance. Example:
        /// if the instance answers but the permission check fails, the instance result is false
        /// with the permission error, and the database result is set to false.
        /// </summary>
        private void TestDatabase(object sender, DoWorkEventArgs e)
        {
            AddressViewModel instanceAddress = CurrentSRInstanceName;
            AddressViewModel databaseAddress = CurrentSRLoggingDatabaseName;

            String errorMessage;
            instanceAddress.TestSuccess = DatabaseUtilities.TestInstance(instanceAddress.Address, out errorMessage);
            instanceAddress.ErrorMessage = errorMessage;

            if (instanceAddress.TestSuccess == true)
            {
                instanceAddress.TestSuccess = DatabaseUtilities.TestUserPermission(instanceAddress.Address, out errorMessage);
                instanceAddress.ErrorMessage = errorMessage;
            }
            if (instanceAddress.TestSuccess == true)
            {
                String theFailoverPartner;
                databaseAddress.TestSuccess = DatabaseUtilities.TestInstanceAndDatabase(instanceAddress.Address, databaseAddress.Address, out theFailoverPartner, out errorMessage);
                databaseAddress.ErrorMessage = errorMessage;

                // A failover partner is recorded only when the database test passes and a partner
                // name was returned; otherwise the earlier value is kept.
                if (databaseAddress.TestSuccess == true && !String.IsNullOrEmpty(theFailoverPartner))
                {
                    SRLoggingDatabaseFailoverPartner = theFailoverPartner;
                }
            }
            else
            {
                databaseAddress.TestSuccess = false;
            }
        }
        
        /// <summary>
        /// Clears both Testing flags, then InvalidateRequerySuggested makes WPF ask commands again
        /// whether they can execute, so the Test button can be re-enabled.
        /// </summary>
        private void TestDatabaseExecuteComplete(Object sender, RunWorkerCompletedEventArgs e)
        {
            CurrentSRInstanceName.Testing = false;
            CurrentSRLoggingDatabaseName.Testing = false;

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Null, empty and whitespace-only text all count as empty; for example "  " returns false.
        /// </summary>
        public static Boolean ValidateNotEmpty(String address)
        {
            if (address == null) return false;
            address = address.Trim();
            return !String.IsNullOrEmpty(address);
        }

        #endregion

     
        /// <summary>
        /// Determines whether the MetaInstaller functionality described by the current page is available to be shown.
        /// </summary>
        /// <returns>true if the current page is enabled, false otherwise.</returns>
        public override bool GetPageState()
        {
            // Both the server group and the logging feature must be selected; if either was not
            // found, only the install mode decides.
            if (srServer != null && srLoggingFeature != null)
            {
                return InstallationEnvironment.InstallationMode == InstallMode.Install
                          && srServer.IsSelected && srLoggingFeature.IsSelected;
            }

            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }
        
        /// <summary>
        /// Adds nothing beyond the base activation.
        /// </summary>
        public override Result PageActivate(WizardOperation action)
        {
            return base.PageActivate(action);
        }
    }
}
