using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// Server data model
    /// </summary>
    public sealed class ServerDataModel : BaseDataModel
    {
        /// <summary>
        /// Used to determine whether the CEIP can be configured for this installation/machine.
        /// </summary>
        bool _ceipCanConfigure;
        
        #region Transient parameters

        /// <summary>
        /// A transient reference to the broker group required for CEIP configuration.
        /// </summary>
        ComponentGroupViewModel Broker { get; set; }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ServerDataModel()
        {
            //  Initialize the controller addresses list
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // Controller names are stored as one space-separated string; each piece becomes an
                // entry with a 1-based Index, e.g. "a b" gives a at 1 and b at 2. Consecutive
                // spaces produce empty entries, because no filter is applied in this loop.
                foreach (string controllerAddress in InstallationEnvironment.UserPrefs.ControllerNames.Split(' '))
                {
                    ControllerAddresses.Add(new AddressViewModel
                        {
                          Address = controllerAddress, 
                          Index = ControllerAddresses.Count + 1
                        });
                }
            }
        }

        #region Public Methods

        /// <summary>
        /// Utiltiy method that updates the component dependencies for this model.
        /// </summary>
        /// <remarks>
        /// Pseudo-baggage required to wire up the Broker component dependency.
        /// </remarks>
        public void UpdateComponentDependencies()
        {
              // The Broker group must be fetched before the first update, since
              // CeipConfigureUpdate reads Broker.IsSelected.
              Broker = GetComponentViewModel<BrokerServicesComponentGroup>();

              _ceipCanConfigure = TelemetryHelper.CallHomeCanBeConfigured();
              
              // Runs once now so the initial state is right, then again whenever the Broker
              // selection changes.
              CeipConfigureUpdate();
              RegisterOnPropertyChangedHandler(() => Broker.IsSelected, CeipConfigureUpdate);
        }

        /// <summary>
        /// Utility method that determines if CEIP should be configured based on
        /// both generally whether or not the machine it self has CEIP enabled 
        /// and the current selection state of the Broker component.
        /// </summary>
        private void CeipConfigureUpdate()
        {
            _ceipCanConfigure = TelemetryHelper.CallHomeCanBeConfigured();
            // CEIP is on only if both the machine allows it and Broker is selected; the machine
            // check is redone on every call rather than using the cached field.
            CeipConfigure = Broker.IsSelected && _ceipCanConfigure;
        }

        /// <summary>
        /// Gets or sets whether we should install MS SQL Server
        /// </summary>
        public bool InstallSql
        {
            get
            {
                return UserPrefs.InstallSqlServer;
            }
            set
            {
                 // While a resumed installation is running, writes are ignored without notice, so
                 // the stored SQL choice cannot change mid-resume.
                 if (!InstallationEnvironment.UserPrefs.InstallationResuming)
                 {
                     OnPropertyChanged(() => UserPrefs.InstallSqlServer, value, () => InstallSql);
                 }
            }
        }

        /// <summary>
        /// Gets or sets whether we should install Microsoft Remote Assistance
        /// </summary>
        public bool InstallRemoteAssistance
        {
            get
            {
                return UserPrefs.InstallRemoteAssistance;
            }
            set
            {
                OnPropertyChanged(() => UserPrefs.InstallRemoteAssistance, value, () => InstallRemoteAssistance);
            }
        }
        #endregion
    }
}
