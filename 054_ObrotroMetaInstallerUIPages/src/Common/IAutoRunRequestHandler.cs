namespace Obrotro.MetaInstaller.UI.Pages.Common
{
    /// <summary>
    /// Interface for handling requests for auto run mode
    /// </summary>
    public  interface IAutoRunRequestHandler
    {
        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchServerInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchVdaInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchVdaForServersInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchObrotroStudioInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchObrotroDirectorInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchObrotroLicenseServerInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchObrotroStoreFrontInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchPrintServerInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchUserCredentialInstallation();

        /// <summary>
        /// Method that the form will use to perform an automated installation
        /// </summary>
        void LaunchSRInstallation();
    }
}
