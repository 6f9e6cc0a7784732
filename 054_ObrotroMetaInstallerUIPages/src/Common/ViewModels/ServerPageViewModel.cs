/*
 * Page view model that takes any BaseDataModel and exposes it typed as a ServerDataModel for
 * server pages.
 */
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    /// <summary>
    /// view model for server page
    /// </summary>
    public class ServerPageViewModel : BasePageViewModel
    {
        public ServerPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel) : base(mainWindowViewModel, dataModel)
        {
        }

        public ServerDataModel ServerDataModel
        {
            get
            {
                // The "as" cast yields null when the page was built with a data model of another
                // type.
                return BaseDataModel as ServerDataModel;
            }
        }
    }
}
