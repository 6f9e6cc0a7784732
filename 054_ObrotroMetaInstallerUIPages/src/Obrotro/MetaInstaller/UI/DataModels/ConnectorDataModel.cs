using System;

namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// Delivery Controller data model
    /// </summary>
    public sealed class ConnectorDataModel : BaseDataModel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectorDataModel()
        {
            // The backing value already lives in UserPrefs, so this assignment goes through the
            // setter and only raises a change notification so bound controls pick up the stored
            // port.
            DeliveryControllerPort = UserPrefs.ConnectorPort;
        }

        /// <summary>
        /// Gets or sets the port number that the DDC is using for configuration
        /// </summary>
        /// <remarks>
        /// A special getter that ensures that our configuration is correct when a user backs-up and
        /// changes the configuration to no-longer require the Connector.
        /// </remarks>
        public Int32? DeliveryControllerPort
        {
            get
            {
                // There is no local field, so a value changed elsewhere in UserPrefs (for example
                // after the user steps back) is always what is read here.
                return UserPrefs.ConnectorPort;
            }

            set
            {
                OnPropertyChanged(() => UserPrefs.ConnectorPort, value, () => DeliveryControllerPort);
            }
        }
    }
}
