/*
 * View model for the connector X.509 page: it requires a data model, takes its page and navigation
 * titles from the string resources, and returns true from GetPageState only in Install mode.
 */
using System;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
{
    public class ConnectorX509PageViewModel : BasePageViewModel
    {
        // Begin Methods
        #region Constructor
        public ConnectorX509PageViewModel(MainWindowViewModel mainWindowViewModel, ConnectorDataModel dataModel) : base(mainWindowViewModel, dataModel)
        {
            // This check runs after the base constructor has already received the data model.
            if (dataModel == null) throw (new ArgumentNullException("dataModel"));

            PageTitle = PageStrings.ConnectorPage_X509_PageTitle;
            NavigationTitle = PageStrings.ConnectorPage_X509_NavigationTitle;
        }
        #endregion

        public override bool GetPageState()
        {
            return InstallationEnvironment.InstallationMode == InstallMode.Install;
        }
    } // class ConnectorX509PageViewModel
} // Obrotro.MetaInstaller.UI.Pages.Connector.ViewModels
