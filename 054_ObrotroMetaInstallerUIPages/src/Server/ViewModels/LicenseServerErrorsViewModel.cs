/*
 * Drives the wizard page that lists license problems found before an upgrade: an incompatible
 * license server, incompatible license files, an incompatible SA date or an express license. The
 * constructor copies these flags from InstallationEnvironment.LicenseServerData into bindable
 * properties, formats the SA date message and picks a single step message by priority.
 * OpenLinkCommand opens a help target chosen by the same priority, so the link matches the step
 * text. The Agree checkbox gates the Next button, and GetPageState decides whether the page
 * appears.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using System.Globalization;


namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    public class LicenseServerErrorsViewModel : ServerPageViewModel
    {
        private bool _licenseServerIncompatible;
        private bool _licensesIncompatible;
        private bool _agree;
        private bool _saIncompatible;
        private bool _expressLicenseUsed;
        private string _saDateMessage;
        private string __licenseStepMessage;

        public bool Agree { get { return _agree; } set { OnPropertyChanged(ref _agree, value, () => Agree); } }
        public bool LicenseServerIncompatible { get { return _licenseServerIncompatible; } set { OnPropertyChanged(ref _licenseServerIncompatible, value, () => LicenseServerIncompatible); } }
        public bool LicensesIncompatible { get { return _licensesIncompatible; } set { OnPropertyChanged(ref _licensesIncompatible, value, () => LicensesIncompatible); } }
        public bool SAIncompatible { get { return _saIncompatible; } set { OnPropertyChanged(ref _saIncompatible, value, () => SAIncompatible); } }
        public bool ExpressLicenseUsed { get { return _expressLicenseUsed; } set { OnPropertyChanged(ref _expressLicenseUsed, value, () => ExpressLicenseUsed); } }
        public string SADateMessage { get { return _saDateMessage; } set { OnPropertyChanged(ref _saDateMessage, value, () => SADateMessage); } }
        public string LicenseStepMessage { get { return __licenseStepMessage; } set { OnPropertyChanged(ref __licenseStepMessage, value, () => LicenseStepMessage); } }

        public LicenseServerErrorsViewModel(MainWindowViewModel mainWindowViewModel, BaseDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            PageTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Title;
            NavigationTitle = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_NavigationTitle;

            // Next stays disabled until the Agree handler registered at the end of the constructor
            // sees Agree become true.
            NextButtonEnabled = false;
            SAIncompatible = InstallationEnvironment.LicenseServerData.SADateIncompatible;
            LicenseServerIncompatible = !InstallationEnvironment.LicenseServerData.LicenseServerCompatible;
            LicensesIncompatible = !InstallationEnvironment.LicenseServerData.LicensesCompatible;
            ExpressLicenseUsed = InstallationEnvironment.LicenseServerData.ExpressLicense;

            // When SADate equals the UnknownSADate resource, the date inside the message is an
            // empty string. Otherwise the value is parsed with ParseExact under the invariant
            // culture, which throws FormatException if the text does not match the pattern.
            // Nothing in this constructor catches that exception.
            string saDate = InstallationEnvironment.LicenseServerData.SADate;
            string saDateString = saDate != Obrotro.MetaInstaller.Properties.Resources.UnknownSADate ? DateTime.ParseExact(saDate, "yyyy.mmdd", CultureInfo.InvariantCulture).ToString("yyyy-mm-dd", CultureInfo.CurrentCulture) : String.Empty;
            SADateMessage = String.Format(CultureInfo.CurrentCulture, Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_SA_Invalid, saDateString);

            // Only one step message is chosen, checked in the order server, licenses, SA date. For
            // example, if the server and the SA date are both incompatible, only the server
            // message is shown. If none of the three applies, as with an express license alone,
            // LicenseStepMessage stays null.
            if (LicenseServerIncompatible)
            {
                LicenseStepMessage = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleServer;
            }
            else if (LicensesIncompatible)
            {
                LicenseStepMessage = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleLicenses;
            }
            else if (SAIncompatible)
            {
                LicenseStepMessage = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleSADate;
            }
            // The command can always execute, and OpenLink ignores its parameter.
            OpenLinkCommand = new SimpleParameterCommand(OpenLink, o => true);
            RegisterOnPropertyChangedHandler(() => Agree, () =>
            {
                NextButtonEnabled = Agree;
            });
        }
        public SimpleParameterCommand OpenLinkCommand { get; private set; }
        /// <summary>
        /// Opens the help target through the shell's open verb, so the system's default handler
        /// launches it. The target is picked with the same server, licenses, SA date priority as
        /// LicenseStepMessage.
        /// </summary>
        private void OpenLink(object o)
        {
            Process webpage = new Process();
            webpage.StartInfo.UseShellExecute = true;
            webpage.StartInfo.RedirectStandardOutput = false;
            if (LicenseServerIncompatible)
            {
                webpage.StartInfo.FileName = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleServer_Target;
            }
            else if (LicensesIncompatible)
            {
                webpage.StartInfo.FileName = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleLicenses_Target;
            }
            else if (SAIncompatible)
            {
                webpage.StartInfo.FileName = Obrotro.MetaInstaller.UI.Resources.PageStrings.LicenseServerErrorsPage_Step2_IncompatibleSADate_Target;
            }
            webpage.StartInfo.Verb = "open";
            // If no flag selected a target, FileName is left unset and Start throws. That
            // exception, like any other launch failure, is logged and swallowed, so the wizard
            // keeps running.
            try
            {
                webpage.Start();
            }
            catch (Exception ex)
            { 
                Log.TraceException(ex);
            }
        }

        /// <summary>
        /// Returns true only when the underlying install mode is Undefined, the run is not resuming
        /// and at least one problem is present. Unlike the compatibility page, an SA date problem
        /// or an express license on its own is enough. Example: compatible server and licenses with
        /// ExpressLicense true gives true.
        /// </summary>
        public override bool GetPageState()
        {
            if (InstallationEnvironment.UnderlyingInstallMode == InstallMode.Undefined)
            {
                if (!InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    if (InstallationEnvironment.LicenseServerData.SADateIncompatible
                        || !InstallationEnvironment.LicenseServerData.LicenseServerCompatible
                        || !InstallationEnvironment.LicenseServerData.LicensesCompatible
                        || InstallationEnvironment.LicenseServerData.ExpressLicense)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
