using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    /// <summary>
    /// Method that refers to the method for installing a collection of IInstallableComponentGroup objects.
    /// </summary>
    /// <param name="groups">The groups to install</param>
    /// <returns>The result of the installation</returns>
    public delegate InstallResult DoInstall(ICollection<Obrotro.MetaInstaller.IInstallableComponentGroup> groups);

    /// <summary>
    /// A simple enumeration that enumerates the generalized install action status for a given Component Group
    /// </summary>
    public enum GroupSummaryStatus
    {
        /// <summary>
        /// The action relevant to this given component group has not yet begun on this component group.
        /// </summary>
        ActionNotStarted = 0,

        /// <summary>
        /// The action relevant to this given component group has failed on this component group.
        /// </summary>
        ActionFailed,

        /// <summary>
        /// The action relevant to this given component group is still in progress for this component group.
        /// </summary>
        ActionInProgress,

        /// <summary>
        /// The action relevant to this given component group has been completed for this component group.
        /// </summary>
        ActionCompleted
    }
}
