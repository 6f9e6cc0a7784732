/*
 * Builds the wizard page that warns when the existing license server or its license files are not
 * compatible with the upgrade. The constructor reads InstallationEnvironment.LicenseServerData
 * once and turns its compatibility and express flags into a title, a description, visibility flags
 * and the server address text. All of these are exposed as change-notifying properties for
 * binding. Next starts disabled and is tied to the Accepted checkbox, and GetPageState decides
 * whether the wizard shows the page at all.
 */
using System;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using System.Globalization;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    public class LicenseServerCompatiblityViewModel : ServerPageViewModel
    {
        private bool _accepted;
        private string _title;
        private string _description;
        private string _licenseServerAddress;
        private bool _showLicenseServerIncompatible;
        private bool _showLicensesIncompatible;
        private bool _showNoExpressUpdate;
        private string _invalidLicenseFileText;

        public string LicenseServerPageTitle { get { return _title; } set { OnPropertyChanged(ref _title, value, () => LicenseServerPageTitle); } }
        public string LicenseServerPageDescription { get { return _description; } set { OnPropertyChanged(ref _description, value, () => LicenseServerPageDescription); } }
        public string LicenseServerAddress { get { return _licenseServerAddress; } set { OnPropertyChanged(ref _licenseServerAddress, value, () => LicenseServerAddress); } }
        public bool ShowLicenseServerIncompatible { get { return _showLicenseServerIncompatible; } set { OnPropertyChanged(ref _showLicenseServerIncompatible, value, () => ShowLicenseServerIncompatible); } }
        public bool ShowLicensesIncompatible { get { return _showLicensesIncompatible; } set { OnPropertyChanged(ref _showLicensesIncompatible, value, () => ShowLicensesIncompatible); } }
        public bool Accepted { get { return _accepted; } set { OnPropertyChanged(ref _accepted, value, () => Accepted); } }
        public string InvalidLicenseFileText { get { return _invalidLicenseFileText; } set { OnPropertyChanged(ref _invalidLicenseFileText, value, () => InvalidLicenseFileText); } }
        public bool ShowNoExpressUpdate { get { return _showNoExpressUpdate; } set { OnPropertyChanged(ref _showNoExpressUpdate, value, () => ShowNoExpressUpdate); } }
        /// <summary>
        /// Computed on each read from ShowNoExpressUpdate, so it is false whenever an express
        /// license was detected. It has no setter and raises no change notification of its own.
        /// </summary>
        public bool NextButtonAvailable { get { return !ShowNoExpressUpdate; } }

        public LicenseServerCompatiblityViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_ToEnsureYouUpgradeSuccesfully;
            NavigationTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_UpgradeSuccessfully;

            // Title and description form a three-way choice. A compatible server gets the
            // license-file texts whatever LicensesCompatible says. An incompatible server gets the
            // server-only texts when licenses are compatible and the server-and-files texts when
            // they are not. Example: LicenseServerCompatible false and LicensesCompatible false
            // pick the AndFiles pair.
            if (InstallationEnvironment.LicenseServerData.LicenseServerCompatible)
            {
                LicenseServerPageTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_ItIsEssentialToUpgradeLicenseFile;
                LicenseServerPageDescription = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_LicenseFilesNotCompatible;
            }
            else
            {
                if (InstallationEnvironment.LicenseServerData.LicensesCompatible)
                {
                    LicenseServerPageTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_ItIsEssentialToUpgradeLicenseServer;
                }
                else
                {
                    LicenseServerPageTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_ItIsEssentialToUpgradeLicenseServerAndFiles;
                }
                if (InstallationEnvironment.LicenseServerData.LicensesCompatible)
                {
                    LicenseServerPageDescription = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_LicenseServerNotCompatible;
                }
                else
                {
                    LicenseServerPageDescription = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_LicenseServerAndFilesNotCompatible;
                }
            }
            // Both warning panels are hidden when an express license is in use, and
            // ShowNoExpressUpdate is set instead. Example: LicenseServerCompatible false with
            // ExpressLicense true gives ShowLicenseServerIncompatible false.
            ShowLicenseServerIncompatible = !InstallationEnvironment.LicenseServerData.LicenseServerCompatible && !InstallationEnvironment.LicenseServerData.ExpressLicense;
            // Joins address and port with a colon, so address lic01 and port 27000 give
            // lic01:27000. No check is made for an empty address or port.
            LicenseServerAddress = InstallationEnvironment.LicenseServerData.LicenseServerAddress + ":" + InstallationEnvironment.LicenseServerData.LicenseServerPort;
            ShowLicensesIncompatible = !InstallationEnvironment.LicenseServerData.LicensesCompatible && !InstallationEnvironment.LicenseServerData.ExpressLicense;
            ShowNoExpressUpdate = InstallationEnvironment.LicenseServerData.ExpressLicense;
            // SADate is inserted unchanged into the localized format string, which is formatted
            // under the current culture.
            InvalidLicenseFileText = String.Format(CultureInfo.CurrentCulture, Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerCompatibilityPage_InvalidLicenseFile, InstallationEnvironment.LicenseServerData.SADate);
            // Next is disabled on every construction, and the Accepted handler below is the only
            // code in this class that enables it again.
            NextButtonEnabled = false;
            // With an express license no handler is registered, so Next stays disabled whatever
            // value Accepted takes.
            if (!ShowNoExpressUpdate)
            {
                RegisterOnPropertyChangedHandler(() => Accepted, () =>
                {
                    NextButtonEnabled = Accepted;
                });
            }
        }

        /// <summary>
        /// Returns true only when the underlying install mode is Undefined, the server or the
        /// license files are incompatible, and the installation is not resuming. Every other
        /// combination returns false. Example: Undefined, server compatible, licenses incompatible
        /// and not resuming gives true.
        /// </summary>
        public override bool GetPageState()
        {
            if (InstallationEnvironment.UnderlyingInstallMode == InstallMode.Undefined)
            {
                if (!InstallationEnvironment.LicenseServerData.LicenseServerCompatible || !InstallationEnvironment.LicenseServerData.LicensesCompatible)
                {
                    return !InstallationEnvironment.UserPrefs.InstallationResuming;
                }
            }
            return false;
        }
    }
}
