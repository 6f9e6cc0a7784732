/*
 * Adds each component group to the page's list, first disabling and unselecting any group that
 * cannot install on this machine.
 */
#region Namespaces

using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

#endregion

namespace Obrotro.MetaInstaller.UI.Pages.SR.ViewModels
{
    public sealed class SRComponentPageViewModel : ComponentPageViewModel
    {
        public SRComponentPageViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel) : base(mainWindowViewModel, dataModel)
        {
        }

        public override void InsertComponentIntoList(ComponentGroupViewModel c, ObservableCollection<ComponentGroupViewModel> comList)
        {
            if (!c.ComponentGroup.CanInstallOnThisMachine())
            {
                // if we can't install this component group on this machine, disable it
                c.Enabled = false;
                c.IsSelected = false;
            }

            // Disabled groups are still added, so the list keeps every group in the order they
            // arrive.
            comList.Add(c);
        }
    }
}
