/*
 * Page view model for VDA pages, whose constructor requires a VdaDataModel and re-exposes it with
 * that type.
 */
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class VdaPageViewModel : BasePageViewModel
    {
        public VdaPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel) : base(mainWindowViewModel, dataModel)
        {
        }

        public VdaDataModel VdaDataModel
        {
            get
            {
                // The "as" cast yields null if DataModel returns something other than a
                // VdaDataModel.
                return DataModel as VdaDataModel;
            }
        }
    } 
}
