/*
 * Summary page for the VDA wizard, the same as the shared summary page except that it marks a
 * reboot as needed from construction.
 */
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    public sealed class VdaSummaryPageViewModel : SummaryPageViewModel
    {
        public VdaSummaryPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel model)
            : base(mainWindowViewModel, model)
        {
            RebootNeeded = true;
        }
    }
}
