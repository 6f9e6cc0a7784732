/*
 * Works out which follow-up tools the finished page of a server install offers, and starts the
 * ones the user leaves checked when moving forward. PageActivate first runs base activation. It
 * then checks whether the computer is joined to a domain and sets the enabled and checked flags
 * from several inputs: the install mode, the finished state, whether the user upgraded, how many
 * component groups are selected, and which groups reached the Installed progress state.
 * PageValidate reads the same flags, which are data-bound through OnPropertyChanged. It launches
 * each checked tool without waiting, logs and swallows any launch failure, and then defers to base
 * validation.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.UI.Pages.Common;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    /// <summary>
    /// Finished page for the server wizard, adding launch options for Studio, Director and the
    /// StoreFront console to the shared finished page.
    /// </summary>
    public class ServerFinishedPageViewModel : FinishedPageViewModel
    {
        /// <summary>
        /// Backing fields start false and keep their last value whenever PageActivate skips the
        /// branch that would assign them.
        /// </summary>
        private bool _launchStudio;
        private bool _launchDirector;
        private bool _launchStudioEnabled;
        private bool _launchDirectorEnabled;
        private bool _inDomain;
        private bool _openStoreFront;
        private bool _openStoreFrontEnabled;
        private bool _installingOutsideDomain;

        public ServerFinishedPageViewModel(MainWindowViewModel mainWindowViewModel, DataModels.ServerDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        { }

        /// <summary>
        /// True only on a fresh install where the computer is not in a domain and StoreFront did
        /// not reach the Installed state.
        /// </summary>
        public bool InstallingOutsideDomain
        {
            get
            {
                return _installingOutsideDomain;
            }

            set
            {
                OnPropertyChanged(ref _installingOutsideDomain, value, () => InstallingOutsideDomain);
            }
        }

        public bool OpenStoreFrontEnabled
        {
            get
            {
                return _openStoreFrontEnabled;
            }

            set
            {
                OnPropertyChanged(ref _openStoreFrontEnabled, value, () => OpenStoreFrontEnabled);
            }
        }

        public bool LaunchStudioEnabled
        {
            get
            {
                return _launchStudioEnabled;
            }

            set
            {
                OnPropertyChanged(ref _launchStudioEnabled, value, () => LaunchStudioEnabled);
            }
        }

        public bool LaunchDirectorEnabled
        {
            get
            {
                return _launchDirectorEnabled;
            }

            set
            {
                OnPropertyChanged(ref _launchDirectorEnabled, value, () => LaunchDirectorEnabled);
            }
        }

        public bool LaunchStudio
        {
            get
            {
                return _launchStudio;
            }

            set
            {
                OnPropertyChanged(ref _launchStudio, value, () => LaunchStudio);
            }
        }

        public bool LaunchDirector
        {
            get
            {
                return _launchDirector;
            }

            set
            {
                OnPropertyChanged(ref _launchDirector, value, () => LaunchDirector);
            }
        }

        public bool OpenStoreFront
        {
            get
            {
                return _openStoreFront;
            }

            set
            {
                OnPropertyChanged(ref _openStoreFront, value, () => OpenStoreFront);
            }
        }

        public bool InDomain
        {
            get
            {
                return _inDomain;
            }

            set
            {
                OnPropertyChanged(ref _inDomain, value, () => InDomain);
            }
        }

        /// <summary>
        /// Director is offered only when CoreUtilities.IsServerCoreAndFeatureSupported is false.
        /// </summary>
        private static bool CanLaunchDirector
        {
            get { return !CoreUtilities.IsServerCoreAndFeatureSupported; }
        }

        public override Result PageActivate(WizardOperation action)
        {
            // SingleOrDefault yields null when no group of that type is listed, and
            // IsComponentInstalled treats null as not installed; two matching groups would throw.
            var managementConsoleComponentGroupViewModel = ComponentGroups.SingleOrDefault(c => c.ComponentGroup is ManagementConsoleComponentGroup);
            var dmcComponentGroupViewModel = ComponentGroups.SingleOrDefault(c => c.ComponentGroup is DmcComponentGroup);
            var storeFrontComponentGroupViewModel = ComponentGroups.SingleOrDefault(c => c.ComponentGroup is StoreFrontComponentGroup);

            var isInDomain = false;
            
            // Base activation runs before the State checks below.
            var result = base.PageActivate(action);

            try
            {
                // The returned domain is discarded; only whether the call succeeds matters, since
                // it throws when the computer or user is not in a domain.
                Domain.GetComputerDomain();
                isInDomain = true;
            }
            catch (System.Security.Authentication.AuthenticationException)
            {
                Log.TraceErr("This is not a domain user, do not offer to launch Desktop Studio.");
            }
            // this catches the ActiveDirectoryObjectNotFoundException and ActiveDirectoryOperationException
            catch
            {
                Log.TraceErr("Computer is not in a domain, do not offer to launch Desktop Studio.");
            }
            InDomain = isInDomain;

            // Example: a fresh install on a workgroup machine with StoreFront failed or unselected
            // gives true; if StoreFront did install, this gives false.
            InstallingOutsideDomain = (InstallationEnvironment.InstallationMode == InstallMode.Install && !InDomain && !IsComponentInstalled(storeFrontComponentGroupViewModel));

            // Launch options are considered only for installs that neither failed nor were
            // canceled; in any other mode or state the flags keep their previous values.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install && State != FinishedState.Failed && State != FinishedState.Canceled)
            {
                if (isInDomain)
                {
                    LaunchStudioEnabled = isInDomain && IsComponentInstalled(managementConsoleComponentGroupViewModel);
                    // The option stays enabled during an upgrade but starts unchecked. For
                    // example, an in-domain upgrade with the console installed gives enabled true
                    // and checked false.
                    LaunchStudio = LaunchStudioEnabled && !InstallationEnvironment.Upgrading;
                }

                // Director and StoreFront options appear only when exactly one component group is
                // selected; selecting two or more leaves these flags untouched.
                if (ComponentGroups.Count(comp => comp.IsSelected) == 1)
                {
                    if (isInDomain)
                    {
                        LaunchDirectorEnabled = IsComponentInstalled(dmcComponentGroupViewModel) && CanLaunchDirector;
                        LaunchDirector = LaunchDirectorEnabled && !InstallationEnvironment.Upgrading;
                    }

                    OpenStoreFrontEnabled = IsComponentInstalled(storeFrontComponentGroupViewModel);
                    OpenStoreFront = OpenStoreFrontEnabled && !InstallationEnvironment.Upgrading;
                }
            }
            
            return result;
        }

        private static bool IsComponentInstalled(ComponentGroupViewModel componentGroupViewModel)
        {
            // The null-conditional makes a missing group compare as not installed, so this returns
            // false for null.
            return componentGroupViewModel?.Progress == ProgressState.Installed;
        }
        
        public override Result PageValidate(WizardOperation action)
        {
            // Going Back never launches anything; every other wizard operation launches whatever
            // is still checked.
            if (action != WizardOperation.Back)
            {
                if (LaunchStudio)
                {
                    try
                    {
                        Log.TraceMsg("Initiating Desktop Studio.");
                        // The launch path comes from the registry; the `as string` cast yields
                        // null if the value is missing or not a string, and any resulting failure
                        // falls into the catch below.
                        CoreUtilities.RunProcessAsync(RegistryUtilities.GetRegValue("Software\\Obrotro\\DesktopStudio\\", "LaunchPath") as string, string.Empty, true);
                    }
                    catch
                    {
                        Log.TraceErr("Unable to launch Desktop Studio, ignoring errors silently.");
                    }
                }

                if (LaunchDirector)
                {
                    try
                    {
                        Log.TraceMsg("Initiating Director.");
                        // The URL comes from the DMC component registered with the installation
                        // manager and is started as a process, not via the registry.
                        CoreUtilities.RunProcessAsync(InstallationEnvironment.Manager.GetComponent<DMCComponent>().DirectorUrl, string.Empty, true);
                    }
                    catch
                    {
                        Log.TraceErr("Unable to launch Director, ignoring errors silently.");
                    }
                }

                if (OpenStoreFront)
                {
                    try
                    {
                        Log.TraceMsg("Initiating StoreFrontConsole.");
                        // Unlike the two launches above, this failure logs the exception message
                        // instead of discarding it.
                        CoreUtilities.RunProcessAsync(RegistryUtilities.GetRegValue("SOFTWARE\\Obrotro\\DeliveryServicesManagement", "AdminMscFileLocation") as string, string.Empty, true);  
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Failed to Initiate the Store Front Console, exception {0}", e.Message);
                    }
                }
            }

            // Base validation always runs, whether or not any launch succeeded.
            return base.PageValidate(action);
        }
    }
}
