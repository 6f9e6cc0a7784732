using System.Windows;
using System.Windows.Forms.Design;


namespace Obrotro.MetaInstaller.UI.Pages.Common
{
    /// <summary>
    /// Options that determine whether this installation has complete, failed, has been canceled or needs a reboot.
    /// </summary>
    public enum FinishedState
    {
        /// <summary>
        /// The installation is incomplete
        /// </summary>
        Incomplete,

        /// <summary>
        /// The installation is complete
        /// </summary>
        Complete,

        /// <summary>
        /// The installation attempt failed
        /// </summary>
        Failed,

        /// <summary>
        /// The installation has been canceled
        /// </summary>
        Canceled,

        /// <summary>
        /// The installation completed, but a reboot is required
        /// </summary>
        RebootNeeded
    }
}
