/*
 * Holds the message shown when an immediate reboot is needed, choosing the upgrade or install
 * wording from the constructor argument.
 */
using System.Linq.Expressions;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    public class RebootViewModel : BaseViewModel
    {
        private string _rebootMessage;
        public string RebootMessage
        {
            get { return _rebootMessage; }
            set { OnPropertyChanged(ref _rebootMessage, value, () => this.RebootMessage); }
        }

        public RebootViewModel(bool isUpgrading)
        {
            // The field is assigned directly, so no change notification is raised while the object
            // is being constructed.
            _rebootMessage = isUpgrading ?
                PageStrings.InstallPage_Progress_ImmediateRebootNeeded_Upgrade : 
                PageStrings.InstallPage_Progress_ImmediateRebootNeeded_Install;
        }
    }
}
