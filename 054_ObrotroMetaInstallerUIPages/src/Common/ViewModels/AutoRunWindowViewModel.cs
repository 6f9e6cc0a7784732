#region Imports

using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Management.Automation;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.PrintServer.ComponentGroups;
using Obrotro.MetaInstaller.PrintServer.Components;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Common.Controls;
using Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups;
using Obrotro.MetaInstaller.UserCredential.Components;
using Obrotro.MetaInstaller.SRComponents.ComponentGroups;
using Obrotro.MetaInstaller.Vda;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.UI.Resources;

#endregion

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    /// <summary>
    /// This is the base class for the Autorun feature.
    /// </summary>
    public abstract class AutoRunWindowViewModel : BaseViewModel, IAutoRunRequestHandler       
    {
        /// <summary>
        /// The window starts hidden, and the Visible property is the only thing that changes this.
        /// </summary>
        private Visibility _visibility = Visibility.Hidden;
        private const string RalveVanServerSetup = "RalveVanServerSetup.exe";
        private const string RalveVanVdaSetup = "RalveVanVdaSetup.exe";
        /// <summary>
        /// Every support-page redirect in this class uses this article, except the XP branch of the
        /// VDA handler.
        /// </summary>
        private const string OsRemovalLink = "http://support.example/article/CTX139030";

        /// <summary>
        /// Broker services install action.
        /// </summary>
        private bool _ddcInstallationEnabled;

        /// <summary>
        /// Broker services install description.
        /// </summary>
        private string _ddcInstallationDescription;

        /// <summary>
        /// Broker services install title.
        /// </summary>
        private string _ddcInstallationTitle;

        /// <summary>
        /// Whether VDA Install is enabled.
        /// </summary>
        private bool _vdaInstallationEnabled;

        /// <summary>
        /// VDA Installation description. 
        /// </summary>
        private string _vdaInstallationDescription;

        /// <summary>
        /// VDA Installation title.
        /// </summary>
        private string _vdaInstallationTitle;

        /// <summary>
        /// Whether VDA for Server Install is enabled.
        /// </summary>
        private bool _vdaForServerInstallationEnabled;

        /// <summary>
        /// VDA for Server Installation description.
        /// </summary>
        private string _vdaForServerInstallationDescription;

        /// <summary>
        /// VDA for Server Installation title.
        /// </summary>
        private string _vdaForServerInstallationTitle;

        /// <summary>
        /// Desktop Studio install action.
        /// </summary>
        private bool _desktopStudioInstallationEnabled;

        /// <summary>
        /// Desktop Studio install description.
        /// </summary>
        private string _desktopStudioInstallationDescription;

        /// <summary>
        /// Desktop Studio install title.
        /// </summary>
        private string _desktopStudioInstallationTitle;

        /// <summary>
        /// Whether Print Server needs install.
        /// </summary>
        private bool _printServerInstallationEnabled;

        /// <summary>
        /// Title for the Print Server install row.
        /// </summary>
        private string _printServerInstallationTitle;

        /// <summary>
        /// Description for the Print Server install row.
        /// </summary>
        private string _printServerInstallationDescription;

        /// <summary>
        /// Title for the User Credential Service install row.
        /// </summary>
        private string _userCredentialInstallationTitle;

        /// <summary>
        /// Description for the User Credential Service install row.
        /// </summary>
        private string _userCredentialInstallationDescription;

        /// <summary>
        /// Whether User Credential Service needs install.
        /// </summary>
        private bool _userCredentialInstallationEnabled;

        /// <summary>
        /// Title for the SR row.
        /// </summary>
        private string _SRInstallationTitle;

        /// <summary>
        /// Description for the SR row.
        /// </summary>
        private string _SRInstallationDescription;

        /// <summary>
        /// Whether SR needs install.
        /// </summary>
        private bool _SRInstallationEnabled;

        /// <summary>
        /// Whether Obrotro Director needs install.
        /// </summary>
        private bool _obrotroDirectorInstallationEnabled;

        /// <summary>
        /// Description for the Obrotro Director install row.
        /// </summary>
        private string _obrotroDirectorInstallationDescription;

        /// <summary>
        /// Title for the Obrotro Director install row.
        /// </summary>
        private string _obrotroDirectorInstallationTitle;

        /// <summary>
        /// Whether Obrotro License Server needs install.
        /// </summary>
        private bool _obrotroLicenseServerInstallationEnabled;

        /// <summary>
        /// Title for the Obrotro License Server install row.
        /// </summary>
        private string _obrotroLicenseServerInstallationTitle;

        /// <summary>
        /// Description for the Obrotro License Server install row.
        /// </summary>
        private string _obrotroLicenseServerInstallationDescription;

        /// <summary>
        /// Whether Obrotro StoreFront needs install.
        /// </summary>
        private bool _obrotroStoreFrontInstallationEnabled;

        /// <summary>
        /// Title for the Obrotro StoreFront install row.
        /// </summary>
        private string _obrotroStoreFrontInstallationTitle;

        /// <summary>
        /// Description for the Obrotro StoreFront install row.
        /// </summary>
        private string _obrotroStoreFrontInstallationDescription;

        /// <summary>
        /// Indicates whether or not the autorun is ready. Autorun is ready when the autorun settings are read
        /// and install actions are computed.
        /// </summary>
        private bool _autoRunReady;

        /// <summary>
        /// Indicates whether a install is being launched or not.
        /// </summary>
        private bool _ddcInstallationLaunching;

        /// <summary>
        /// Indicates whether a PrintServer install is being launched or not.
        /// </summary>
        private bool _printServerInstallationLaunching;

        /// <summary>
        /// Indicates whether a User Credential Service install is being launched or not.
        /// </summary>
        private bool _userCredentialInstallationLaunching;

        /// <summary>
        /// Indicates whether a SR install is being launched or not.
        /// </summary>
        private bool _SRInstallationLaunching;

        /// <summary>
        /// Indicates whether a VDA install is being launched or not.
        /// </summary>
        private bool _vdaInstallationLaunching;

        /// <summary>
        /// Indicates whether a VDA for server install is being launched or not.
        /// </summary>
        private bool _vdaForServerInstallationLaunching;

        /// <summary>
        /// Indicates whether the Studio install is being launched or not.
        /// </summary>
        private bool _obrotroStudioInstallationLaunching;

        /// <summary>
        /// Indicates whether the Obrotro Director install is being launched or not.
        /// </summary>
        private bool _obrotroDirectorInstallationLaunching;

        /// <summary>
        /// Indicates whether the Obrotro License Server install is being launched or not.
        /// </summary>
        private bool _obrotroLicenseServerInstallationLaunching;

        /// <summary>
        /// Indicates whether the Obrotro StoreFront install is being launched or not.
        /// </summary>
        private bool _obrotroStoreFrontInstallationLaunching;

        private bool _isEnabled;
        private string _serversHeader;
        private string _workstationsHeader;
        private string _extendHeader;
        private bool _serverUpgrading;
        private InstallationManager _serverManager;
        private InstallationManager _vdaManager;
        private InstallationManager _printManager;
        private InstallationManager _userCredentialManager;
        private InstallationManager _SRManager;

        private IInstallableComponentGroup brokerServicesComponentGroup;
        private IInstallableComponentGroup managementConsoleComponentGroup;
        private IInstallableComponentGroup dmcComponentGroup;
        private IInstallableComponentGroup licenseServerComponentGroup;

        private InstallState _brokerServicesComponentGroupState;
        private InstallState _managementConsoleComponentGroupState;
        private InstallState _dmcComponentGroupState;
        private InstallState _licenseServerComponentGroupState;

        /// <summary>
        /// Set only by the constructor's background worker; it reads false until detection has
        /// finished.
        /// </summary>
        public bool IsAnyControllerComponentGroupUpgradeable
        {
            get
            {
                return _isAnyControllerComponentGroupUpgradeable;
            }
        }

        private bool _isAnyControllerComponentGroupUpgradeable;

        /// <summary>
        /// Flag of a pre-Rhone Metainstaller that's found
        /// </summary>
        private bool _preRhoneMetaInstallerFound;

        /// <summary>
        /// XenApp 7.0 TP 1 or TP2 is detected on the machine
        /// </summary>
        private bool _serverJasperTp1OrTp2Installed;

        /// <summary>
        /// If XenApp is installed on the machine
        /// </summary>
        private bool _xenAppInstalled;

        /// <summary>
        /// Initializes the commands and starts detecting the installed products.
        /// </summary>
        protected AutoRunWindowViewModel()
        {
            // Default all the installation windows to enabled since progress workflow
            // implementation already has logic to handle disabled installation component
            IsEnabled = true;
            // These defaults are the non-upgrade headers. Server and VDA detection may later
            // replace them with the upgrade variants.
            ServersHeader = PageStrings.InstallationOptions_ColumnTitle_Servers;
            WorkstationsHeader = PageStrings.InstallationOptions_ColumnTitle_Workstations;
            ExtendHeader = PageStrings.InstallationOptions_ColumnTitle_ManagementComponents;

            InstallPrintServerCommand = new SimpleParameterCommand(
                                          InstallPrintServerCommandHandler,
                                          InstallPrintServerCommandCanExecute);

            InstallUserCredentialCommand = new SimpleParameterCommand(
                                          InstallUserCredentialCommandHandler,
                                          InstallUserCredentialCommandCanExecute);

            InstallSRCommand = new SimpleParameterCommand(
                                          InstallSRCommandHandler,
                                          InstallSRCommandCanExecute);

            InstallServerCommand = new SimpleParameterCommand(
                                          InstallServerCommandHandler,
                                          InstallServerCommandCanExecute);

            InstallVdaCommand = new SimpleParameterCommand(
                                          InstallVdaCommandHandler,
                                          InstallVdaCommandCanExecute);
            InstallVdaForServerCommand = new SimpleParameterCommand(
                                          InstallVdaForServerCommandHandler,
                                          InstallVdaForServerCommandCanExecute);

            InstallObrotroStudioCommand = new SimpleParameterCommand(
                                          InstallDesktopStudioCommandHandler,
                                          InstallDesktopStudioCommandCanExecute);

            EdocsCommand = new SimpleParameterCommand(
                                          EDocsCommandHandler,
                                          EDocsCommandCanExecute);

            UpgradeCenterCommand = new SimpleParameterCommand(
                                          UpgradeCenterCommandHandler,
                                          UpgradeCenterCommandCanExecute);

            KnowledgeCenterCommand = new SimpleParameterCommand(
                                          KnowledgeCenterCommandHandler,
                                          KnowledgeCenterCommandCanExecute);

            InstallObrotroDirectorCommand = new SimpleParameterCommand(
                                        InstallObrotroDirectorCommandHandler,
                                        InstallObrotroDirectorCommandCanExecute);

            InstallObrotroLicenseServerCommand = new SimpleParameterCommand(
                                        InstallObrotroLicenseServerCommandHandler,
                                        InstallObrotroLicenseServerCommandCanExecute);

            InstallObrotroStoreFrontCommand = new SimpleParameterCommand(
                                        InstallObrotroStoreFrontCommandHandler,
                                        InstallObrotroStoreFrontCommandCanExecute);

            // Detect the installation state of each of the products in the background.
            using (BackgroundWorker worker = new BackgroundWorker())
            {
                // Detection runs off the UI thread. Until it completes, every Enabled flag keeps
                // its default of false, so every install command reports that it cannot execute.
                worker.DoWork += delegate(object sender, DoWorkEventArgs args)
                {
                    // Any failure in detection is caught here and passed on as the Result, so that
                    // it is handled on the thread that started the worker.
                    try
                    {
                        // The managers are created on the worker thread. They exist only after
                        // DoWork has run, so nothing may read them before AutoRunReady becomes
                        // true.
                        _serverManager = new InstallationManager(ProductName.Server);
                        _vdaManager = new InstallationManager(ProductName.Vda);
                        _printManager = new InstallationManager(ProductName.PrintServer);
                        _userCredentialManager = new InstallationManager(ProductName.UserCredential);
                        _SRManager = new InstallationManager(ProductName.SR);

                        // All four controller groups share the single server InstallationManager.
                        brokerServicesComponentGroup = new BrokerServicesComponentGroup(_serverManager);
                        managementConsoleComponentGroup = new ManagementConsoleComponentGroup(_serverManager);
                        dmcComponentGroup = new DmcComponentGroup(_serverManager);
                        licenseServerComponentGroup = new LicenseServerComponentGroup(_serverManager);

                        // These four states are read with allowUpgrade false. License server
                        // detection later takes its own state with allowUpgrade true, so the two
                        // values can differ.
                        _brokerServicesComponentGroupState = brokerServicesComponentGroup.InstallationStatus(false);
                        _managementConsoleComponentGroupState = managementConsoleComponentGroup.InstallationStatus(false);
                        _dmcComponentGroupState = dmcComponentGroup.InstallationStatus(false);
                        _licenseServerComponentGroupState = licenseServerComponentGroup.InstallationStatus(false);

                        // Computed before any Detect method runs, because the Studio and Director
                        // detection read IsAnyControllerComponentGroupUpgradeable.
                        _isAnyControllerComponentGroupUpgradeable =
                            (_brokerServicesComponentGroupState == InstallState.OldVersionInstalled ||
                            _managementConsoleComponentGroupState == InstallState.OldVersionInstalled ||
                            _dmcComponentGroupState == InstallState.OldVersionInstalled ||
                            _licenseServerComponentGroupState == InstallState.OldVersionInstalled);

                        // The order matters. DetectPreinstalledServerFeatures sets the pre-Rhone,
                        // Jasper TP, XenApp and upgrading flags, and every later Detect method
                        // reads them. Moving it down would leave those flags false for the methods
                        // that run before it.
                        DetectPreinstalledServerFeatures();
                        DetectPreinstalledPrintServerFeatures();
                        DetectPreinstalledConsoleFeatures();
                        DetectPreinstalledVdaFeatures();
                        DetectPreinstalledObrotroDirectorFeatures();
                        DetectPreinstalledObrotroLicenseServerFeatures();
                        DetectPreinstalledObrotroStoreFrontFeatures();
                        DetectPreinstalledObrotroUserCredentialFeatures();
                        DetectPreinstalledObrotroSRFeatures();
                    }
                    catch (Exception ex)
                    {
                        // When DoWork stores the exception as its Result, RunWorkerCompleted sees
                        // it as args.Result and not as args.Error.
                        args.Result = ex;
                    }
                };

                worker.RunWorkerCompleted +=
                    delegate(object sender, RunWorkerCompletedEventArgs args)
                    {
                        // The Result is null when detection succeeded, so the cast yields null and
                        // no error is reported.
                        Exception exception = args.Result as Exception;
                        if (exception != null)
                        {
                            // A detection failure is reported and the application exits with an
                            // unspecified-failure result.
                            CoreUtilities.ReportError(exception);
                            CoreUtilities.Exit(InstallResult.Failed);
                        }

                        // Marks the window ready, which raises AutoRunReadyEventHandler. This runs
                        // on the path with an exception too, after Exit has been called.
                        AutoRunReady = true;
                    };

                // The more-info view models are built on the constructing thread before the worker
                // starts, so they exist when LaunchAppAndClose hides them.
                ObrotroStudioMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Button_Console_Description_Install);
                ObrotroStudioMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                ObrotroDirectorMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Popup_ObrotroDirector);
                ObrotroDirectorMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                ObrotroLicenseServerMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Popup_ObrotroLicenseServer);
                ObrotroLicenseServerMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                ObrotroStoreFrontMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Popup_ObrotroStoreFront);
                ObrotroStoreFrontMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                PrintServerMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Button_PrintController_Description);
                PrintServerMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                ObrotroUserCredentialMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Popup_UserCredential);
                ObrotroUserCredentialMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                ObrotroSRMoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallationOptions_Popup_SR_Description);
                ObrotroSRMoreInfoViewModel.PopupStyle = PopupStyle.Clickable;

                // The work starts last, after both handlers are attached and the popups are built.
                // Leaving the using block does not cancel a BackgroundWorker that is already
                // running.
                worker.RunWorkerAsync();
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly")]
        [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
        public event Action<bool> AutoRunReadyEventHandler;

        /// <summary>
        /// Raised when the window should be closed.
        /// </summary>
        public event EventHandler<EventArgs> Closing;

        /// <summary>
        /// Handle the installation of the printserver.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallPrintServerCommandHandler(object item)
        {
            // On these OS versions the row may be enabled only to show its message, so clicking
            // opens the OS-removal article and does not install.
            if (InstallationEnvironment.OSVersion ==
                               OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012)
            {
                // A failure to open the browser is only logged. The launching flag is never set on
                // this path, so no spinner is left running.
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                // The spinner flag is set before the launch call, so that DisableSpinners can
                // clear it if the launch fails.
                PrintServerInstallationLaunching = true;
                this.LaunchPrintServerInstallation();
            }
        }

        /// <summary>
        /// Indicates if the PrintServer Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallPrintServerCommandCanExecute(object item)
        {
            // CanExecute follows the Enabled flag, so the button stays disabled until detection
            // has finished and enabled the row.
            return this.PrintServerInstallationEnabled;
        }
        /// <summary>
        /// Handle the installation of the UserCredentialService.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallUserCredentialCommandHandler(object item)
        {
            if (InstallationEnvironment.OSVersion ==
                               OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                UserCredentialInstallationLaunching = true;
                this.LaunchUserCredentialInstallation();
            }
        }

        /// <summary>
        /// Indicates if the UserCredentialService Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallUserCredentialCommandCanExecute(object item)
        {
            return this.UserCredentialInstallationEnabled;
        }

        /// <summary>
        /// Handle the installation of the SR.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallSRCommandHandler(object item)
        {
            // SR and Studio also send Windows 7 and Windows 8 64-bit to the support page; the
            // other server-side rows list only the server OS versions.
            if (InstallationEnvironment.OSVersion ==
                               OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012 ||
                 InstallationEnvironment.OSVersion == OS.Windows7 ||
                 InstallationEnvironment.OSVersion == OS.Windows8)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                SRInstallationLaunching = true;
                this.LaunchSRInstallation();
            }
        }

        /// <summary>
        /// Indicates if the SR Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallSRCommandCanExecute(object item)
        {
            return this.SRInstallationEnabled;
        }

        /// <summary>
        /// Handle the installation of the ddc.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallServerCommandHandler(object item)
        {
            if (InstallationEnvironment.OSVersion ==
                               OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                DdcInstallationLaunching = true;
                this.LaunchServerInstallation();
            }
        }

        /// <summary>
        /// Indicates if the Ddc Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallServerCommandCanExecute(object item)
        {
            return this.DdcInstallationEnabled;
        }

        /// <summary>
        /// Handle the installation of the VDA.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallVdaCommandHandler(object item)
        {
            // XP and XP Embedded open their own support article; the OS versions in the next
            // branch open the shared OS-removal article.
            if (InstallationEnvironment.OSVersion == OS.WindowsXP ||
                InstallationEnvironment.OSVersion == OS.WindowsXP)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("http://support.example/article/CTX140941"));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else if (InstallationEnvironment.OSVersion == OS.Windows7 ||
                InstallationEnvironment.OSVersion == OS.Windows8 ||
                (InstallationEnvironment.OSVersion == OS.Windows10 &&
                    !CoreUtilities.IsSupportedWin10))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                VdaInstallationLaunching = true;
                this.LaunchVdaInstallation();
            }
        }

        /// <summary>
        /// Indicates if the VDA Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallVdaCommandCanExecute(object item)
        {
            return this.VdaInstallationEnabled;
        }

        /// <summary>
        /// Handle the installation of the VDA for Server.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallVdaForServerCommandHandler(object item)
        {
            // This checks the same OS test that detection used, so a row enabled only for its
            // message always opens the support page here.
            if (!CoreUtilities.IsVdaServerOS)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                VdaForServerInstallationLaunching = true;
                this.LaunchVdaForServersInstallation();
            }
        }

        /// <summary>
        /// Indicates if the VDA for Server Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallVdaForServerCommandCanExecute(object item)
        {
            return this.VdaForServerInstallationEnabled;
        }

        /// <summary>
        /// Handle the installation of the Desktop Studio.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        private void InstallDesktopStudioCommandHandler(object item)
        {
            if (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012 ||
                InstallationEnvironment.OSVersion == OS.Windows7 ||
                InstallationEnvironment.OSVersion == OS.Windows8)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                ObrotroStudioInstallationLaunching = true;
                this.LaunchObrotroStudioInstallation();
            }
        }

        /// <summary>
        /// Indicates if the Desktop Studio Command can be executed.
        /// </summary>
        /// <param name="item">
        /// Not Used.
        /// </param>
        /// <returns>
        /// Whether or not the Command can now be executed.
        /// </returns>
        private bool InstallDesktopStudioCommandCanExecute(object item)
        {
            return this.ObrotroStudioInstallationEnabled;
        }

        /// <summary>
        /// Indicates whether the Install Obrotro Director command can be executed.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool InstallObrotroDirectorCommandCanExecute(object item)
        {
            return this.ObrotroDirectorInstallationEnabled;
        }

        /// <summary>
        /// Handles the installation of Obrotro Director.
        /// </summary>
        /// <param name="item"></param>
        private void InstallObrotroDirectorCommandHandler(object item)
        {
            if (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                ObrotroDirectorInstallationLaunching = true;
                this.LaunchObrotroDirectorInstallation();
            }
        }

        /// <summary>
        /// Indicates whether the Obrotro License Server install command can be executed.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool InstallObrotroLicenseServerCommandCanExecute(object item)
        {
            return this.ObrotroLicenseServerInstallationEnabled;
        }

        /// <summary>
        /// Handles the installation of the Obrotro License Server.
        /// </summary>
        /// <param name="item"></param>
        private void InstallObrotroLicenseServerCommandHandler(object item)
        {
            if (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                ObrotroLicenseServerInstallationLaunching = true;
                this.LaunchObrotroLicenseServerInstallation();
            }
        }

        /// <summary>
        /// Indicates whether the Install Obrotro StoreFront command can be executed.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool InstallObrotroStoreFrontCommandCanExecute(object item)
        {
            return this.ObrotroStoreFrontInstallationEnabled;
        }

        /// <summary>
        /// Handles the installation of Obrotro StoreFront.
        /// </summary>
        /// <param name="item"></param>
        private void InstallObrotroStoreFrontCommandHandler(object item)
        {
            // StoreFront also sends Windows Server 2012 R2 to the support page.
            if (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012R2)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(OsRemovalLink));
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to launch KB article due to exception {0}", exception.Message);
                }
            }
            else
            {
                ObrotroStoreFrontInstallationLaunching = true;
                this.LaunchObrotroStoreFrontInstallation();
            }
        }

        /// <summary>
        /// Handles the command for the Edocs hyperlink.
        /// </summary>
        /// <param name="item">Not used.</param>
        private void EDocsCommandHandler(object item)
        {
            // The help links open whatever URL the localized resource holds; their commands can
            // always execute.
            CoreUtilities.OpenUrl(PageStrings.InstallationOptions_Button_eDocs_URL);
        }

        /// <summary>
        /// Determines if the EDocs hyperlink Command can be activated.
        /// </summary>
        /// <param name="item">Not used.</param>
        /// <returns>Whether or not the command can be activated.</returns>
        private bool EDocsCommandCanExecute(object item)
        {
            return true;
        }

        /// <summary>
        /// Handles the command for the Upgrade Center hyperlink.
        /// </summary>
        /// <param name="item">Not used.</param>
        private void UpgradeCenterCommandHandler(object item)
        {
            CoreUtilities.OpenUrl(PageStrings.InstallationOptions_Button_UpgradeCenter_URL);
        }

        /// <summary>
        /// Handles the command for the Knowledge Center hyperlink.
        /// </summary>
        /// <param name="item">Not used.</param>
        private void KnowledgeCenterCommandHandler(object item)
        {
            CoreUtilities.OpenUrl(PageStrings.InstallationOptions_Button_KnowledgeCenter_URL);
        }

        /// <summary>
        /// Determines if the Upgrade Center hyperlink Command can be activated.
        /// </summary>
        /// <param name="item">Not used.</param>
        /// <returns>Whether or not the command can be activated.</returns>
        private bool UpgradeCenterCommandCanExecute(object item)
        {
            return true;
        }

        /// <summary>
        /// Determines if the Knowledge Center hyperlink Command can be activated.
        /// </summary>
        /// <param name="item">Not used.</param>
        /// <returns>Whether or not the command can be activated.</returns>
        private bool KnowledgeCenterCommandCanExecute(object item)
        {
            return true;
        }

        /// <summary>
        /// Detect the Status of the PrintServer Features that are going to be
        /// enabled.
        /// </summary>
        protected virtual void DetectPreinstalledPrintServerFeatures()
        {
            this.PrintServerInstallationTitle = PageStrings.InstallationOptions_Button_PrintController_Title;
            PrintServerComponentGroup printComponentGroup = new PrintServerComponentGroup(_printManager);
            this.PrintServerInstallationEnabled = printComponentGroup.CanInstallOnThisMachine();

            if (PrintServerInstallationEnabled)
            {
                // Even when the group reports it can install, an incompatible controller or XenApp
                // on the machine disables the row.
                if (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed || _xenAppInstalled)
                {
                    // DDC 7.17 or incompatible versions is installed. 7.17 doesn't support 
                    // hosting Studio or Local Host Cache in the same machine. Print server should only be enabled 
                    // to install on Windows Server OS.
                    PrintServerInstallationEnabled = false;
                    PrintServerInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                    return;
                }

                PrintServerComponent printComponent = _printManager.GetComponent<PrintServerComponent>();

                // Nothing installed gives an empty description. This exact version installed gives
                // the modify text. Any other installed version gives the upgrade text.
                PrintServerInstallationDescription = printComponent.AVersionIsInstalled
                    ? (printComponent.AlreadyInstalled
                        ? PageStrings.InstallationOptions_Button_PrintController_Description_Modify
                        : PageStrings.InstallationOptions_Button_Description_Upgrade)
                    : string.Empty;
            }
            else if (InstallationEnvironment.IsServerOS)
            {
                // If running on Windows Server OS and cannot install PrintServer, then there must be
                // DDC 7.17 exists on the machine
                PrintServerInstallationEnabled = true;
                PrintServerInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
            }
            else
            {
                PrintServerInstallationEnabled = false;
                PrintServerInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
            }
        }

        /// <summary>
        /// Detect the Status of the Ddc Features that are going to be
        /// enabled.
        /// </summary>
        protected virtual void DetectPreinstalledServerFeatures()
        {
            MetaInstallerComponent serverComponent = _serverManager.GetComponent<MetaInstallerComponent>();
            // A lower version counts only when some version is actually installed, so a machine
            // with nothing installed is never flagged as pre-Rhone.
            _preRhoneMetaInstallerFound = serverComponent.AVersionIsInstalled
                                              && serverComponent.InstalledProductVersion < ProductVersion.Rhone;

            _serverJasperTp1OrTp2Installed = (serverComponent.InstalledProductVersion == ProductVersion.JasperTP1 ||
                                         serverComponent.InstalledProductVersion == ProductVersion.JasperTP2);

            // XenApp installed check
            _xenAppInstalled = InstallationManager.IsXenAppInstalled();

            // Any product already installed that is newer than this media disables every
            // server-side row.
            bool isNewerVersionInstalled = serverComponent.InstalledProductVersion == ProductVersion.UnknownNewer;
            // True when some version is present but not this exact one, that is, when the run is
            // an upgrade.
            _serverUpgrading = serverComponent.AVersionIsInstalled && !serverComponent.AlreadyInstalled;

            // The installer is looked up in the folder of the running assembly, not in the current
            // working directory.
            FileInfo info = new FileInfo(Assembly.GetExecutingAssembly().Location);

            var isDdcPresent = File.Exists(Path.Combine(info.Directory.FullName, RalveVanServerSetup));

            // This only logs the condition; the decision is made further down.
            if (InstallationEnvironment.IsDomainController)
            {
                Log.TraceMsg("This machine is a domain controller");
            }

            if (_preRhoneMetaInstallerFound)
            {
                Log.TraceMsg("An incompatible version of MetaInstaller is installed");
            }

            if (_serverJasperTp1OrTp2Installed)
            {
                Log.TraceMsg("An incompatible version of Delivery Controller is installed.");
            }

            if (_xenAppInstalled)
            {
                Log.TraceMsg("XenApp is installed");
            }

            DdcInstallationTitle = PageStrings.InstallationOptions_Button_Server_Title;
                        
            // The server setup executable must sit beside this assembly. Without it the row is
            // disabled whatever the operating system.
            if (isDdcPresent)
            {
                // Check platform support.
                if (CoreUtilities.IsServerOS)
                {
                    // On a server OS, any one of these conditions blocks installation: domain
                    // controller, pre-Rhone meta-installer, Jasper TP, XenApp, or a newer product
                    // version.
                    if (InstallationEnvironment.IsDomainController || _preRhoneMetaInstallerFound ||
                        _serverJasperTp1OrTp2Installed || _xenAppInstalled || isNewerVersionInstalled)
                    {
                        DdcInstallationEnabled = false;
                    }
                    else
                    {
                        DdcInstallationEnabled = true;
                    }
                }
                else if (InstallationEnvironment.IsServerOS)
                {
                    // Can 7.17 be installed?
                    DdcInstallationEnabled = true;
                    DdcInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                }
                else
                {
                    DdcInstallationEnabled = false;
                    DdcInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                }
            }
            else 
            {
                Log.TraceErr("Could not find '{0}'", RalveVanServerSetup);
                DdcInstallationEnabled = false;
            }

            // This second pass sets the description only. The first pass has already set the
            // Enabled flag, except on the non-server paths below, which set it again.
            if (!this.DdcInstallationEnabled)
            {
                // The reason shown is picked in a fixed priority order: media missing, then newer
                // version, then incompatible controller, then XenApp, then domain controller, then
                // the generic invalid-server text.
                this.DdcInstallationDescription = 
                    !isDdcPresent ? PageStrings.InstallationOptions_MetainstallerNotFoundOnMedia :
                    isNewerVersionInstalled ? Properties.Resources.NewerVersionDetected :
                    (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed) ?
                    PageStrings.InstallationOptions_Button_Server_Description_IncompatibleServerInstalled :
                    _xenAppInstalled ? PageStrings.InstallationOptions_XenAppInstalled :
                    InstallationEnvironment.IsDomainController ? PageStrings.InstallationOptions_Button_Server_Description_DomainController :
                    PageStrings.InstallationOptions_Button_Server_Description_InvalidServer;
            }
            else if (!CoreUtilities.IsServerOS)
            {
                // This repeats the platform split from the first pass, so the Enabled value and
                // the description agree for both non-server cases.
                if (InstallationEnvironment.IsServerOS)
                {
                    // Can 7.17 be installed?
                    DdcInstallationEnabled = true;
                    DdcInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                }
                else
                {
                    DdcInstallationEnabled = false;
                    this.DdcInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                }
            }
            else if (serverComponent.AlreadyInstalled)
            {
                DdcInstallationTitle = PageStrings.InstallationOptions_Button_Server_Title;
                this.DdcInstallationDescription = PageStrings.InstallationOptions_Button_Server_Description_Modify;
            }
            else if (_serverUpgrading && this.IsAnyControllerComponentGroupUpgradeable)
            {
                DdcInstallationTitle = PageStrings.InstallationOptions_Button_Server_Title_Upgrade;
                this.DdcInstallationDescription = PageStrings.InstallationOptions_Button_Server_Description_Upgrade;
                // Changes the whole Servers column header, not just this row.
                ServersHeader = PageStrings.InstallationOptions_ColumnTitle_Servers_Upgrade;
            }
            else
            {
                this.DdcInstallationDescription = PageStrings.InstallationOptions_Button_Server_Install_Description;
            }
        }

        /// <summary>
        /// Detects the Status of the Obrotro Director Features that are going to be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledObrotroDirectorFeatures()
        {
            bool isNewerVersionInstalled = _serverManager.GetComponent<MetaInstallerComponent>().InstalledProductVersion ==
                                           ProductVersion.UnknownNewer;

            this.ObrotroDirectorInstallationTitle = PageStrings.InstallationOptions_Button_ObrotroDirector_Title;

            // A newer installed product overrides every other check, so the method returns at
            // once.
            if (isNewerVersionInstalled)
            {
                this.ObrotroDirectorInstallationEnabled = false;
                this.ObrotroDirectorInstallationDescription = Properties.Resources.NewerVersionDetected;
                return;
            }

            // These flags come from DetectPreinstalledServerFeatures, which must already have run.
            if (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed || _xenAppInstalled)
            {
                // DDC 7.17 or incompatible versions is installed. 7.17 doesn't support 
                // hosting Studio or Local Host Cache in the same machine.
                this.ObrotroDirectorInstallationEnabled = false;
                this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                return;
            }

            if (!CoreUtilities.IsServerOS)
            {
                if (InstallationEnvironment.IsServerOS)
                {
                    // Can 7.17 be installed?
                    ObrotroDirectorInstallationEnabled = true;
                    ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                }
                else
                {
                    this.ObrotroDirectorInstallationEnabled = false;
                    this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                }
            }
            else
            {
                // The DMC state is the cached one, taken with allowUpgrade false in the
                // constructor's worker.
                switch (_dmcComponentGroupState)
                {
                    case InstallState.Installed:
                        this.ObrotroDirectorInstallationEnabled = false;
                        this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_AlreadyInstalled;
                        break;
                    case InstallState.NotInstalled:
                    // A partial upgrade is handled the same way as a fresh install.
                    case InstallState.UpgradedPartialComponentsInstalled:
                        if (dmcComponentGroup.CanInstallOnThisMachine())
                        {
                            // While the controller is being upgraded, Director is shown as
                            // unavailable rather than offered as an install.
                            if (_serverUpgrading && this.IsAnyControllerComponentGroupUpgradeable)
                            {
                                this.ObrotroDirectorInstallationEnabled = false;
                                this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_Button_Description_Unavailable;
                                return;
                            }
                            
                            this.ObrotroDirectorInstallationEnabled = true;
                            this.ObrotroDirectorInstallationDescription = string.Empty;
                        }
                        else
                        {
                            this.ObrotroDirectorInstallationEnabled = false;
                            this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                        }
                        break;
                    // When Director itself can upgrade, the row is disabled; the upgrade text
                    // tells the user where the upgrade happens.
                    case InstallState.OldVersionInstalled:
                        if (dmcComponentGroup.CanInstallOnThisMachine())
                        {
                            this.ObrotroDirectorInstallationEnabled = false;
                            this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_Button_Description_Upgrade;
                        }
                        else
                        {
                            this.ObrotroDirectorInstallationEnabled = false;
                            this.ObrotroDirectorInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                        }

                        break;
                    // Any other state disables the row and leaves the description unset, so it
                    // keeps whatever value it had before.
                    default:
                        this.ObrotroDirectorInstallationEnabled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Detect the Status of the User Credential Service Features that are going to
        /// be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledObrotroUserCredentialFeatures()
        {
            this.UserCredentialInstallationTitle = PageStrings.InstallationOptions_Button_UserCredential_Title;
            UserCredentialComponentGroup userCredentialComponentGroup = new UserCredentialComponentGroup(_userCredentialManager);
            // Unlike Print Server, the User Credential row is not disabled by an incompatible
            // controller or by XenApp.
            this.UserCredentialInstallationEnabled = userCredentialComponentGroup.CanInstallOnThisMachine();

            if (UserCredentialInstallationEnabled)
            {
                UserCredentialService userCredentialComponent = _userCredentialManager.GetComponent<UserCredentialService>();

                UserCredentialInstallationDescription = userCredentialComponent.AVersionIsInstalled
                    ? (userCredentialComponent.AlreadyInstalled
                        ? PageStrings.InstallationOptions_UserCredential_Description_Modify
                        : PageStrings.InstallationOptions_Description_Upgrade)
                    : string.Empty;
            }
            else if (InstallationEnvironment.IsServerOS)
            {
                // If running on Windows Server OS and cannot install User Credential Service, then there
                // must be DDC 7.17 exists on the machine
                UserCredentialInstallationEnabled = true;
                UserCredentialInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
            }
            else
            {
                UserCredentialInstallationEnabled = false;
                UserCredentialInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
            }
        }

        /// <summary>
        /// Detect the Status of the SR Features that are going to
        /// be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledObrotroSRFeatures()
        {
            this.SRInstallationTitle = PageStrings.InstallationOptions_Button_SR_Title;

            ProductVersion productVersion = _SRManager.GetComponent<MetaInstallerComponent>().InstalledProductVersion;

            // Only a newer installed product disables the SR row. Every other path below leaves it
            // enabled.
            if (productVersion == ProductVersion.UnknownNewer)
            {
                SRInstallationEnabled = false;
                SRInstallationDescription = Properties.Resources.NewerVersionDetected;
                return;
            }

            SRServerComponentGroup srServerComponentGroup = new SRServerComponentGroup(_SRManager);
            var srServerComponentGroupState = srServerComponentGroup.InstallationStatus(false); 

            SRAgentComponentGroup srAgentComponentGroup = new SRAgentComponentGroup(_SRManager);
            var srAgentComponentGroupState = srAgentComponentGroup.InstallationStatus(false);

            SRPlayerComponentGroup srPlayerComponentGroup = new SRPlayerComponentGroup(_SRManager);
            var srPlayerComponentGroupState = srPlayerComponentGroup.InstallationStatus(false);

            // The row counts as installable when any one of the three SR groups can install on
            // this machine.
            bool isComponentGroupInstallable = srServerComponentGroup.CanInstallOnThisMachine() ||
                                               srAgentComponentGroup.CanInstallOnThisMachine() ||
                                               srPlayerComponentGroup.CanInstallOnThisMachine();

            // The row is enabled even when no group can install. In that case it shows the
            // unsupported-OS text, and the command handler opens the support page on the listed OS
            // versions.
            SRInstallationEnabled = true;

            if (!isComponentGroupInstallable)
            {
                SRInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
            }
            else if (srServerComponentGroupState == InstallState.NotInstalled &&
                        srAgentComponentGroupState == InstallState.NotInstalled &&
                        srPlayerComponentGroupState == InstallState.NotInstalled)
            {
                SRInstallationDescription = string.Empty;
            }
            else if (srServerComponentGroupState == InstallState.OldVersionInstalled ||
                     srAgentComponentGroupState == InstallState.OldVersionInstalled ||
                     srPlayerComponentGroupState == InstallState.OldVersionInstalled)
            {
                SRInstallationDescription = PageStrings.InstallationOptions_Description_Upgrade;
            }
            else
            {
                SRInstallationDescription = PageStrings.InstallationOptions_SR_Description_Modify;
            }
        }

        /// <summary>
        /// Detect the Status of the Obrotro License Server Features that are going to
        /// be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledObrotroLicenseServerFeatures()
        {
            LicenseServerComponentGroup licenseServerComponentGroup = new LicenseServerComponentGroup(_serverManager);

            var isNewerVersionInstalled = _serverManager.GetComponent<MetaInstallerComponent>().InstalledProductVersion ==
                                          ProductVersion.UnknownNewer;

            // Uses its own state taken with allowUpgrade true, not the cached field taken with
            // false.
            var licenseServerComponentGroupState = licenseServerComponentGroup.InstallationStatus(true);

            this.ObrotroLicenseServerInstallationTitle = PageStrings.InstallationOptions_Button_LicenseServerTitle;

            // On a supported workstation OS the row is disabled before the newer-version check, so
            // that case always shows the invalid-OS text.
            if (CoreUtilities.SupportedWorkstationOS)
            {
                // License server is not supported on Non-ServerOS Platforms.
                this.ObrotroLicenseServerInstallationEnabled = false;
                this.ObrotroLicenseServerInstallationDescription =
                    PageStrings.InstallationOptions_InvalidOS;

                return;
            }

            if (isNewerVersionInstalled)
            {
                this.ObrotroLicenseServerInstallationEnabled = false;
                this.ObrotroLicenseServerInstallationDescription = Properties.Resources.NewerVersionDetected;
                return;
            }

            if (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed || _xenAppInstalled)
            {
                // DDC 7.17 or incompatible versions is installed. 7.17 doesn't support 
                // hosting Studio or Local Host Cache in the same machine.
                this.ObrotroLicenseServerInstallationEnabled = false;
                this.ObrotroLicenseServerInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                return;
            }

            switch (licenseServerComponentGroupState)
            {
                case InstallState.Installed:
                    this.ObrotroLicenseServerInstallationEnabled = false;
                    this.ObrotroLicenseServerInstallationDescription =
                        PageStrings.InstallationOptions_AlreadyInstalled;
                    break;
                case InstallState.NotInstalled:
                case InstallState.UpgradedPartialComponentsInstalled:
                    // Requires both the group's own platform check and a server OS as seen by
                    // CoreUtilities.
                    if (licenseServerComponentGroup.CanInstallOnThisMachine() && CoreUtilities.IsServerOS)
                    {
                        // This uses the local license state taken with allowUpgrade true together
                        // with the three cached controller states. The result can therefore differ
                        // from IsAnyControllerComponentGroupUpgradeable.
                        if (_serverUpgrading
                            && (_brokerServicesComponentGroupState == InstallState.OldVersionInstalled
                            || _managementConsoleComponentGroupState == InstallState.OldVersionInstalled
                            || _dmcComponentGroupState == InstallState.OldVersionInstalled
                            || licenseServerComponentGroupState == InstallState.OldVersionInstalled))
                        {
                            this.ObrotroLicenseServerInstallationEnabled = false;
                            this.ObrotroLicenseServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_Description_Unavailable;

                            return;
                        }


                        this.ObrotroLicenseServerInstallationEnabled = true;
                        this.ObrotroLicenseServerInstallationDescription = string.Empty;
                    }
                    else if (InstallationEnvironment.IsServerOS)
                    {
                        // If running on Windows Server OS and cannot install LicenseServer Features, then there
                        // must be DDC 7.17 exists on the machine
                        ObrotroLicenseServerInstallationEnabled = true;
                        ObrotroLicenseServerInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                    }

                    else
                    {
                        this.ObrotroLicenseServerInstallationEnabled = false;
                        this.ObrotroLicenseServerInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                    }

                    break;
                // An upgradeable license server is disabled here when it can install. It stays
                // enabled with the unsupported-OS text only on a server OS where the group reports
                // it cannot install.
                case InstallState.OldVersionInstalled:
                    if (licenseServerComponentGroup.CanInstallOnThisMachine())
                    {
                        this.ObrotroLicenseServerInstallationEnabled = false;
                        this.ObrotroLicenseServerInstallationDescription =
                        PageStrings.InstallationOptions_Button_Description_Upgrade;
                    }
                    else if (InstallationEnvironment.IsServerOS)
                    {
                        // If running on Windows Server OS and cannot install Upgrade LicenseServer, then there
                        // must be DDC 7.17 exists on the machine
                        ObrotroLicenseServerInstallationEnabled = true;
                        ObrotroLicenseServerInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                    }

                    else
                    {
                        this.ObrotroLicenseServerInstallationEnabled = false;
                        this.ObrotroLicenseServerInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                    }

                    break;
                // Any other state disables the row and leaves the description unset.
                default:
                    this.ObrotroLicenseServerInstallationEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Detect the Status of the Obrotro StoreFront Features that are going to
        /// be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledObrotroStoreFrontFeatures()
        {
            StoreFrontComponentGroup storeFrontComponentGroup = new StoreFrontComponentGroup(_serverManager);

            var isNewerVersionInstalled = _serverManager.GetComponent<MetaInstallerComponent>().InstalledProductVersion ==
                                          ProductVersion.UnknownNewer;

            // StoreFront reads its state with allowUpgrade false, like the controller groups.
            var storeFrontComponentGroupState = storeFrontComponentGroup.InstallationStatus(false);

            this.ObrotroStoreFrontInstallationTitle = PageStrings.InstallationOptions_Button_ObrotroStoreFront_Title;

            if (isNewerVersionInstalled)
            {
                this.ObrotroStoreFrontInstallationEnabled = false;
                this.ObrotroStoreFrontInstallationDescription = Properties.Resources.NewerVersionDetected;
                return;
            }

            if (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed || _xenAppInstalled)
            {
                // DDC 7.17 or incompatible versions is installed. 7.17 doesn't support 
                // hosting Studio or Local Host Cache in the same machine.
                this.ObrotroStoreFrontInstallationEnabled = false;
                this.ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                return;
            }

            if (!CoreUtilities.IsServerOS)
            {
                if (InstallationEnvironment.IsServerOS)
                {
                    // Can 7.17 be installed?
                    ObrotroStoreFrontInstallationEnabled = true;
                    ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                }
                else
                {
                    this.ObrotroStoreFrontInstallationEnabled = false;
                    this.ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                }
            }
            else
            {
                switch (storeFrontComponentGroupState)
                {
                    case InstallState.Installed:
                        this.ObrotroStoreFrontInstallationEnabled = false;
                        this.ObrotroStoreFrontInstallationDescription =
                            PageStrings.InstallationOptions_AlreadyInstalled;
                        break;
                    case InstallState.NotInstalled:
                    case InstallState.UpgradedPartialComponentsInstalled:
                        // A fresh or partial StoreFront install is enabled without regard to the
                        // controller-upgrade check that Studio and Director apply.
                        if (storeFrontComponentGroup.CanInstallOnThisMachine())
                        {
                            if (_serverUpgrading && storeFrontComponentGroupState == InstallState.OldVersionInstalled)
                            {
                                //Upgrade scenario.
                                this.ObrotroStoreFrontInstallationEnabled = true;
                                this.ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_Description_Upgrade;
                            }
                            else
                            {
                                this.ObrotroStoreFrontInstallationEnabled = true;
                                this.ObrotroStoreFrontInstallationDescription = string.Empty;
                            }
                        }
                        else
                        {
                            this.ObrotroStoreFrontInstallationEnabled = false;
                            this.ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                        }
                        break;
                    // StoreFront is the only controller-side row whose upgrade can be started from
                    // here; the row stays enabled with the upgrade text.
                    case InstallState.OldVersionInstalled:
                        if (storeFrontComponentGroup.CanInstallOnThisMachine())
                        {
                            this.ObrotroStoreFrontInstallationEnabled = true;
                            this.ObrotroStoreFrontInstallationDescription =
                                PageStrings.InstallationOptions_Description_Upgrade;
                        }
                        else
                        {
                            this.ObrotroStoreFrontInstallationEnabled = false;
                            this.ObrotroStoreFrontInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                        }
                        break;
                    default:
                        this.ObrotroStoreFrontInstallationEnabled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Detects the Status of the DesktopStudio Features that are going to be enabled.
        /// </summary>
        protected virtual void DetectPreinstalledConsoleFeatures()
        {
            bool isNewerVersionInstalled = _serverManager.GetComponent<MetaInstallerComponent>().InstalledProductVersion ==
                                           ProductVersion.UnknownNewer;

            this.ObrotroStudioInstallationTitle = PageStrings.InstallationOptions_Button_Console_Title;

            if (isNewerVersionInstalled)
            {
                this.ObrotroStudioInstallationEnabled = false;
                this.ObrotroStudioInstallationDescription = Properties.Resources.NewerVersionDetected;
                return;
            }
            
            if (_preRhoneMetaInstallerFound || _serverJasperTp1OrTp2Installed || _xenAppInstalled)
            {
                // DDC 7.17 or incompatible versions is installed. 7.17 doesn't support 
                // hosting Studio or Local Host Cache in the same machine.
                ObrotroStudioInstallationEnabled = false;
                ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                return;
            }

            // An OS that is neither a supported workstation nor a server as seen by CoreUtilities
            // keeps the row enabled with the unsupported-OS text.
            if (!CoreUtilities.SupportedWorkstationOS && !CoreUtilities.IsServerOS)
            {
                // Ddc 7.17
                ObrotroStudioInstallationEnabled = true;
                ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_717UnsupportedOSMessage;
                return;
            }

            switch (_managementConsoleComponentGroupState)
            {
                case InstallState.Installed:
                    this.ObrotroStudioInstallationEnabled = false;
                    this.ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_AlreadyInstalled;
                    break;
                case InstallState.NotInstalled:
                case InstallState.UpgradedPartialComponentsInstalled:
                    if (managementConsoleComponentGroup.CanInstallOnThisMachine())
                    {
                        // While the controller is being upgraded, Studio is shown as unavailable
                        // rather than offered as an install.
                        if (_serverUpgrading && this.IsAnyControllerComponentGroupUpgradeable)
                        {
                            this.ObrotroStudioInstallationEnabled = false;
                            this.ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_Button_Description_Unavailable;
                            return;
                        }

                        this.ObrotroStudioInstallationEnabled = true;
                        this.ObrotroStudioInstallationDescription = string.Empty;
                    }
                    else
                    {
                        this.ObrotroStudioInstallationEnabled = false;
                        this.ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                    }

                    break;
                // An upgradeable Studio can be launched only on a supported workstation OS. On a
                // server it is disabled, and the upgrade text points the user elsewhere.
                case InstallState.OldVersionInstalled:
                    if (managementConsoleComponentGroup.CanInstallOnThisMachine())
                    {
                        // On a supported workstation OS the upgrade can be launched from here
                        if (CoreUtilities.SupportedWorkstationOS)
                        {
                            this.ObrotroStudioInstallationEnabled = true;
                            this.ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_ColumnTitle_Servers_Upgrade; 
                            break;
                        }

                        this.ObrotroStudioInstallationEnabled = false;
                        this.ObrotroStudioInstallationDescription =
                           PageStrings.InstallationOptions_Button_Description_Upgrade;
                    }
                    else
                    {
                        this.ObrotroStudioInstallationEnabled = false;
                        this.ObrotroStudioInstallationDescription = PageStrings.InstallationOptions_InvalidOS;
                    }

                    break;
                // Any other state disables the row and leaves the description unset.
                default:
                    this.ObrotroStudioInstallationEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Detect the status of the VDA features to be enabled. 
        /// </summary>
        protected virtual void DetectPreinstalledVdaFeatures()
        {
            MetaInstallerComponent vdaProductComponent = _vdaManager.GetComponent<MetaInstallerComponent>();
            bool isNewerVersionInstalled = vdaProductComponent.InstalledProductVersion == ProductVersion.UnknownNewer;
            bool isIncompatibleVdaInstalled =
                vdaProductComponent.InstalledProductVersion == ProductVersion.JasperTP1 ||
                vdaProductComponent.InstalledProductVersion == ProductVersion.JasperTP2;
            // Three separate checks mark the installed VDA as incompatible: a Jasper TP version, a
            // Janus TP1 version, or a VDA older than version 5.
            bool isJanusTP1Installed = vdaProductComponent.InstalledProductVersion == ProductVersion.JanusTP1;
            bool isVdaOlderThanVersion5 = IcaWS.IsVdaOlderThanVersion5;
            FileInfo info = new FileInfo(Assembly.GetExecutingAssembly().Location);
            // The VDA setup executable must sit beside this assembly, just like the server setup.
            var isVdaPresent = File.Exists(Path.Combine(info.Directory.FullName, RalveVanVdaSetup));

            if (isIncompatibleVdaInstalled || isVdaOlderThanVersion5 || isJanusTP1Installed)
            {
                Log.TraceMsg("An incompatible version of Virtual Delivery Agent is installed.");
            }

            if (!isVdaPresent)
            {
                Log.TraceErr("Could not find '{0}'", RalveVanVdaSetup);
            }

            VdaInstallationTitle = PageStrings.InstallationOptions_Button_VDAVDI_Title;
            // The VDA-for-server row takes one of two titles, chosen by whether the machine is
            // app-server-client capable. The matching descriptions below follow the same choice.
            if (!CoreUtilities.IsAppServerClientCapable)
            {
                VdaForServerInstallationTitle = PageStrings.InstallationOptions_Button_VDARDS_Title;
            }
            else
            {
                VdaForServerInstallationTitle = PageStrings.InstallationOptions_Button_VDAW10E_Title;
            }

            // Enabled only on a VDA OS, with no newer product installed, and with the setup
            // present on the media.
            VdaInstallationEnabled =  (CoreUtilities.IsVdaOS && !isNewerVersionInstalled) &&
                                      isVdaPresent;

            // An incompatible VDA disables the row only when it would otherwise have been enabled.
            // On every other path the reason falls through to the else-if chain below.
            if ((isIncompatibleVdaInstalled || isVdaOlderThanVersion5 || isJanusTP1Installed) && VdaInstallationEnabled)
            {
                VdaInstallationEnabled = false;
                VdaInstallationDescription = PageStrings.InstallationOptions_Button_VDA_Description_IncompatibleVdaInstalled;
            }
            else if (!VdaInstallationEnabled)
            {
                if (isNewerVersionInstalled)
                {
                   VdaInstallationDescription = Properties.Resources.NewerVersionDetected;
                }
                else if (!isVdaPresent)
                {
                    // With the media missing, an unsupported 32-bit Windows 10 is still enabled
                    // with its own message, because the command handler sends that OS to the
                    // support page.
                    if (InstallationEnvironment.OSVersion == OS.Windows10
                        && !CoreUtilities.IsSupportedWin10)
                    {
                        VdaInstallationEnabled = true;
                        VdaInstallationDescription = PageStrings.InstallationOptions_Win10x86UnsupportedOSMessage;
                    }
                    else
                    {
                        VdaInstallationDescription =
                            PageStrings.InstallationOptions_MetainstallerNotFoundOnMedia;
                    }
                }
                else if (InstallationEnvironment.OSVersion == OS.WindowsXP ||
                         InstallationEnvironment.OSVersion == OS.WindowsXP)
                {
                    // XP and XP Embedded are enabled only so that the click opens the XP support
                    // article rather than launching setup.
                    VdaInstallationEnabled = true;
                    VdaInstallationDescription = PageStrings.InstallationOptions_XPVdaMessage;
                }
                else if (InstallationEnvironment.OSVersion == OS.Windows7 ||
                         InstallationEnvironment.OSVersion == OS.Windows8 ||
                         (InstallationEnvironment.OSVersion == OS.Windows10
                         && !CoreUtilities.IsSupportedWin10))
                {
                    VdaInstallationEnabled = true;
                    VdaInstallationDescription =
                        PageStrings.InstallationOptions_716VdaMessage;
                }
                else
                {
                    VdaInstallationDescription =
                        PageStrings.InstallationOptions_Button_VDA_Description_InvalidVdaOSDescription;
                }
            }
            else
            {
                XdsComponentGroup xdsComponentGroup = new XdsComponentGroup(_vdaManager);
                // The XDS state is read only when the VDA row is enabled, so the modify, upgrade
                // or install wording always goes with an installable row.
                InstallState xdsInstallState = xdsComponentGroup.InstallationStatus();

                if (xdsInstallState == InstallState.Installed)
                {
                    VdaInstallationDescription =
                        PageStrings.InstallationOptions_Button_VDAVDI_Description_Modify;
                }
                else if (xdsInstallState == InstallState.OldVersionInstalled)
                {
                    VdaInstallationDescription =
                        PageStrings.InstallationOptions_Button_VDAVDI_Description_Upgrade;
                    // An upgradeable workstation VDA changes the whole Workstations column header.
                    WorkstationsHeader = PageStrings.InstallationOptions_ColumnTitle_Workstations_Upgrade;
                }
                else
                {
                    VdaInstallationDescription =
                        PageStrings.InstallationOptions_Button_VDAVDI_Description_Install;
                }
            }


            // This follows the same rule as the workstation VDA row, but it checks for a VDA
            // server OS.
            VdaForServerInstallationEnabled = (CoreUtilities.IsVdaServerOS && !isNewerVersionInstalled) &&
                                                  isVdaPresent;

            // Incompatible vdas installed or XenApp Installed or 7.17/7.11
            if ((_serverJasperTp1OrTp2Installed || _xenAppInstalled || _preRhoneMetaInstallerFound
                || isIncompatibleVdaInstalled || isJanusTP1Installed) &&
                VdaForServerInstallationEnabled)
            {
                VdaForServerInstallationEnabled = false;
                VdaForServerInstallationDescription =
                    _xenAppInstalled
                        ? PageStrings.InstallationOptions_XenAppInstalledVda
                        : PageStrings.InstallationOptions_Button_VDA_Description_IncompatibleVdaInstalled;
            }
            else if (!VdaForServerInstallationEnabled)
            {
                if (isNewerVersionInstalled)
                {
                    VdaForServerInstallationDescription = Properties.Resources.NewerVersionDetected;
                }
                else if (!isVdaPresent)
                {
                    VdaForServerInstallationDescription = PageStrings.InstallationOptions_MetainstallerNotFoundOnMedia;
                }
                else if (!CoreUtilities.IsVdaServerOS)
                {
                    VdaForServerInstallationEnabled = true;
                    VdaForServerInstallationDescription = PageStrings.InstallationOptions_716VdaMessage;
                }
                else
                {
                    VdaForServerInstallationDescription =
                        PageStrings.InstallationOptions_Button_VDA_Description_InvalidVdaOSDescription;
                }
            }
            else
            {
                RdsComponentGroup rdsComponentGroup = new RdsComponentGroup(_vdaManager);
                InstallState rdsInstallState = rdsComponentGroup.InstallationStatus();

                if (rdsInstallState == InstallState.Installed)
                {
                    if (!CoreUtilities.IsAppServerClientCapable)
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDARDS_Description_Modify;
                    }
                    else
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDAW10E_Description_Modify;
                    }
                }
                else if (rdsInstallState == InstallState.OldVersionInstalled)
                {
                    if (!CoreUtilities.IsAppServerClientCapable)
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDARDS_Description_Upgrade;
                    }
                    else
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDAW10E_Description_Upgrade;
                    }
                    // An upgradeable server VDA also switches the Workstations header, not the
                    // Servers header.
                    WorkstationsHeader = PageStrings.InstallationOptions_ColumnTitle_Workstations_Upgrade;
                }
                else
                {
                    if (!CoreUtilities.IsAppServerClientCapable)
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDARDS_Description_Install;
                    }
                    else
                    {
                        VdaForServerInstallationDescription =
                            PageStrings.InstallationOptions_Button_VDAW10E_Description_Install;
                    }
                }
            }           
        }

        #region Install Actions

        /// <summary>
        /// The Server Command.
        /// </summary>
        public SimpleParameterCommand InstallServerCommand { get; set; }

        /// <summary>
        /// The VDA Command.
        /// </summary>
        public SimpleParameterCommand InstallVdaCommand { get; set; }

        /// <summary>
        /// The VDA for Server Command.
        /// </summary>
        public SimpleParameterCommand InstallVdaForServerCommand { get; set; }

        /// <summary>
        /// The Studio Command.
        /// </summary>
        public SimpleParameterCommand InstallObrotroStudioCommand { get; set; }

        /// <summary>
        /// The EDocs Command.
        /// </summary>
        public SimpleParameterCommand EdocsCommand { get; set; }

        public SimpleParameterCommand UpgradeCenterCommand { get; set; }

        public SimpleParameterCommand KnowledgeCenterCommand { get; set; }

        public SimpleParameterCommand InstallPrintServerCommand { get; set; }

        public SimpleParameterCommand InstallObrotroDirectorCommand { get; set; }

        public SimpleParameterCommand InstallObrotroLicenseServerCommand { get; set; }

        public SimpleParameterCommand InstallObrotroStoreFrontCommand { get; set; }

        public SimpleParameterCommand InstallUserCredentialCommand { get; set; }

        public SimpleParameterCommand InstallSRCommand { get; set; }

        public InstallState BrokerServicesComponentGroupState
        {
            get { return _brokerServicesComponentGroupState; }
        }

        public InstallState ManagementConsoleComponentGroupState
        {
            get { return _managementConsoleComponentGroupState; }
        }

        public InstallState DmcComponentGroupState
        {
            get { return _dmcComponentGroupState; }
        }

        public InstallState LicenseServerComponentGroupState
        {
            get { return _licenseServerComponentGroupState; }
        }
        #endregion

        /// <summary>
        /// Whether the AutoRun information is all loaded up and ready.
        /// </summary>
        public bool AutoRunReady
        {
            get
            {
                return _autoRunReady;
            }

            set
            {
                // The ready event is raised on every set, whether or not the value changed;
                // AutoRunReadyEventHandler is null when nothing has subscribed.
                OnPropertyChanged(ref _autoRunReady, value, () => AutoRunReady);
                if (AutoRunReadyEventHandler != null)
                {
                    AutoRunReadyEventHandler(value);
                }
            }
        }

        public MoreInfoViewModel ObrotroStudioMoreInfoViewModel { get; set; }

        public MoreInfoViewModel ObrotroDirectorMoreInfoViewModel { get; set; }

        public MoreInfoViewModel PrintServerMoreInfoViewModel { get; set; }

        public MoreInfoViewModel ObrotroLicenseServerMoreInfoViewModel { get; set; }

        public MoreInfoViewModel ObrotroStoreFrontMoreInfoViewModel { get; set; }

        public MoreInfoViewModel ObrotroUserCredentialMoreInfoViewModel { get; set; }

        public MoreInfoViewModel ObrotroSRMoreInfoViewModel { get; set; }

        public Visibility Visible
        {
            get
            {
                return _visibility;
            }
            set
            {
                this.OnPropertyChanged(ref _visibility, value, () => this.Visible);
            }
        }

        /// <summary>
        /// The setter writes the same field that server detection fills, so setting Upgrade changes
        /// the upgrade checks that run afterwards.
        /// </summary>
        public bool Upgrade
        {
            get
            {
                return _serverUpgrading;
            }
            set
            {
                this.OnPropertyChanged(ref _serverUpgrading, value, () => this.Upgrade);
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { OnPropertyChanged(ref _isEnabled, value, () => IsEnabled); }
        }

        public string ServersHeader
        {
            get { return _serversHeader; }
            set { OnPropertyChanged(ref _serversHeader, value, () => ServersHeader); }
        }

        public string WorkstationsHeader
        {
            get { return _workstationsHeader; }
            set { OnPropertyChanged(ref _workstationsHeader, value, () => WorkstationsHeader); }
        }

        public string ExtendHeader
        {
            get { return _extendHeader; }
            set { OnPropertyChanged(ref _extendHeader, value, () => ExtendHeader); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Print can be installed.
        /// </summary>
        public bool PrintServerInstallationEnabled
        {
            get
            {
                return _printServerInstallationEnabled;
            }

            set
            {
                OnPropertyChanged(ref _printServerInstallationEnabled, value, () => PrintServerInstallationEnabled);
            }
        }

        public bool PrintServerInstallationLaunching
        {
            get
            {
                return _printServerInstallationLaunching;
            }

            set
            {
                OnPropertyChanged(ref _printServerInstallationLaunching, value, () => PrintServerInstallationLaunching);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the print controller Service.
        /// </summary>
        public string PrintServerInstallationDescription
        {
            get
            {
                return _printServerInstallationDescription;
            }

            set
            {
                OnPropertyChanged(ref _printServerInstallationDescription, value, () => PrintServerInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the print controller Service.
        /// </summary>
        public string PrintServerInstallationTitle
        {
            get
            {
                return _printServerInstallationTitle;
            }

            set
            {
                OnPropertyChanged(ref _printServerInstallationTitle, value, () => PrintServerInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the User Credential Service.
        /// </summary>
        public string UserCredentialInstallationTitle
        {
            get
            {
                return _userCredentialInstallationTitle;
            }

            set
            {
                OnPropertyChanged(ref _userCredentialInstallationTitle, value, () => UserCredentialInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the User Credential Service.
        /// </summary>
        public string UserCredentialInstallationDescription
        {
            get
            {
                return _userCredentialInstallationDescription;
            }

            set
            {
                OnPropertyChanged(ref _userCredentialInstallationDescription, value, () => UserCredentialInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the User Credential Service can be installed.
        /// </summary>
        public bool UserCredentialInstallationEnabled
        {
            get
            {
                return _userCredentialInstallationEnabled;
            }

            set
            {
                OnPropertyChanged(ref _userCredentialInstallationEnabled, value, () => UserCredentialInstallationEnabled);
            }
        }

        public bool UserCredentialInstallationLaunching
        {
            get
            {
                return _userCredentialInstallationLaunching;
            }

            set
            {
                OnPropertyChanged(ref _userCredentialInstallationLaunching, value, () => UserCredentialInstallationLaunching);
            }
        }


        /// <summary>
        /// Gets or sets the installation title for the SR.
        /// </summary>
        public string SRInstallationTitle
        {
            get
            {
                return _SRInstallationTitle;
            }

            set
            {
                OnPropertyChanged(ref _SRInstallationTitle, value, () => SRInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the SR.
        /// </summary>
        public string SRInstallationDescription
        {
            get
            {
                return _SRInstallationDescription;
            }

            set
            {
                OnPropertyChanged(ref _SRInstallationDescription, value, () => SRInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the SR can be installed.
        /// </summary>
        public bool SRInstallationEnabled
        {
            get
            {
                return _SRInstallationEnabled;
            }

            set
            {
                OnPropertyChanged(ref _SRInstallationEnabled, value, () => SRInstallationEnabled);
            }
        }

        public bool SRInstallationLaunching
        {
            get
            {
                return _SRInstallationLaunching;
            }

            set
            {
                OnPropertyChanged(ref _SRInstallationLaunching, value, () => SRInstallationLaunching);
            }
        }

        /// <summary>
        /// Gets or sets the installation launching.
        /// </summary>
        public bool DdcInstallationLaunching
        {
            get
            {
                return _ddcInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _ddcInstallationLaunching, value, () => this.DdcInstallationLaunching);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the server can be installed.
        /// </summary>
        public bool DdcInstallationEnabled
        {
            get
            {
                return _ddcInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _ddcInstallationEnabled, value, () => this.DdcInstallationEnabled);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the broker services.
        /// </summary>
        public string DdcInstallationDescription
        {
            get
            {
                return _ddcInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _ddcInstallationDescription, value, () => this.DdcInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the broker services.
        /// </summary>
        public string DdcInstallationTitle
        {
            get
            {
                return _ddcInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _ddcInstallationTitle, value, () => this.DdcInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the VDA can be installed.
        /// </summary>
        public bool VdaInstallationEnabled
        {
            get
            {
                return _vdaInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaInstallationEnabled, value, () => this.VdaInstallationEnabled);
            }
        }

        public bool VdaInstallationLaunching
        {
            get
            {
                return _vdaInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaInstallationLaunching, value, () => this.VdaInstallationLaunching);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the VDA.
        /// </summary>
        public string VdaInstallationDescription
        {
            get
            {
                return _vdaInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaInstallationDescription, value, () => this.VdaInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the VDA.
        /// </summary>
        public string VdaInstallationTitle
        {
            get
            {
                return _vdaInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaInstallationTitle, value, () => this.VdaInstallationTitle);
            }
        }

        /// <summary>
        /// This reads the environment on every access, so it carries no change notification.
        /// </summary>
        public bool IsWorkstationOS
        {
            get { return !InstallationEnvironment.IsServerOS; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the VDA for Server can be installed.
        /// </summary>
        public bool VdaForServerInstallationEnabled
        {
            get
            {
                return _vdaForServerInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaForServerInstallationEnabled, value, () => this.VdaForServerInstallationEnabled);
            }
        }

        public bool VdaForServerInstallationLaunching
        {
            get
            {
                return _vdaForServerInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaForServerInstallationLaunching, value, () => this.VdaForServerInstallationLaunching);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the VDA for Server.
        /// </summary>
        public string VdaForServerInstallationDescription
        {
            get
            {
                return _vdaForServerInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaForServerInstallationDescription, value, () => this.VdaForServerInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the VDA for Server.
        /// </summary>
        public string VdaForServerInstallationTitle
        {
            get
            {
                return _vdaForServerInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _vdaForServerInstallationTitle, value, () => this.VdaForServerInstallationTitle);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Service is Server OS.
        /// </summary>
        public bool IsServerOS
        {
            get
            {
                return InstallationEnvironment.IsServerOS;
            }
        }

        /// <summary>
        /// Gets or sets the installation title for the DesktopStudio.
        /// </summary>
        public string ObrotroStudioInstallationTitle
        {
            get
            {
                return _desktopStudioInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _desktopStudioInstallationTitle, value, () => this.ObrotroStudioInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for the DesktopStudio.
        /// </summary>
        public string ObrotroStudioInstallationDescription
        {
            get
            {
                return _desktopStudioInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _desktopStudioInstallationDescription, value, () => this.ObrotroStudioInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the DesktopStudio can be installed.
        /// </summary>
        public bool ObrotroStudioInstallationEnabled
        {
            get
            {
                return _desktopStudioInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _desktopStudioInstallationEnabled, value, () => this.ObrotroStudioInstallationEnabled);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the DesktopStudio is being launched.
        /// </summary>
        public bool ObrotroStudioInstallationLaunching
        {
            get
            {
                return _obrotroStudioInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroStudioInstallationLaunching, value, () => this.ObrotroStudioInstallationLaunching);
            }
        }

        /// <summary>
        /// Indicates whether Obrotro Director can be installed on this machine.
        /// </summary>
        public bool ObrotroDirectorInstallationEnabled
        {
            get
            {
                return _obrotroDirectorInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroDirectorInstallationEnabled, value, () => this.ObrotroDirectorInstallationEnabled);
            }
        }

        /// <summary>
        /// Gets or sets title of Obrotro Director Installation
        /// </summary>
        public string ObrotroDirectorInstallationTitle
        {
            get
            {
                return _obrotroDirectorInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroDirectorInstallationTitle, value, () => this.ObrotroDirectorInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for Obrotro Director Installation.
        /// </summary>
        public string ObrotroDirectorInstallationDescription
        {
            get
            {
                return _obrotroDirectorInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroDirectorInstallationDescription, value, () => this.ObrotroDirectorInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Obrotro Director is being launched.
        /// </summary>
        public bool ObrotroDirectorInstallationLaunching
        {
            get
            {
                return _obrotroDirectorInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroDirectorInstallationLaunching, value, () => this.ObrotroDirectorInstallationLaunching);
            }
        }

        /// <summary>
        /// Indicates whether Obrotro License Server can be installed on this machine.
        /// </summary>
        public bool ObrotroLicenseServerInstallationEnabled
        {
            get
            {
                return _obrotroLicenseServerInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroLicenseServerInstallationEnabled, value, () => this.ObrotroLicenseServerInstallationEnabled);
            }
        }

        /// <summary>
        /// Gets or sets title of Obrotro License Server Installation
        /// </summary>
        public string ObrotroLicenseServerInstallationTitle
        {
            get
            {
                return _obrotroLicenseServerInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroLicenseServerInstallationTitle, value, () => this.ObrotroLicenseServerInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for Obrotro License Server Installation.
        /// </summary>
        public string ObrotroLicenseServerInstallationDescription
        {
            get
            {
                return _obrotroLicenseServerInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroLicenseServerInstallationDescription, value, () => this.ObrotroLicenseServerInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Obrotro LicenseServer is being launched.
        /// </summary>
        public bool ObrotroLicenseServerInstallationLaunching
        {
            get
            {
                return _obrotroLicenseServerInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroLicenseServerInstallationLaunching, value, () => this.ObrotroLicenseServerInstallationLaunching);
            }
        }

        /// <summary>
        /// Indicates whether Obrotro StoreFront can be installed on this machine.
        /// </summary>
        public bool ObrotroStoreFrontInstallationEnabled
        {
            get
            {
                return _obrotroStoreFrontInstallationEnabled;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroStoreFrontInstallationEnabled, value, () => this.ObrotroStoreFrontInstallationEnabled);
            }
        }

        /// <summary>
        /// Gets or sets title of Obrotro StoreFront Installation
        /// </summary>
        public string ObrotroStoreFrontInstallationTitle
        {
            get
            {
                return _obrotroStoreFrontInstallationTitle;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroStoreFrontInstallationTitle, value, () => this.ObrotroStoreFrontInstallationTitle);
            }
        }

        /// <summary>
        /// Gets or sets the installation description for Obrotro StoreFront Installation.
        /// </summary>
        public string ObrotroStoreFrontInstallationDescription
        {
            get
            {
                return _obrotroStoreFrontInstallationDescription;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroStoreFrontInstallationDescription, value, () => this.ObrotroStoreFrontInstallationDescription);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Obrotro StoreFront is being launched.
        /// </summary>
        public bool ObrotroStoreFrontInstallationLaunching
        {
            get
            {
                return _obrotroStoreFrontInstallationLaunching;
            }

            set
            {
                this.OnPropertyChanged(ref _obrotroStoreFrontInstallationLaunching, value, () => this.ObrotroStoreFrontInstallationLaunching);
            }
        }

        /// <summary>
        /// Launches an executable, waits for a lock-file to be created, and then closes.
        /// </summary>
        /// <param name="appName">Name or full path of the executable.</param>
        /// <param name="parameters">Parameters passed to the executable.</param>
        /// <param name="fullPathGiven">Whether appName is already a full path.</param>
        protected void LaunchAppAndClose(
            string appName,
            string parameters,
            bool fullPathGiven)
        {
            // Any open more-info popup is hidden before the window is disabled, so none stays open
            // over a launching installer.
            ObrotroDirectorMoreInfoViewModel.IsVisible = false;
            ObrotroLicenseServerMoreInfoViewModel.IsVisible = false;
            ObrotroStoreFrontMoreInfoViewModel.IsVisible = false;
            ObrotroStudioMoreInfoViewModel.IsVisible = false;
            PrintServerMoreInfoViewModel.IsVisible = false;
            ObrotroUserCredentialMoreInfoViewModel.IsVisible = false;
            ObrotroSRMoreInfoViewModel.IsVisible = false;

            // Turns the whole window off while an installer starts. Only DisableSpinners turns it
            // back on.
            this.IsEnabled = false;

            try
            {
                string fullName;
                if (fullPathGiven)
                {
                    fullName = appName;
                }
                else
                {
                    FileInfo info = new FileInfo(Assembly.GetExecutingAssembly().Location);
                    // Directory can be null for a root path. That case is turned into a
                    // MetaInstallerException so the catch below reports it like any other start
                    // failure.
                    if (info.Directory == null)
                    {
                        throw new MetaInstallerException("Could not locate executable.", "SourcePathNotFound");
                    }
                    fullName = Path.Combine(info.Directory.FullName, appName);
                }

                // The StoreFront installer is recognised by its path inside appName. It gets no
                // extra switches; every other installer gets the no-splash switch plus the
                // product-type switch.
                if (!appName.Contains(StoreFrontComponent.StoreFrontInstallerPath))
                {
                    // Each switch is appended with its own leading space, so an empty parameters
                    // string yields, for example, " /NOSPLASHSCREEN /RALVEVAN".
                    parameters += " /NOSPLASHSCREEN";

                    // Exactly one of the product-type switches is added, chosen by the application
                    // type of this meta-installer.
                    if (MetaInstallerApplication.ApplicationType ==
                        MetaInstallerApplication.MetainstallerApplicationType.XenApp)
                    {
                        parameters += " /XENAPP";
                    }
                    else
                    {
                        parameters += " /RALVEVAN";
                    }
                }

                // The wait and close only start when the process was started. If RunProcessAsync
                // returns false, no error is reported and the window stays disabled.
                if (CoreUtilities.RunProcessAsync(fullName, parameters, true, ProcessWindowStyle.Hidden))
                {
                    // This worker has no using block, unlike the detection worker. It has to
                    // outlive this method, because its completion handler is what closes the
                    // window.
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += 
                        delegate(object sender, DoWorkEventArgs args)
                        {
                            // Lock file created to simulate non async started process.
                            string lockFile = Path.Combine(
                                                    Environment.GetFolderPath(
                                                        Environment.SpecialFolder.
                                                            CommonApplicationData),
                                                              "Obrotro AutoRun Waiting");
                            try
                            {
                                // The lock file is created empty and closed straight away; only
                                // its presence matters to the wait loop below. If the file already
                                // exists, File.Create truncates it rather than failing.
                                File.Create(lockFile).Close();
                                int maxWaitTime = 50;

                                // Polls every 200 ms for at most 50 rounds, so the wait is capped
                                // at about 10 seconds. It ends early once the lock file is gone,
                                // or once the WPF application object is gone.
                                while (File.Exists(lockFile) && maxWaitTime-- > 0)
                                {
                                    System.Threading.Thread.Sleep(200);

                                    // For abort functionality loop with checks
                                    if (Application.Current == null)
                                    {
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.TraceErr("Error creating lock file. {0}", ex.Message);
                                // If the lock file cannot be created, the window is closed at once
                                // rather than after the wait. Close is then raised from the worker
                                // thread, and the completion handler may raise it a second time.
                                Close();
                            }
                        };

                    // Runs after the wait loop has ended for any reason: the file was deleted, the
                    // time ran out, or the application went away.
                    worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args)
                        {
                            // To avoid closing the autorun window while another
                            // exe s being launched, check if Application object 
                            // is still valid.
                            if (Application.Current != null)
                            {
                                Close();
                            }
                        };

                    worker.RunWorkerAsync();
                }
            }
            catch (Exception e)
            {
                // Make sure the message ends with a full stop.
                string message =
                    string.Format(CultureInfo.CurrentCulture, PageStrings.InstallationOptions_FailedToStartApplication, appName, e.Message);
                // Takes the last N characters of the formatted message, where N is the length of
                // the full-stop string, so that the full stop is added only once.
                string substring =
                    message.Substring(message.Length - PageStrings.AutoRunMicrosoftMessageFullStop.Length,
                                      PageStrings.AutoRunMicrosoftMessageFullStop.Length);
                if (!substring.Equals(PageStrings.AutoRunMicrosoftMessageFullStop))
                {
                    message += PageStrings.AutoRunMicrosoftMessageFullStop;
                }
                CoreUtilities.ReportError(message);
                // On failure the window is enabled again and every spinner is cleared, so the user
                // can pick another installer.
                this.DisableSpinners();
            }
        }

        #region LaunchSetupMethods
        /// <summary>
        /// Launches the server installation.
        /// </summary>
        public abstract void LaunchServerInstallation();

        /// <summary>
        /// Launches VDA installation
        /// </summary>
        public abstract void LaunchVdaInstallation();

        /// <summary>
        /// Launches VDA installation for Servers
        /// </summary>
        public abstract void LaunchVdaForServersInstallation();

        /// <summary>
        /// Launches Studio/DesktopStudio installation
        /// </summary>
        public abstract void LaunchObrotroStudioInstallation();

        /// <summary>
        /// Launches PrintServer installation.
        /// </summary>
        public abstract void LaunchPrintServerInstallation();

        /// <summary>
        /// Launches User Credential Service installation
        /// </summary>
        public abstract void LaunchUserCredentialInstallation();

        /// <summary>
        /// Launches User SR installation
        /// </summary>
        public abstract void LaunchSRInstallation();

        /// <summary>
        /// Launches Connector installation.
        /// </summary>
        public abstract void LaunchConnectorInstallation();

        /// <summary>
        /// Launches Obrotro Director installation.
        /// </summary>
        public abstract void LaunchObrotroDirectorInstallation();

        /// <summary>
        /// Launches Obrotro License Server installation.
        /// </summary>
        public abstract void LaunchObrotroLicenseServerInstallation();

        /// <summary>
        /// Launches Obrotro StoreFront installation.
        /// </summary>
        public abstract void LaunchObrotroStoreFrontInstallation();
        #endregion

        /// <summary>
        /// Closes the window.
        /// </summary>
        public virtual void Close()
        {
            // With no subscribers the event is null, and Close then does nothing.
            if (this.Closing != null)
            {
                this.Closing(this, new EventArgs());
            }
        }

        /// <summary>
        /// Disables the spinners.
        /// </summary>
        protected void DisableSpinners()
        {
            // Enables the window again, undoing what LaunchAppAndClose turned off.
            this.IsEnabled = true;

            // The chained assignment sets every launching flag to false, each through its own
            // property setter, so each one still raises its change notification.
            this.ObrotroStoreFrontInstallationLaunching =
                this.ObrotroStudioInstallationLaunching =
                this.ObrotroLicenseServerInstallationLaunching =
                this.ObrotroDirectorInstallationLaunching =
                this.VdaInstallationLaunching =
                this.VdaForServerInstallationLaunching =
                this.SRInstallationLaunching =
                this.UserCredentialInstallationLaunching =
                this.PrintServerInstallationLaunching =
                this.DdcInstallationLaunching = false;          
        }
    }
}
