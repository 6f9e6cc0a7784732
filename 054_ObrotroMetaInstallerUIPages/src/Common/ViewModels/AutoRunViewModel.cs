/*
 * Drives the auto-run start window, where each launch action starts an external setup program or
 * opens the main wizard window. The launch methods hand an executable name and optional arguments
 * to LaunchAppAndClose. The ShowMetaInstaller overloads turn a group name, or no name, into a set
 * of preselected component groups. From that set they work out whether the install mode or the
 * preselection has changed. Only then do they dispose the main window's view model and build a new
 * one. Finally they take the single-instance mutex, show the main window and hide this one.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Obrotro.MetaInstaller.Server.Components;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;
    using Obrotro.MetaInstaller.WizardFramework.Classes;

    public class AutoRunViewModel : AutoRunWindowViewModel
    {
        /// <summary>
        /// The main wizard window's view model that ShowMetaInstaller makes visible;
        /// CreateNewMetaInstallerMainWindowViewModel disposes and replaces it.
        /// </summary>
        protected MainWindowViewModel MetaInstallerMainWindowViewModel { get; set; }

        /// <summary>
        /// Asks the shared installation manager each time it is read, so the value reflects the
        /// current detection state rather than a cached one.
        /// </summary>
        private static bool ExistingMetaInstallerInstalled { get { return InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>().AlreadyInstalled; } }

        #region Implementation

        public override void Close()
        {
            // Shuts down the whole WPF application with exit code 0 instead of only closing this
            // window.
            Application.Current.Shutdown(0);
        }

        public override void LaunchServerInstallation()
        {
            LaunchAppAndClose("RalveVanServerSetup.exe", null, false);
        }

        public override void LaunchVdaInstallation()
        {
            // Of the launchers here, only this one catches a launch failure and shows it to the
            // user. The message is formatted with the executable name and the exception text. The
            // other launchers have no catch of their own.
            try
            {
                LaunchAppAndClose("RalveVanVdaSetup.exe", null, false);
            }
            catch (Exception ex)
            {
                CoreUtilities.ReportError(string.Format(System.Globalization.CultureInfo.CurrentCulture, PageStrings.InstallationOptions_FailedToStartApplication, "RalveVanVdaSetup.exe", ex.Message));
            }
        }

        public override void LaunchVdaForServersInstallation()
        {
            // Starts the same executable with the same arguments as LaunchVdaInstallation, but
            // without the error report, so a failure propagates to the caller.
            LaunchAppAndClose("RalveVanVdaSetup.exe", null, false);
        }

        public override void LaunchObrotroStudioInstallation()
        {
            // The server setup program is reused here with a /components argument, so only one
            // component is installed; the two launchers that follow do the same with other
            // component names.
            LaunchAppAndClose("RalveVanServerSetup.exe", "/components DESKTOPSTUDIO", false);
        }

        public override void LaunchObrotroDirectorInstallation()
        {
            LaunchAppAndClose("RalveVanServerSetup.exe", "/components DESKTOPDIRECTOR", false);
        }

        public override void LaunchObrotroLicenseServerInstallation()
        {
            LaunchAppAndClose("RalveVanServerSetup.exe", "/components LICENSESERVER", false);
        }

        public override void LaunchObrotroStoreFrontInstallation()
        {
            try
            {
                // Builds a separate InstallationManager for the server product instead of using
                // InstallationEnvironment.Manager. The cast to ServerMetaInstallerComponent gives
                // access to AVersionIsInstalled and ServerMiarpKeyPath; if the cast fails, the
                // catch below only logs it.
                var manager = (ServerMetaInstallerComponent)new InstallationManager(ProductName.Server).GetComponent<MetaInstallerComponent>();
                if (manager.AVersionIsInstalled && !manager.AlreadyInstalled &&
                    this.BrokerServicesComponentGroupState == InstallState.NotInstalled &&
                    this.ManagementConsoleComponentGroupState == InstallState.NotInstalled &&
                    this.DmcComponentGroupState == InstallState.NotInstalled &&
                    this.LicenseServerComponentGroupState == InstallState.NotInstalled &&
                    manager != null)
                {
                    // User didn't install any other component other than StoreFront afeter we detected another metainstaller
                    // We don't show the main MetaInstaller page
                    // We will use storefront setup to overwrite/remove the installed metainstaller and its ARP keys
                    // In case setup exits before starting installation and removing the installed metainstaller, we need to clean up the ARP key
                    var arpKeyName = manager.ServerMiarpKeyPath;
                    // The key is deleted from the local machine hive only if it exists, and
                    // DeleteSubKeyTree removes all of its subkeys with it.
                    if (RegistryUtilities.CheckRegKeyExists(arpKeyName))
                    {
                        Log.TraceMsg("Removing ARP keys for product: '{0}', ARP Keys: '{1}'", ProductName.Server, arpKeyName);
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(arpKeyName);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure during detection or key removal is only logged, and the installer
                // launch below still runs. This is the only launcher that passes true as the third
                // argument.
                Log.TraceException(exception);
            }
            LaunchAppAndClose(StoreFrontComponent.StoreFrontInstallerPath, null, true);
        }

        public override void LaunchPrintServerInstallation()
        {
            LaunchAppAndClose("RalveVanPrintServerSetup.exe", null, false);
        }

        public override void LaunchUserCredentialInstallation()
        {
            LaunchAppAndClose("RalveVanUserCredentialServiceSetup.exe", null, false);
        }

        public override void LaunchSRInstallation()
        {
            LaunchAppAndClose("RalveVanSRSetup.exe", null, false);
        }

        public override void LaunchConnectorInstallation()
        {
            LaunchAppAndClose("RalveVanConnectorSetup.exe", null, false);
        }

        protected void ShowMetaInstaller()
        {
            // An empty set means no preselection, which sends ShowMetaInstaller down the path that
            // asks for the install mode.
            ShowMetaInstaller(new HashSet<IInstallableComponentGroup>());
        }

        protected void ShowMetaInstaller(string groupName)
        {
            HashSet<IInstallableComponentGroup> groups;
            try
            {
                // Single throws InvalidOperationException both when no group has this command-line
                // name and when several do. For example, an unknown name such as "xyz" ends in the
                // catch and behaves like the parameterless overload.
                IInstallableComponentGroup group = InstallationEnvironment.AvailableInstallationGroups.Single(g => g.CommandLineName == groupName);
                groups = new HashSet<IInstallableComponentGroup> { group };
            }
            catch (InvalidOperationException)
            {
                groups = new HashSet<IInstallableComponentGroup>();
            }
            ShowMetaInstaller(groups);
        }

        public static string EdocsTitle
        {
            get
            {
                return PageStrings.InstallationOptions_Button_eDocs_Title;
            }
        }

        public static string KnowledgebaseTitle
        {
            get
            {
                return PageStrings.InstallationOptions_Button_KnowledgeCenter_Title;
            }
        }

        /// <summary>
        /// When an existing installation is found, the install mode is settled first: without
        /// groups the mode page chooses it, and with groups it is forced to Install. If the mode is
        /// unchanged, the requested groups are compared with the current preselection. If either
        /// differs, the main window's view model is rebuilt from fresh preferences. Otherwise the
        /// existing model is shown again as it is.
        /// </summary>
        protected void ShowMetaInstaller(HashSet<IInstallableComponentGroup> groups)
        {
            if (groups == null) throw new ArgumentNullException("groups");

            var arpValueChanged = false;
            var componentsValueChanged = false;
            if (ExistingMetaInstallerInstalled)
            {
                InstallMode installationMode = InstallationEnvironment.InstallationMode;
                if (groups.Count == 0)
                {
                    // Hide yourself while the ARP dialog is active
                    Visible = Visibility.Hidden;

                    // A null result from the mode page means no mode was chosen, and the process
                    // is asked to exit with UserCanceled.
                    InstallMode? installModeFromArp = MetaInstallerApplication.MainApplication.ShowArpPage();
                    if (installModeFromArp.HasValue)
                    {
                        installationMode = installModeFromArp.Value;
                    }
                    else
                    {
                        CoreUtilities.Exit(InstallResult.UserCanceled);
                    }
                }
                else
                {
                    installationMode = InstallMode.Install;
                }
                // Taken before the new mode is stored, so it records whether the mode actually
                // moved.
                arpValueChanged = InstallationEnvironment.InstallationMode != installationMode;
                InstallationEnvironment.InstallationMode = installationMode;
            }

            if (!arpValueChanged)
            {
                // The preselection is compared only when the mode stayed the same, because a mode
                // change already forces a rebuild.
                if (groups.Count == 0)
                {
                    componentsValueChanged = InstallationEnvironment.UserPrefs.PreselectedComponents.Count > 0;
                }
                else
                {
                    // Checks that the two sets are equal by count and membership. For example,
                    // preselected {A,B} with requested {A,B} counts as unchanged, so the current
                    // view model is reused. Requested {A} has a different count and forces a
                    // rebuild.
                    componentsValueChanged = InstallationEnvironment.UserPrefs.PreselectedComponents.Count != groups.Count ||
                        !InstallationEnvironment.UserPrefs.PreselectedComponents.All(groups.Contains);
                }
            }

            if (arpValueChanged || componentsValueChanged)
            {
                // During an upgrade, the existing preselections are kept and the requested groups
                // are added to them instead of replacing them.
                if (!InstallationEnvironment.Upgrading)
                {
                    InstallationEnvironment.UserPrefs.PreselectedComponents.Clear();
                }
                if (groups != null)
                {
                    foreach (IInstallableComponentGroup group in groups)
                    {
                        InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                    }
                }

                CreateNewMetaInstallerMainWindowViewModel();
            }

            // The single-instance mutex is taken just before the main window becomes visible.
            MetaInstallerApplication.GetSingleInstanceMutex();

            MetaInstallerMainWindowViewModel.Visible = Visibility.Visible;
            Visible = Visibility.Hidden;

            this.DisableSpinners();
        }

        /// <summary>
        /// The order matters here. The old model is disposed, then the new one is created and
        /// initialized, and only then is it assigned as the window's DataContext, so the window
        /// binds to an initialized model.
        /// </summary>
        private void CreateNewMetaInstallerMainWindowViewModel()
        {
            MetaInstallerMainWindowViewModel.Dispose();

            MetaInstallerMainWindowViewModel = MetaInstallerApplication.MainApplication.CreateWizardViewModel();
            MetaInstallerMainWindowViewModel.Initialize();

            MetaInstallerWpfApplication.MetaInstallerWindow.DataContext = MetaInstallerMainWindowViewModel;
        }
        #endregion
    }
}
