/*
 * Base class for connector pages: it passes its arguments straight to BasePageViewModel and adds
 * only a typed view of the inherited DataModel.
 */
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
{
    public class ConnectorPageViewModel : BasePageViewModel
    {
        #region Constructor
        public ConnectorPageViewModel(MainWindowViewModel mainWindowViewModel, ConnectorDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
        }
        #endregion

        #region Page Properties

        /// <summary>
        /// Returns null when DataModel is not a ConnectorDataModel, because the cast uses as.
        /// </summary>
        public ConnectorDataModel ConnectorDataModel
        {
            get
            {
                return DataModel as ConnectorDataModel;
            }
        }

        #endregion

    } // class ConnectorPageViewModel
} // Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
