using System.Security.Principal;
using System.Windows;
using Obrotro.MetaInstaller.UI.Controls;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    /// <summary>
    ///  The available options for connecting the VDA to the broker infrastructure
    /// </summary>
    public enum AddressType
    {
        /// <summary>
        /// Indicates that we shall configure this later
        /// </summary>
        ConfigureLater,

        /// <summary>
        /// An IP based configuration
        /// </summary>
        RegistryBasedEntry,

        /// <summary>
        /// An active directory based configuration
        /// </summary>
        ActiveDirectory,

        /// <summary>
        /// An MCS provisioned machine, set by the provisioning process
        /// </summary>
        McsProvided
    }
}
