using System.Linq;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
    /// <summary>
    ///     Represents the systems capabilities that will affect package selection (that is Desktop, or Server Based, Connected, etc.)
    /// </summary>
    public sealed class EnvironmentPageViewModel : VdaPageViewModel
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="EnvironmentPageViewModel" /> class.
        /// </summary>
        /// <param name="mainWindowViewModel"> The main window view model.</param>
        /// <param name="dataModel">The Data Model for the Metainstaller application</param>
        public EnvironmentPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            // On resume the mode recorded at the initial install is restored, so the package
            // selection stays the same as before the interruption.
            if (InstallationEnvironment.UserPrefs.InstallationResuming)
                Environment = InstallationEnvironment.UserPrefs.VdaEnvironmentMode;
                 // set environment mode to the same as what was used upon initial install
            else
                Environment = VdaEnvironment.EndUser; // Product defaults to single-session/desktop mode

            PageTitle = PageStrings.EnvironmentPage_PageTitle;
            NavigationTitle = PageStrings.EnvironmentPage_NavigationTitle;
        }

        /// <summary>
        /// Stored on the shared data model rather than on the page, so later pages and the engine
        /// see the value chosen here.
        /// </summary>
        public VdaEnvironment Environment
        {
            get { return VdaDataModel.Environment; }
            set { OnPropertyChanged(() => VdaDataModel.Environment, value, () => Environment); }
        }

        /// <summary>
        /// Validates the page state with the engine before navigation.
        /// </summary>
        /// <param name="action">The user action navigating out from this page to the engine.</param>
        /// <returns>The result of the validation action.</returns>
        public override Result PageValidate(WizardOperation action)
        {
            // The initialization runs only when moving forward; going back skips it.
            if (action == WizardOperation.Next) // Going forward, not back
            {
                // For items that were already installed (ie, will not be on the components page)
                // Run PreOperationInitialization to ensure any dependencies are properly configured
                foreach (var installGroup in InstallationEnvironment.AvailableInstallationGroups)
                {
                    // The true argument applies to every available group, including groups already
                    // installed that will not appear on the components page.
                    installGroup.PerformPreOperationInitialization(true);
                }
            }

            return base.PageValidate(action);
        }

        /// <summary>
        /// Gets a value indicating whether the page should be shown.
        /// </summary>
        /// <value><c>true</c> if the page should be enabled; otherwise, <c>false</c>.</value>
        public override bool GetPageState()
        {
            // The page is shown only for a product upgrade; every other install mode hides it.
            if (InstallationEnvironment.InstallationMode != InstallMode.Install)
                return false;

            // Upgrades from a base version of Jasper or later keep their existing environment, so
            // the choice is not offered.
            if (InstallationEnvironment.Upgrading && InstallationEnvironment.BaseProductVersion >= ProductVersion.Jasper)
                return false;

            // Server installations check the IcaTS component and desktop installations check
            // IcaWS.
            var component = ServerVdaInstallation ? (InstallableComponent) InstallationEnvironment.Manager.GetComponent<IcaTS>() : InstallationEnvironment.Manager.GetComponent<IcaWS>();

            // The page is shown only when the chosen component is not yet installed and can be
            // installed on this machine.
            return !component.AlreadyInstalled && component.CanInstallOnThisMachine();
        }

        public static bool ServerVdaInstallation => IcaWS.ServerVdaInstallation;
    }
}
