using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// A simple aggregate data model for everything needed for the Session Recording (SR) installation
    /// </summary>
    public sealed class SRDataModel : BaseDataModel
    {
        private ObservableCollection<OptionViewModel> _loggingConfigOptions;

        /// <summary>
        /// Constructor
        /// </summary>
        public SRDataModel()
        {
            // Created once and never replaced, because the property has no setter; callers fill or
            // clear this instance so bindings keep watching it.
            _loggingConfigOptions = new ObservableCollection<OptionViewModel>();
        }

        /// <summary>
        /// Contains the options availabe for configuring the logging aspects of the SR server.
        /// </summary>
        public ObservableCollection<OptionViewModel> LoggingConfigOptions
        {
            get
            {
                // Returns the same collection every time, which starts empty until options are
                // added.
                return _loggingConfigOptions;
            }
        }

        /// <summary>
        /// Gets or sets if we should install the session recording policy console or not.
        /// </summary>
        public bool InstallSRServerPolicyConsole
        {
            get
            {
                // Each SR install flag reads straight from UserPrefs, so this model keeps no state
                // of its own and two instances always agree.
                return UserPrefs.InstallSRPolicyConsole;
            }
            set
            {
                // Stores the value in UserPrefs and then raises the change for
                // InstallSRServerPolicyConsole, so the UI name and the stored name can differ.
                OnPropertyChanged(() => UserPrefs.InstallSRPolicyConsole, value, () => InstallSRServerPolicyConsole);
            }
        }

        /// <summary>
        /// Gets or sets if we should install the session recording server or not.
        /// </summary>
        public bool InstallSRServerServer
        {
            get
            {
                return UserPrefs.InstallSRServer;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.InstallSRServer, value, () => InstallSRServerServer);
            }
        }

        /// <summary>
        /// Gets or sets if we should install the session recording logging server or not.
        /// </summary>
        public bool InstallSRServerLogging
        {
            get
            {
                return UserPrefs.InstallSRLogging;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.InstallSRLogging, value, () => InstallSRServerLogging);
            }
        }

        /// <summary>
        /// Get or sets if we should install the recording server's database or not.
        /// </summary>
        public bool InstallSRServerDatabase
        {
            get
            {
                return UserPrefs.InstallSRDatabase;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.InstallSRDatabase, value, () => InstallSRServerDatabase);
            }
        }

        /// <summary>
        /// Gets or sets the instance name of the database to use, if we're using an external database
        /// </summary>
        public string SRDatabaseInstanceName
        {
            get
            {
                // Null or empty is passed through unchanged; no trimming or validation happens at
                // this layer.
                return UserPrefs.SRDatabaseInstanceName;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRDatabaseInstanceName, value, () => SRDatabaseInstanceName);
            }
        }

        /// <summary>
        /// Gets or sets the database name to use, if we're using an external database
        /// </summary>
        public string SRDatabaseName
        {
            get
            {
                return UserPrefs.SRDatabaseName;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRDatabaseName, value, () => SRDatabaseName);
            }
        }

        /// <summary>
        /// Gets or sets the database failover partner to use, if we're using an external database
        /// </summary>
        public string SRDatabaseFailoverPartner
        {
            get
            {
                return UserPrefs.SRDatabaseFailoverPartner;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRDatabaseFailoverPartner, value, () => SRDatabaseFailoverPartner);
            }
        }

        /// <summary>
        /// Gets or sets the name of the SR server to allocate local database and local logging to.
        /// </summary>
        public string SRServerName
        {
            get
            {
                return UserPrefs.SRServerName;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRServerName, value, () => SRServerName);
            }
        }

        /// <summary>
        /// Gets or sets the name of the SR logging database to use if configured to.
        /// </summary>
        public string SRLoggingDatabaseName
        {
            get
            {
                return UserPrefs.SRLoggingDatabaseName;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRLoggingDatabaseName, value, () => SRLoggingDatabaseName);
            }
        }

        /// <summary>
        /// Gets or sets the name of the SR logging server failover partner to use if configured to.
        /// </summary>
        public string SRLoggingDatabaseFailoverPartner
        {
            get
            {
                return UserPrefs.SRLoggingDatabaseFailoverPartner;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.SRLoggingDatabaseFailoverPartner, value, () => SRLoggingDatabaseFailoverPartner);
            }
        }

        /// <summary>
        /// Gets or sets if we should enable SR logging.
        /// </summary>
        public bool EnableSRLogging
        {
            get
            {
                return UserPrefs.EnableSRLogging;
            }
            set
            {
                // This flag and EnableForcedSRLogging are stored independently, so nothing here
                // clears the forced flag when logging is turned off.
                OnPropertyChanged(() => UserPrefs.EnableSRLogging, value, () => EnableSRLogging);
            }
        }

        /// <summary>
        /// Gets or sets if should terminate sessions if errors occur while logging to the logging DB.
        /// </summary>
        public bool EnableForcedSRLogging
        {
            get
            {
                return UserPrefs.EnableForcedSRLogging;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.EnableForcedSRLogging, value, () => EnableForcedSRLogging);
            }
        }

        /// <summary>
        /// Name of the SR server for the agent to contact
        /// </summary>
        public string SRServerNameForAgent
        {
            get
            {
                return UserPrefs.SRServerNameForAgent;
            }

            set
            {
                OnPropertyChanged(() => UserPrefs.SRServerNameForAgent, value, () => SRServerNameForAgent);
            }
        }

        /// <summary>
        /// Protocol to be used by the SR agent to connect to the recording server
        /// The values for this property should come from the SRAgentProtocolType enum
        /// </summary>
        public string SRProtocolForAgent
        {
            get
            {
                // Held as free text rather than as SRAgentProtocolType, so any string is accepted
                // and stored.
                return UserPrefs.SRProtocolForAgent;
            }

            set
            {
                OnPropertyChanged(() => UserPrefs.SRProtocolForAgent, value, () => SRProtocolForAgent);
            }
        }

        /// <summary>
        /// SR Port for the agent to contact
        /// </summary>
        public string SRPortForAgent
        {
            get
            {
                // The port is kept as a string, so no range check or parsing is applied here.
                return UserPrefs.SRPortForAgent;
            }

            set
            {
                OnPropertyChanged(() => UserPrefs.SRPortForAgent, value, () => SRPortForAgent);
            }
        }
    }
}
