namespace Obrotro.MetaInstaller.UI.DataModels
{
    /// <summary>
    /// A simple data model for the print server options
    /// </summary>
    public sealed class PrintServerDataModel : BaseDataModel
    {
        /// <summary>
        /// Determines whether we should remove all registered virtual printer and virtual port entries 
        /// during the installation.
        /// </summary>
        public bool ConfigureUpsServerPrinterPorts
        {
            get
            {
                return UserPrefs.ConfigureUpsServerPrinterPorts;
            }
            set
            {
                // Writes straight into UserPrefs and notifies under this property's name, so the
                // choice survives the page being rebuilt.
                OnPropertyChanged(() => UserPrefs.ConfigureUpsServerPrinterPorts, value, () => ConfigureUpsServerPrinterPorts);
            }
        }
    }
}
