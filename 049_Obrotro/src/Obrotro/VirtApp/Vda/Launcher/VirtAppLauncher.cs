#pragma warning disable CS0168, CS1587
#region Header Comments

//+=====================================================================
//	File:      VirtAppLauncher.cs
//	
//	Summary:   The main entry point for the VirtAppLauncher utility
//	
//	Version:   6.2
//
//	Changelog:                  [REFERENCES]:
//	Date 			   Description
//	14-May-2010        Shortcuts of AppV applications does not work in Dual Admin mode
//	14-May-2010        (PS:)-may appear first in the AppV applications in explorer.
//	18-May-2010        Running the Launcher UI as an invisible process
//	04-Aug-2010        AppVLauncher using an incorrect function for converting virtual paths to actual paths.
//  05-Aug-2010        Work around for VendingDevice issue
//  09-Aug-2010        App does not get sync'ed in the second attempt.
//  27-Sep-2010        TA-fixing resolveLink in shortcuts
//  25-Oct-2010        Exception while publishing the applications
//  04-Jan-2011        PZlauncher crashes or publishing fails with junction/symbolic package root
//  28-Jan-2011        Improve launching logging
//  04-Feb-2011        Need to remove a packages dynamic publish when a launch fails for Turntables.
//  16-Feb-2011        Pz.VirtAppLauncher is launching 3 copies of Admin Console 
//  16-Feb-2011        Pz.VirtAppLauncher is launching company portal 3 times
//  10-Aug-2011        Leaked Handle
//  07-Nov-2011        Handle Leak
//  24-Nov-2011        Obrotro centric logging,- Need to have VDA's process names in AppVClient.dll -> VirtAppSerializer.psm1  
//  01-Feb-2012        Need a generic mechanism to release locks on AppV packages
//  09-Mar-2012        pzLauncher will crash if account is a domain admin
//  20-Nov-2012        If the certificate is invalid then app launch will hang
//  23-Nov-2012        App-V apps will not launch when started by user with SeImpersonatePrivilege
//  16-Dec-2016        Cerificate errors, publiser validation and trusted publisher
//+=====================================================================

#endregion

#region  Imports

using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Globalization;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System.Text.RegularExpressions;
using System.Xml;
using Obrotro.VirtApp.Vda.Common;
using System.Windows;
using System.Windows.Threading;

#endregion #Imports

namespace Obrotro.VirtApp.Vda.Launcher
{
    public static class VirtAppLauncher
    {
        #region Private Members

        /// <summary>
        /// This is the client version that separates serialized launches from parallel ones. It
        /// also decides whether the sync UI switch is added.
        /// </summary>
        private static readonly System.Version MAppVsp1ClientVersion = new System.Version(5, 0, 1104, 0);
        private const HashType MHashType = HashType.md5_trunc16;
        private static bool _mIsNetworkPath;

        private static bool _mIsNoHash;
        private static Dictionary<string, string> _appIdNamePair;

        private static string eventName = "Global\\GalretiaAppVSyncEvent";
        private static bool _mIsAppVClientAboveSp1;

        private static App _app;
        private static LauncherProgressWindow _mainWindow;

        // The connection groups existing on this VDA, read once per launch
        private static List<IsolationGroup> ExistingConnectionGroupsOnVda;

        // Static instance of the SingleAdminHelper using the custom PS shell running function
        private static readonly SingleAdminHelper SingleAdminHelper = new SingleAdminHelper(RunScript);
        private static readonly IsolationGroupHelper IsolationGroupHelper = new IsolationGroupHelper(RunScript);

        // Represents the previous versions of the isolation groups we wanted to publish from, but could not as we did not have
        // access to un-publish the previous packages, or they were still in use.
        // 
        private static List<IsolationGroup> _previousConnectionGroupVersions = new List<IsolationGroup>();
        public const string ApplicationLibraryPolicySubkey = "AppLibrary";
        public const string ApplicationLibraryPolicyValue = "ApplicationStartDetails";
        public const string ApplicationLibraryPolicyElementSeparator = ";";

        private static Collection<PSObject> RunScript(string script, out List<string> encounteredErrorsInPipeline)
        {
            encounteredErrorsInPipeline = new List<string>();
            return RunScript(script);
        }
        #endregion #PrivateMembers

        #region Public Members

        /// <summary>
        /// The entry point of the entire launcher application
        /// </summary>
        /// <param name="args">The command line argumants passed by the user</param>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                FileLogger.ChangeLoggingDirectory("USERTEMP");
                Logger.LogMessage("Start of program", false);

                _app = new App();
                using (_mainWindow = new LauncherProgressWindow(args))
                {
                    _app.MainWindow = _mainWindow;
                    _app.MainWindow.Show();
                    _app.Run();
                }
            }
            catch (Exception e)
            {
                // Try close the window that is showing up.
                try
                {
                    // The window is hidden before the error dialog so that it does not sit on top
                    // of the dialog. Failures while hiding are ignored because the dispatcher may
                    // already be gone.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                          new Action(() => _mainWindow.Hide()));
                }
                catch (Exception)
                {
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "App launch failed:{0}/n{1}", e.Message, e.StackTrace), true);
                NativeMethods.ShowErrorDialog(Resource.IDS_NAME_PRODUCT, Resource.IDS_ERR_LAUNCHAPP, Resource.IDS_MSG_SEE_LOGS);

                // Kill the app
                try
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                          new Action(() => _mainWindow.Close()));
                }
                catch (Exception)
                {
                }
            }

            Logger.LogMessage("End of program", false);
        }

        /// <summary>
        /// The entry point of the background worker thread which kickstarts the launching process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">The command line arguments passed</param>
        public static void BackGroundWorkerThread(object sender, DoWorkEventArgs e)
        {
            Logger.LogEntry("BackGroundWorkerThread");
            try
            {
                string guiAppName = string.Empty;
            
                try
                {
                    var worker = (BackgroundWorker)sender;

                    //
                    // Sanity Check Appv Client Present
                    //
                    if (
                        !AppVClientInfo.IsAppVClientPresent(new Version(5, 0, 0, 0),
                            AppVVersionCheckCriteria.AtLeastSP1))
                    {
                        Logger.LogError("AppVClient is not properly installed on VDA machine. Check if the AppV client is installed and if the version is correct");
                        throw new AppVClientNotInstalledException();
                    }

                    //
                    // Isolation Groups
                    //

                    // Get the existing isolation groups once
                    if (ExistingConnectionGroupsOnVda == null)
                    {
                        // The connection groups are read once per process and reused by the
                        // isolation group code.
                        ExistingConnectionGroupsOnVda = IsolationGroupHelper.GetExistingConnectionGroupsOnMachine();
                    }

                    // Set if AppV Client is above Sp1 
                    _mIsAppVClientAboveSp1 = AppVClientInfo.IsAppVClientPresent(MAppVsp1ClientVersion, AppVVersionCheckCriteria.MinVersionOnly);

                    string[] args = (string[])e.Argument;

                    foreach (string str in args)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "RECEIVED THIS COMMANDLINE : {0}", str));
                    }

                    // Try to get the GUI name displayed in the pop-up message (if set).
                    LaunchingDetails launchingDetails = null;

                    // Preload the Launching Details object
                    {
                        Guid theGuid;
                        // A Guid as the first argument means single-admin mode. "/NOHASH" means
                        // no-hash dual-admin mode. Anything else is treated as a hashed dual-admin
                        // line whose display name follows the last '|'.
                        if (Guid.TryParse(args[0], out theGuid))
                        {
                            // Single Admin Application
                            launchingDetails = new LaunchingDetails(RunScript, LaunchingMode.SingleAdmin, args);

                            // Ensure we set the identifier for single admin
                            launchingDetails.ApplicationWrapper.Identifier = theGuid.ToString();

                            // Performance: Cache the information about whether this application is in an Isolation Group or not
                            launchingDetails.ApplicationWrapper.InIsolationGroup = IsolationGroupHelper.IsApplicationInIsolationGroups(launchingDetails.ApplicationWrapper.Identifier);

                            // When you find any complications in previous versions (ordering ) due to the fact that they could not be enabled,
                            // that must have been done. It cannot hurt to spam a disable for them.
                            IsolationGroupHelper.DisableRedundantIsolationGroupsOnVda(ExistingConnectionGroupsOnVda, IsolationGroupHelper.GetIsolationGroupsFromRegistry());

                            // Now disable all older versions of connection groups for every IG which we are dealing with.
                            // We will attempt to publish the latest matching version provided comes before them (i.e. previous versions might still be running and could be left in an unstable state).
                            // Hence it's imperative to disable the packages of old versions
                            if (!TryDisableAllOlderVersionsOfConnectionGroups(ExistingConnectionGroupsOnVda, out _previousConnectionGroupVersions))
                            {
                                Logger.LogMessage("Some previous versions of existing isolation groups could not be disabled. They will have priority over any new versions until they are successfully disabled (not being used for example).");
                            }

                            guiAppName = launchingDetails.ApplicationWrapper.SingleAdminApplication.ApplicationName;
                        }
                        else if (args[0].StartsWith("/NOHASH", StringComparison.OrdinalIgnoreCase))
                        {
                            // Dual Admin no HASH Application
                            launchingDetails = new LaunchingDetails(RunScript, LaunchingMode.DualAdmin, args);

                            // Try to get the GUI name displayed in the pop-up message (if set).
                            if (args[5] != null && args[5].StartsWith("/APPNAME:", StringComparison.OrdinalIgnoreCase))
                            {
                                guiAppName = args[5].Substring("/APPNAME:".Length);
                            }
                        }
                        else
                        {
                            // Dual Admin Application
                            launchingDetails = new LaunchingDetails(RunScript, LaunchingMode.DualAdmin, args);

                            // Try to get the GUI name displayed in the pop-up message (if set).
                            guiAppName = args[0].Substring(args[0].LastIndexOf('|') + 1);
                        }
                    }

                    /*** Publish new shortcut entries ***/
                    // Valid/expected formats
                    //     1. {xxx}|IN-TARGET|[yyy]appdir\startmenu\firefox.lnk
                    //     2. {xxx}|[yyy]abc.exe
                    // *and possibly*
                    //     3. Identifier|PUBLISHINGSERVER|PACKAGEGUID|ISINTARGET|[yyy]appdir\startmenu\firefox.lnk

                    // UI Message
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Setting Window name to: {0}", guiAppName));
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                              new Action(
                                                                  () => _mainWindow.AppVMessage.Text =
                                                                        Resource.IDS_MSG_APPLAUNCH + " " + guiAppName));

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal,
                                                              new Action(() => _mainWindow.Title = guiAppName));
                    
                    if (!worker.CancellationPending)
                    {
                        try
                        {
                        // Synchronize application access so that subsequent launches run serially for Appv build < SP1
                        EventWaitHandle appVLauncherEvent = null;
                        try
                        {
                            // Launches are only serialized for clients older than the SP1 version
                            // in MAppVsp1ClientVersion. Newer clients run launches in parallel.
                            if (!_mIsAppVClientAboveSp1)
                            {
                                Logger.LogMessage("App-V Client installed is earlier than SP2.Serializing AppV application launches.");
                                // We want to allow everybody to wait on this event for synchronization issues
                                var eventWaitHandleSecurity = new EventWaitHandleSecurity();
                                // The WELLKNOWN SID for Everyone (https://msdn.microsoft.com/en-us/library/windows/desktop/aa379649(v=vs.85).aspx)
                                var everyoneAccessRule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)).Value, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                                eventWaitHandleSecurity.AddAccessRule(everyoneAccessRule);
                                bool createdNew;
                                // This is a named, auto-reset event shared by all sessions through
                                // the Global prefix. The first launcher to create it does not
                                // wait. Later launchers block until a running launch calls Set,
                                // and each Set releases exactly one waiter.
                                appVLauncherEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNew, eventWaitHandleSecurity);
                                if (!createdNew)
                                {
                                    Logger.LogMessage("Waiting for previous launch to finish");
                                    appVLauncherEvent.WaitOne();
                                }
                            }

                            // Kick off synchronization with AppV
                            Logger.LogMessage("Starting sync");
                            // Start resolves and syncs the package. Initialize then builds the
                            // paths, so the order matters.
                            Start(worker, launchingDetails);

                            // Launch the application
                            Logger.LogMessage("Initialising Launcher Object for App-Launch");
                            Initialize(worker, launchingDetails);
                            LaunchApplication(worker, launchingDetails);
                            var launchContext = new Dictionary<string, object>
                                                        {
                                                            {"ApplicationName", launchingDetails.ApplicationWrapper.ApplicationName},
                                                            {"ApplicationId", launchingDetails.ApplicationWrapper.ApplicationId},
                                                            {"PackageGuId", launchingDetails.ApplicationWrapper.PackageGuid},
                                                            {"VersionGuId", launchingDetails.ApplicationWrapper.VersionGuid},
                                                            {"FullExePath", launchingDetails.ApplicationWrapper.FullExecutablePath},
                                                            {"CmdLineParameters", launchingDetails.ApplicationWrapper.CmdLineParameters}
                                                        };
                            Logger.LogMessage("Launching the Application", true, launchContext);
                        }
                        finally
                        {
                            // The event is released in the finally block so that a failed launch
                            // does not leave later launchers waiting forever. It is only released
                            // when this process took part in serializing.
                            if (!_mIsAppVClientAboveSp1 && appVLauncherEvent != null)
                            {
                                appVLauncherEvent.Set();
                            }
                        }
                    }
                        catch (ArgumentException ex)
                        {
                            Logger.LogError("ArgumentException while launching App", ex: ex);
                            throw;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Exception while launching App", ex: ex);
                            throw;
                        }
                    }
                    else
                    {
                        Logger.LogMessage("Cancelled in the UI");
                    }
                }
                catch (SyncFailedException)
                {
                    ShowErrorDialog(Resource.IDS_ERR_LAUNCHAPP + " " + guiAppName, Resource.IDS_ERR_SYNCFAILED);
                }
                catch (AppVClientNotInstalledException)
                {
                    ShowErrorDialog(Resource.IDS_ERR_LAUNCHAPP + " " + guiAppName, Resource.IDS_ERR_APPVNOTINSTALLED);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Background thread encountered an exception", ex: ex);
                    ShowErrorDialog(Resource.IDS_ERR_LAUNCHAPP + " " + guiAppName, string.Empty);
                }

                // Destroy the UI window in either case
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => _mainWindow.Close()));
            }
            finally
            {
                Logger.LogExit("BackGroundWorkerThread");
            }
        }

        private static void ShowErrorDialog(string mainInstruction, string message)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => _mainWindow.Hide()));
            NativeMethods.ShowErrorDialog(Resource.IDS_NAME_PRODUCT, mainInstruction, message);
        }

        /// <summary>
        /// The application initializer. This is responsible for taking parameters passed and setting user
        /// session state.
        /// </summary>
        /// <param name="worker">The background worker which runs code asynchronously</param>
        /// <param name="launchingDetails"></param>
        private static void Initialize(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("Initialize");
            try
            {
                Logger.LogMessage("Identifying the Installation Root/App-V Cache of this client");

                // If the application came from a publishing server not synced yet on the client, this
                // is where the sync-AppVPublishingServer will be kicked off
                if (!launchingDetails.SyncCompleted && string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.Identifier))
                {
                    Logger.LogMessage("Starting sync");
                    SyncPublishingServer(worker, launchingDetails);
                    SetVersionIDForPackage(launchingDetails);

                    // Arguments already supplied by the caller are kept, and the configuration is
                    // only read when none were given.
                    if (string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters))
                    {
                        launchingDetails.ApplicationWrapper.CmdLineParameters = GetCmdLineArgs(launchingDetails);
                    }

                    launchingDetails.SyncCompleted = true;
                }
                Logger.LogMessage("Constructing the Full Executable Path");
                GenerateExecutablePath(launchingDetails);

                Logger.LogMessage("Finding Working Directory");
                GetWorkingDirectory(launchingDetails);
            }
            finally
            {
                Logger.LogExit("Initialize");
            }
        }

        /// <summary>
        /// Starts the AppLaunch by parsing arguments and if required sunning Sync-AppvPublishingServer
        /// </summary>
        /// <param name="worker">The background worker which runs code asynchronously</param>
        /// <param name="launchingDetails">OBJECT containing the launch information</param>
        private static void Start(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("Start");
            try
            {
            IReadOnlyList<string> args = launchingDetails.CmdLineParameters;

            if (worker.CancellationPending)
            {
                Logger.LogMessage("Background thread cancelled from UI");
                return;
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "passed value is {0}", _mIsNoHash));

            string[] arrCmdLine;

            // arg[0] identifies the launch type
            // /NOHASH means multi tenant mode, anything else is single tenant mode        
            if (args[0].Equals("/NOHASH", StringComparison.OrdinalIgnoreCase))
            {
                _mIsNoHash = true;
                arrCmdLine = ConvertToArrayCmdLineNOHASH(launchingDetails, args.ToArray());
            }
            else if (launchingDetails.ApplicationWrapper.InIsolationGroup)
            {
                // Single Admin launch - start the UI action
                // Cmdline arguments NOT included

                // Do not use the cmdLineArgs for Isolation Group Determination  (may include plugins and shell)
                Logger.LogMessage("Processing an application identified to be in an isolation group.");

                // Isolation groups are published first so that ConvertToArrayCmdLineASD then reads
                // the details for the application itself.
                ConvertToArrayCmdLineISD(worker, launchingDetails);

                arrCmdLine = ConvertToArrayCmdLineASD(worker, launchingDetails);
            }
            else if (!string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.Identifier))
            {
                arrCmdLine = ConvertToArrayCmdLineASD(worker, launchingDetails);
            }
            else
            {
                // We are here because we are launching in DualAdmin mode
                _mIsNoHash = false;
                if (args.Count > 1)
                {
                    // All arguments after the first are joined and wrapped in one pair of quotes.
                    // For example, ["x","a","b"] gives "\"a b\"".
                    string quotedParameters = "\"";
                    for (int i = 1; i < args.Count; i++)
                    {
                        quotedParameters += args[i] + " ";
                    }

                    // Remove the extra spaces at the end of the line.
                    quotedParameters = quotedParameters.Substring(0, quotedParameters.Length - 1);
                    quotedParameters += "\"";

                    launchingDetails.ApplicationWrapper.CmdLineParameters = quotedParameters;
                }

                arrCmdLine = ConvertToArrayCmdLine(worker, launchingDetails, args[0]);
            }

            if (launchingDetails.LaunchingMode == LaunchingMode.SingleAdmin)
            {
                // A single-admin launch registers the package from the ';'-joined start details
                // before waiting for it to be published.
                AppVService.AddClientPackageFromUser(string.Join(";", arrCmdLine));
                launchingDetails.SyncCompleted = TryEnsurePublishPackage(worker, launchingDetails.ApplicationWrapper.SingleAdminApplication);
            }

            // Application mappings and arguments are only resolved once the package is known to be
            // present.
            if (launchingDetails.SyncCompleted)
            {
                GetApplicationIdMappings(launchingDetails);

                // if command line args wasn't provided by pub server and sync was sucessful,
                // read command line args from DeploymentConfig / Manifest file 
                launchingDetails.ApplicationWrapper.CmdLineParameters = string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters) ? GetCmdLineArgs(launchingDetails) : launchingDetails.ApplicationWrapper.CmdLineParameters;
            }

            if (launchingDetails.ApplicationWrapper.IsInTarget)
            {
                launchingDetails.ApplicationWrapper.RelativeExecutablePath = ConvertToWindowsPath(launchingDetails.ApplicationWrapper.ApplicationId, launchingDetails.ApplicationWrapper.IsInTarget);
            }
            }
            finally
            {
                Logger.LogExit("Start");
            }
        }

        /// <summary>
        /// Syncs with the AppV publishing server
        /// </summary>
        /// <param name="worker">The background worker which runs code asynchronously</param>
        private static void SyncPublishingServer(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("SyncPublishingServer");
            try
            {
            if (!worker.CancellationPending)
            {
                var commandBuilder = new StringBuilder();

                commandBuilder.Append("Sync-AppVPublishingServer");
                commandBuilder.Append(" -URL ");
                commandBuilder.Append(QuotePowerShellLiteral(launchingDetails.PublishingServerAddress));

                // Add some SP2 specific UI switches to suppress the SyncAppv UI
                if (_mIsAppVClientAboveSp1)
                {
                    Logger.LogMessage("Adding SP2 specific UI switch to disable App-V Sync UI");
                    commandBuilder.Append(" -HidePublishingRefreshUI");
                }

                string strSyncCmdLine = commandBuilder.ToString();

                Collection<PSObject> results = null;
                try
                {
                    Logger.LogMessage("Executing Sync-AppVPublishingServer");
                    results = RunScript(strSyncCmdLine);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("Exception Caught while calling RunScript-Sync");
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "ex.Message-{0} ex.TARGETSITE-{1}", ex.Message, ex.TargetSite));
                    Logger.LogError("Exception on Sync-AppVPublishing server for publishing server " + launchingDetails.PublishingServerAddress, ex: ex);
                    throw;
                }

                if (results != null)
                {
                    Logger.LogMessage("Sync Operation returned PS Object collection");
                }
                else
                {
                    Logger.LogMessage("Sync Operation returned NULL Object collection");
                }
            }
            else
            {
                Logger.LogMessage("Cancelled in UI");
            }
            }
            finally
            {
                Logger.LogExit("SyncPublishingServer");
            }
        }


        /// <summary>
        /// Ensure publish a package for a user specified app lib file or shortcut that could not be resolved
        /// </summary>
        /// <param name="worker">Background thread</param>
        /// <param name="appVApplication">The AppVApplication to publish to the client</param>
        /// <returns></returns>
        private static bool TryEnsurePublishPackage(BackgroundWorker worker, AppVApplication appVApplication)
        {
            Logger.LogMessage("Entred Method");

            try
            {
                if (worker.CancellationPending)
                {
                    Logger.LogMessage("Cancelled in UI");
                    return false;
                }

                bool inUse;
                bool inUseByCurrentUser;
                bool isPublishedToUser;

                // Sequence the waiting for global n-tier server sync here
                if (TryWaitForPackageAdd(worker, appVApplication, out inUse, out inUseByCurrentUser, out isPublishedToUser))
                {
                    // If a package is in use by the current user, there is no point in re-publishing it.
                    if (inUseByCurrentUser)
                    {
                        Logger.LogMessage("Application is in use, not attempting to publish.");
                        return true;
                    }

                    string userConfigFile =
                        DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(
                            appVApplication,
                            DynamicConfigurationFileType.UserConfiguration);
                    FileInfo userConfigurationFile = null;

                    if (!string.IsNullOrEmpty(userConfigFile) && File.Exists(userConfigFile))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found custom user config for launchingApp \"{0}\"", appVApplication.SourcePath));
                        userConfigurationFile = new FileInfo(userConfigFile);
                    }

                    // If a package is already published to this user, un-publish it first when its user configuration needs updating.
                    if (isPublishedToUser)
                    {
                        // This path points at the user's own catalog copy of the dynamic
                        // configuration for this exact package and version. It is compared with
                        // the custom user config to decide whether a republish is needed.
                        string mmsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\AppV\\Client\\Catalog\\Packages\\{" + appVApplication.PackageGuid + "}\\{" + appVApplication.VersionGuid + "}\\DynamicConfiguration.xml";
                        // If the config does not need updating, the existing publication is kept
                        // and the call returns success without unpublishing.
                        if (!DynamicConfigurationFileHelper.ConfigNeedsUpdating(new FileInfo(mmsPath), userConfigurationFile))
                        {
                            // IG user config that is already written by MMS does not need to be updated.
                            return true;
                        }

                        // If the unpublish fails, the method keeps the current publication and
                        // still returns success. It does not publish over it.
                        if (!TryExecuteUnpubishScript(appVApplication))
                        {
                            return true;
                        }
                    }

                    // Every app should be added to the local package store, even if the IG does not have a custom user configuration supplied.
                    if (userConfigurationFile != null)
                    {
                        // Publish with the user config file, if it was provided
                        return TryExecutePublishScript(appVApplication, userConfigurationFile.FullName);
                    }

                    // Publish without the user config file
                    return TryExecutePublishScript(appVApplication);
                }

                return false;
            }
            finally
            {
                Logger.LogMessage("Exit Method");
            }
        }

        /// <summary>
        ///  Publishing a package does not wait for it to be added. This method tries to wait for such a package to be added.
        /// </summary>
        private static bool TryWaitForPackageAdd(BackgroundWorker worker, AppVApplication appVApplication, out bool inUse, out bool inUseByCurrentUser, out bool isPublishedToUser)
        {
            inUse = false;
            inUseByCurrentUser = false;
            isPublishedToUser = false;

            string getClientPackageScript = string.Format(CultureInfo.CurrentCulture, "Get-AppvClientPackage -all -PackageId {0} -VersionId {1}", QuotePowerShellLiteral(appVApplication.PackageGuid), QuotePowerShellLiteral(appVApplication.VersionGuid));

            Collection<PSObject> results = new Collection<PSObject>();

            // There are four attempts, with sleeps of 1, 2, 3 and 4 seconds between them, so the
            // method waits at most about 10 seconds. A cancel stops the waiting early, and the
            // method then returns false.
            for (int i = 1; i < 5; i++)
            {
                try
                {
                    // Get-AppvClientPackage <PackageGUID> <VersionGuid>
                    results = RunScript(getClientPackageScript);

                    // An empty result means the package has not been added yet, so the loop
                    // retries. A script error is not retried and returns false at once.
                    if (results.Count > 0)
                    {
                        // The properties are compared as text, so any value other than "True" (in
                        // any case) counts as false.
                        inUse = results[0].Properties["InUse"].Value.ToString().Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
                        inUseByCurrentUser = results[0].Properties["InUseByCurrentUser"].Value.ToString().Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
                        isPublishedToUser = results[0].Properties["IsPublishedToUser"].Value.ToString().Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);

                        return true;
                    }
                }
                catch (PowerShellExecutionFailedException)
                {
                    // If an exception is thrown trying to query the package, log it properly.
                    var metadata = new Dictionary<string, object>
                                       {
                                           {"PackageGuid", appVApplication.PackageGuid},
                                           {"VersionGuid", appVApplication.VersionGuid},
                                           {"ApplicationName", appVApplication.ApplicationName},
                                           {"SourcePath", appVApplication.SourcePath}
                                       };
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Get-AppvClientPackage script failed for App-V Package: '{0}'", appVApplication.SourcePath), true, metadata);
                    return false;
                }

                var delay = 1000 * i;
                if (worker.CancellationPending)
                {
                    break;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package has not been added yet. Waiting {0} second(s) before retrying", i));
                Thread.Sleep(delay);
            }

            // Do not wait forever
            var failureData = new Dictionary<string, object>
                                  {
                                      {"PackageGuid", appVApplication.PackageGuid},
                                      {"VersionGuid", appVApplication.VersionGuid},
                                      {"ApplicationName", appVApplication.ApplicationName},
                                      {"SourcePath", appVApplication.SourcePath}
                                  };

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package has not been added to the client machine in a timely fashion."), true, failureData);
            return false;
        }

        /// <summary>
        /// Publish an app V package as global.
        /// </summary>
        /// <param name="appVApplication">App V Package that needs to be staged/published</param>
        /// <returns>True if the script completes successfully</returns>
        private static bool TryExecutePublishScript(AppVApplication appVApplication)
        {
            return TryExecutePublishScript(appVApplication, null);
        }

        /// <summary>
        /// Publish an app V package as global.
        /// </summary>
        /// <param name="appVApplication">App V Package that needs to be staged/published</param>
        /// <param name="userConfigurationFile">The user configuration file for the app package</param>
        /// <returns>True if the script completes successfully.</returns>
        private static bool TryExecutePublishScript(AppVApplication appVApplication, string userConfigurationFile)
        {
            string globalPublishScript = string.Format(CultureInfo.InvariantCulture, "Publish-AppvClientPackage -PackageId {0} -VersionId {1}", QuotePowerShellLiteral(appVApplication.PackageGuid), QuotePowerShellLiteral(appVApplication.VersionGuid));

            if (string.IsNullOrEmpty(userConfigurationFile))
            {
                Logger.LogMessage("Publishing package without user config file.");
            }
            else
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing package with user config file \"{0}\".", userConfigurationFile));
                // The user config path is quoted like every other value, so spaces and quotes in
                // the path stay part of the argument.
                globalPublishScript = string.Format(CultureInfo.InvariantCulture, "{0} -DynamicUserConfigurationPath {1}", globalPublishScript, QuotePowerShellLiteral(userConfigurationFile));
            }

            try
            {
                // Publishing is only reported as success when the cmdlet returns at least one
                // object. An empty result is treated as failure.
                if (RunScript(globalPublishScript).Count == 0)
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing attempt yielded no results. App-V Package: '{0}'", appVApplication.SourcePath));
                    return false;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully published App-V Package: '{0}'", appVApplication.SourcePath));
                return true;
            }
            catch (PowerShellExecutionFailedException)
            {
                // If an exception is thrown trying to publish the package, log it properly.
                var metadata = new Dictionary<string, object>
                                   {
                                       {"PackageGuid", appVApplication.PackageGuid},
                                       {"VersionGuid", appVApplication.VersionGuid},
                                       {"ApplicationName", appVApplication.ApplicationName},
                                       {"SourcePath", appVApplication.SourcePath}
                                   };
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing script failed for App-V Package: '{0}'", appVApplication.SourcePath), true, metadata);
            }

            return false;
        }

        private static bool TryExecuteUnpubishScript(AppVApplication appVApplication)
        {
            // Orphaned helper processes are closed before unpublishing so that App-V can remove
            // the package's dynamic content.
            KillOrphanedRunningVirtualProcesses(appVApplication);
            string globalUnPublishScript = string.Format(CultureInfo.InvariantCulture, "Unpublish-AppvClientPackage -PackageId {0} -VersionId {1}", QuotePowerShellLiteral(appVApplication.PackageGuid), QuotePowerShellLiteral(appVApplication.VersionGuid));

            try
            {
                // An unpublish that returns nothing still counts as success.
                if (RunScript(globalUnPublishScript).Count == 0)
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unpublishing attempt yielded no results. App-V Package: '{0}'", appVApplication.SourcePath));
                    return true;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully unpublished App-V Package: '{0}'", appVApplication.SourcePath));
                return true;
            }
            catch (PowerShellExecutionFailedException ex)
            {
                // If an exception is thrown trying to UnPublish the package, log it properly.
                var metadata = new Dictionary<string, object>
                                   {
                                       {"PackageGuid", appVApplication.PackageGuid},
                                       {"VersionGuid", appVApplication.VersionGuid},
                                       {"ApplicationName", appVApplication.ApplicationName},
                                       {"SourcePath", appVApplication.SourcePath}
                                   };
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unpublishing script failed for App-V Package: '{0}'", appVApplication.SourcePath), true, metadata);
                // Errors saying the package is not published to this target count as success,
                // because the desired end state already holds. The IndexOutOfRange checks require
                // the text to appear after the first character of the message.
                if ((ex.Message.IndexOf("package is not published to the target of the operation.", StringComparison.OrdinalIgnoreCase) > 0) || (ex.Message.IndexOf("0200000509", StringComparison.OrdinalIgnoreCase) > 0))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets the version ID for the package, usually pretty important during shortcut sync
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void SetVersionIDForPackage(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("SetVersionIDForPackage");
            try
            {
            #region power shell script
            string strPackageInfo = "Get-AppVClientPackage";
            strPackageInfo = strPackageInfo + " -PackageID ";

            strPackageInfo = strPackageInfo + QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.PackageGuid);

            #endregion

            Collection<PSObject> results;
            try
            {
                results = RunScript(strPackageInfo);
            }
            catch (Exception ex)
            {
                Logger.LogMessage("Exception Caught while calling RunScript-GetAppVClientPackage");
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Exception Caught while calling RunScript-GetAppVClientPackage. Package ID {0} /n Error : {1}", launchingDetails.ApplicationWrapper.PackageGuid, ex.StackTrace), true);
                throw;
            }

            if (results.Count > 0)
            {
                // The first package returned supplies the version. The cast assumes that VersionId
                // is a Guid.
                var versionGuid = (Guid)results[0].Properties["VersionId"].Value;
                launchingDetails.ApplicationWrapper.VersionGuid = versionGuid.ToString();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The VersionID is : {0}", launchingDetails.ApplicationWrapper.VersionGuid));
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package count is : {0}", results.Count));
            }
            else
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No packages found during GetAppVClient Packages script execution. Package GuId : {0}", launchingDetails.ApplicationWrapper.PackageGuid), true);
                // Finding no package after a sync is reported as a sync failure, which the UI
                // shows with its own message.
                throw new SyncFailedException("No packages.Maybe AppV Server Sync failed?");
            }
            }
            finally
            {
                Logger.LogExit("SetVersionIDForPackage");
            }
        }

        /// <summary>
        /// Creates the windows executable path from the virtual path
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void GenerateExecutablePath(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("GenerateExecutablePath");
            try
            {
                if (launchingDetails.IsShortcut)
                {
                    launchingDetails.ApplicationWrapper.FullExecutablePath = ConvertToWindowsPath(launchingDetails.Shortcut.File, false);
                }
                else if (launchingDetails.ApplicationWrapper.IsInTarget)
                {
                    launchingDetails.ApplicationWrapper.FullExecutablePath = CreateRelativePath(launchingDetails);
                }
                else
                {
                    launchingDetails.ApplicationWrapper.FullExecutablePath = ConvertToWindowsPath(launchingDetails.ApplicationWrapper.ApplicationId,
                                                                                 launchingDetails.ApplicationWrapper.IsInTarget);

                    _mIsNetworkPath = (launchingDetails.ApplicationWrapper.FullExecutablePath.StartsWith("\\\\", StringComparison.CurrentCulture));

                    // If the path outside the package does not exist locally, the in-target layout
                    // is tried as a fallback. Network paths skip this check.
                    if (!(File.Exists(launchingDetails.ApplicationWrapper.FullExecutablePath)) && !_mIsNetworkPath)
                    {
                        // If the application does not launch the application in the bubble, change the intarget
                        // to true and try to build the path.
                        Logger.LogMessage("Cannot find the application (InTarget=false). Trying InTarget=true ...");

                        launchingDetails.ApplicationWrapper.RelativeExecutablePath = ConvertToWindowsPath(launchingDetails.ApplicationWrapper.ApplicationId, true);
                        launchingDetails.ApplicationWrapper.FullExecutablePath = CreateRelativePath(launchingDetails);

                        if (!(File.Exists(launchingDetails.ApplicationWrapper.FullExecutablePath)))
                        {
                            Logger.LogMessage("Cannot find the application (InTarget=True). Failing to launch...");
                        }
                    }
                }
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Executable path for AppV application is : {0}", launchingDetails.ApplicationWrapper.FullExecutablePath));
            }
            catch (NullReferenceException nullRefException)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "NullReferenceException caught while building the full executable path : {0} /n, Package Guid {1}", nullRefException.Message, launchingDetails.ApplicationWrapper.PackageGuid), true);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Exception caught while building the full executable path : {0} /n, Package Guid {1}", ex.Message, launchingDetails.ApplicationWrapper.PackageGuid), true);
                throw;
            }
            finally
            {
                Logger.LogExit("GenerateExecutablePath");
            }
        }

        /// <summary>
        /// Create the relative of an application from the packageGUID and version ID
        /// </summary>
        /// <param name="launchingDetails"></param>
        /// <returns></returns>
        private static string CreateRelativePath(LaunchingDetails launchingDetails)
        {
            // The result is InstallRoot\package\version\relative path, with the guids written
            // without braces.
            var returnValue = new StringBuilder();

            returnValue.Append(launchingDetails.ApplicationWrapper.InstallRoot);
            returnValue.Append("\\");
            returnValue.Append(launchingDetails.ApplicationWrapper.PackageGuid);
            returnValue.Append("\\");
            returnValue.Append(launchingDetails.ApplicationWrapper.VersionGuid);
            returnValue.Append("\\");
            returnValue.Append(launchingDetails.ApplicationWrapper.RelativeExecutablePath);

            return returnValue.ToString();
        }

        /// <summary>
        /// Launches an application 
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="launchingDetails">OBJECT containing the launch information</param>
        private static void LaunchApplication(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("LaunchApplication");
            try
            {
            if (!worker.CancellationPending)
            {
                Process p = null;
                try
                {
                    var metadata = new Dictionary<string, object>
                                       {
                                           {"FullExecutablePath", launchingDetails.ApplicationWrapper.FullExecutablePath}, 
                                           {"CmdLineParameters", launchingDetails.ApplicationWrapper.CmdLineParameters}, 
                                           {"PackageGuid", launchingDetails.ApplicationWrapper.PackageGuid}
                                       };

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Launching App Path:'{0}', cmd line:{1}", launchingDetails.ApplicationWrapper.FullExecutablePath, launchingDetails.ApplicationWrapper.CmdLineParameters), true, metadata);
                    
                    // for safety reasons, if no working directory / bad working directory - we will start the app in the user/all users rather than location of the VirtAppLauncher (i.e. 32 bit c:\windows\syswow64)
                    if (string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.WorkingDirectory) || !Directory.Exists(launchingDetails.ApplicationWrapper.WorkingDirectory))
                    {
                        launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
                    }
                    else
                    {
                        // Going through DirectoryInfo turns the directory into an absolute path.
                        launchingDetails.ApplicationWrapper.WorkingDirectory = new DirectoryInfo(launchingDetails.ApplicationWrapper.WorkingDirectory).FullName;
                    }

                    // Shortcuts start through Start-Process. Everything else starts inside the
                    // package through Start-AppvVirtualProcess.
                    if (launchingDetails.IsShortcut)
                    {
                        LaunchWithStartProcess(launchingDetails);
                    }
                    else
                    {
                        LaunchWithStartAppVVirtualProcess(launchingDetails);
                    }
                }
                catch (Exception ex)
                {
                    var failureData = new Dictionary<string, object>
                                {
                                    {"FullExecutablePath", launchingDetails.ApplicationWrapper.FullExecutablePath}, 
                                    {"CmdLineParameters", launchingDetails.ApplicationWrapper.CmdLineParameters}, 
                                    {"PackageGuid", launchingDetails.ApplicationWrapper.PackageGuid}
                                };

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Exception caught while calling startAppvVirtualProcessScript. {0} , Target site {1}", ex.Message, ex.TargetSite), true, failureData);
                    throw;
                }
                // Cancel if needed
                if (worker.CancellationPending)
                {
                    Logger.LogMessage("Cancelling app launch");
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception)
                    { }
                }
            }
            else
            {
                Logger.LogMessage("Canceled in UI");
            }
            }
            finally
            {
                Logger.LogExit("LaunchApplication");
            }
        }

        /// <summary>
        /// Lauches an application using the Start-Process cmdblet 
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void LaunchWithStartProcess(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("LaunchWithStartProcess");
            try
            {
            #region Power Shell

            string launchScriptString = string.Format(CultureInfo.InvariantCulture, "Start-Process -FilePath {0}", QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.FullExecutablePath));

            if (!string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters))
            {
                launchScriptString += string.Format(CultureInfo.InvariantCulture, " -ArgumentList {0}", QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.CmdLineParameters));
            }

            #endregion

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Running Script: {0}", launchScriptString));

            foreach (PSObject result in RunScript(launchScriptString))
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "result of PowerShell call ({0}) was: {1}", launchScriptString, result));
            }
            }
            finally
            {
                Logger.LogExit("LaunchWithStartProcess");
            }
        }

        /// <summary>
        /// Lauches an application using the Start-AppVVirtualProcess cmdlet
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void LaunchWithStartAppVVirtualProcess(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("LaunchWithStartAppVVirtualProcess");
            try
            {
            #region power shell

            // "Start-AppvVirtualProcess -FilePath 'c:\app\bin\tool.exe' -ArgumentList 'abc123.xml c:\temp\fullpath.txt' -AppVClientObject (Get-AppvClientPackage -all -PackageId <ID> -versionId <vID>) -WorkingDirectory 'c:\app'"
            string startAppvVirtualProcessScriptString = string.Format(CultureInfo.InvariantCulture, "Start-AppvVirtualProcess -FilePath {0} -AppvClientObject (Get-AppvClientPackage -all -PackageId {1} -VersionId {2})", QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.FullExecutablePath), QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.PackageGuid), QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.VersionGuid));

            if (!string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters))
            {
                startAppvVirtualProcessScriptString += string.Format(CultureInfo.InvariantCulture, " -ArgumentList {0}", QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.CmdLineParameters));
            }

            if (!string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.WorkingDirectory))
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Setting WorkingDirectory to {0}", launchingDetails.ApplicationWrapper.WorkingDirectory));
                startAppvVirtualProcessScriptString += string.Format(CultureInfo.InvariantCulture, " -WorkingDirectory {0}", QuotePowerShellLiteral(launchingDetails.ApplicationWrapper.WorkingDirectory));
            }

            #endregion

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Running Script: {0}", startAppvVirtualProcessScriptString));

            // At this point we cannot get directly the process information for the App-V App running,
            // so we have to leave the process running once finished and get to close it when the VDARedirector kills the bubble.
            foreach (PSObject result in RunScript(startAppvVirtualProcessScriptString))
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "result of PowerShell call ({0}) was: {1}", startAppvVirtualProcessScriptString, result));
            }
            }
            finally
            {
                Logger.LogExit("LaunchWithStartAppVVirtualProcess");
            }
        }

        /// <summary>
        /// Attempts to appropriately kill processes belonging to this package.
        /// This will allow AppV to properly unpublish the dynamic content (i.e shortcuts).
        /// </summary>
        private static void KillOrphanedRunningVirtualProcesses(AppVApplication appVApplication)
        {
            Logger.LogEntry("KillOrphanedRunningVirtualProcesses");
            try
            {
            int sessionID = Process.GetCurrentProcess().SessionId;
            string userSid = null;
            NativeMethods.ExGetProcessInfoByProcessId(Process.GetCurrentProcess().Id, out userSid);

            // Only virtual processes in the current session, owned by the current user's SID, and
            // belonging to this package's id qualify. The package version is not compared.
            var results =
                (from p in SingleAdminHelper.VirtualProcesses
                where (Process.GetProcessById(p.ProcessId.Value).SessionId == sessionID &&
                    string.Compare(userSid, p.UserSid, true, CultureInfo.CurrentCulture) == 0 &&
                    p.PackageId.CompareTo(new Guid(appVApplication.PackageGuid)) == 0)
                select Process.GetProcessById(p.ProcessId.Value)).ToList();

            // Certain process names are synonymous with "AppV package is in use"
            string[] problemProcessNames = { "VDARedirector", "rundll32" }; // ProcessName has no ".exe"

            // broken out like this to simplify use of LINQ syntax here ^^^^
            var terminateableProcesses = from p in results
                                         where problemProcessNames.Any(
                                                 n => p.ProcessName.Equals(
                                                     n, StringComparison.OrdinalIgnoreCase))
                                         select p;

            var unTerminateableProcesses = results.Except(terminateableProcesses);

            // First see if there are any other virtual processes launched within this users session, for this package (version id unknown).
            // They should be left alone so that they are not prematurely terminated.
            if (unTerminateableProcesses.Any())
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The user session still has the following vitual processes open...\n{0}No orphaned processes will be terminated.", string.Join(",\n", (from p in unTerminateableProcesses select p.ProcessName).ToArray())));
                
                return;
            }

            // This user did not have any virtual processes of the target package open
            if (!terminateableProcesses.Any())
            {
                Logger.LogMessage("No orphaned virtual processes were detected that needed to shut down.");
                return;
            }

            // Kill off the orphaned processes
            foreach (var p in terminateableProcesses)
            {
                try
                {
                    Logger.LogMessage(string.Format(
                        CultureInfo.InvariantCulture,
                        "The orphaned virtual processes '{0}' is being terminated.",
                        p.ProcessName));
                    p.Kill();
                }
                catch (ArgumentException)
                {
                    /* The process specified by the processId parameter is not running. The identifier might be expired. */
                    Logger.LogMessage("The process specified by the processId parameter is not running. The identifier might be expired");
                }
                catch (InvalidOperationException)
                {
                    /* The process was not started by this object. */
                    Logger.LogMessage("The process was not started by this object");
                }
            }
            }
            finally
            {
                Logger.LogExit("KillOrphanedRunningVirtualProcesses");
            }
        }



        /// <summary>
        /// Executes the specified power shell cmdlet/script using local system account
        /// </summary>
        /// <param name="powershellScript">Script to be executed</param>
        /// <returns>Output of the commandlet</returns>
        /// <exception cref="PowerShellExecutionFailedException"> Powershell threw some exception while executing the cmdlet or the command execution completed with error(s)</exception> 
        private static Collection<PSObject> RunScript(string powershellScript)
        {
            Logger.LogEntry("RunScript");
            try
            {
            var powershell = PowerShell.Create();

            powershell.Runspace.SessionStateProxy.SetVariable("PSModuleAutoLoadingPreference", "None");

            powershell.Commands.AddCommand("Import-Module").AddParameter("Name", "AppVClient");
            powershell.Streams.ClearStreams();

            powershell.AddScript(powershellScript);
            Collection<PSObject> results = null;
            try
            {
                results = powershell.Invoke();
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception caught while invoking PowerShell Object", ex: ex);
                throw new PowerShellExecutionFailedException(string.Format(CultureInfo.InvariantCulture, "Errors encountered while executing PowerShell cmdlet:{0}", powershellScript), ex);
            }

            // This code is only useful during a debugging session (when a console is hooked up)
            if (results == null)
            {
                System.Console.WriteLine("Powershell script returned NULL result");
            }

            // Any record in the error stream turns the whole call into a
            // PowerShellExecutionFailedException, even when the script also produced output.
            // Callers that catch this exception therefore also see non-terminating cmdlet errors
            // as failures.
            if (powershell.Streams.Error.Count > 0)
            {
                var errorBuilder = new StringBuilder();
                // All error records are combined into one message for the log and the exception.
                foreach (var error in powershell.Streams.Error)
                {
                    errorBuilder.AppendLine(error.ToString());
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Error when executing PowerShell cmdlet : " + errorBuilder.ToString()), true);

                // Bubble this one up to the caller
                throw new PowerShellExecutionFailedException(string.Format(CultureInfo.InvariantCulture, "Errors encountered while executing PowerShell cmdlet:{0}/nErrors:{1}", powershellScript, errorBuilder.ToString()));
            }

            return results;
            }
            finally
            {
                Logger.LogExit("RunScript");
            }
        }

        /// <summary>
        /// Quotes a value as a PowerShell single-quoted string literal
        /// </summary>
        /// <param name="value">The value to quote</param>
        /// <returns>The quoted literal</returns>
        private static string QuotePowerShellLiteral(string value)
        {
            // Every value spliced into a script goes through here, so a path or id can never break
            // out of its argument. A null becomes the empty literal ''. Single quotes inside are
            // escaped by PowerShell's own rules, so O'Neil becomes 'O''Neil'.
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        /// <summary>
        /// Reads the AppV publishing servers policy from the registry and returns the values as a string array
        /// </summary>
        /// <returns>string array containing the publishing server info</returns>
        private static string[] ReadAppVPublishingServersFromPolicy()
        {
            string[] publishingServers = null;
            try
            {
                // Read from registry and return
                publishingServers = (string[])Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\AppV", "AppVServers", null);
                for (int i = 0; i < (publishingServers.Length); i++)
                {
                    publishingServers[i] = publishingServers[i].Split(';')[1];
                }
            }
            catch (SecurityException ex)
            {
                Logger.LogError("The user does not have the permissions required to read from the registry key", ex: ex);
                throw new ParameterParsingException("The user does not have the permissions required to read from the registry key.", ex);
            }
            catch (IOException ex)
            {
                Logger.LogError("The RegistryKey that contains the specified value has been marked for deletion",ex: ex);
                throw new ParameterParsingException("The RegistryKey that contains the specified value has been marked for deletion.", ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.LogError("Invalid AppV policy entry",ex: ex);
                throw new ParameterParsingException("Invalid AppV policy entry.", ex);
            }
            catch (ArgumentException ex)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "{0} does not begin with a valid registry root", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\AppV"), ex: ex);
                throw new ParameterParsingException(string.Format(CultureInfo.CurrentCulture, "{0} does not begin with a valid registry root", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\AppV"), ex);
            }
            return publishingServers;
        }

        /// <summary>
        /// Reads the Application policy from the registry and returns the values as a string array
        /// </summary>
        /// <param name="policySubkey">The Registry Subkey under the OBROTRO root registry key from where to access the policy.</param>
        /// <param name="policy">The registry value from which the policies to be accessed.</param>
        /// <param name="policyElementSeparator">The separator between the registry elements.</param>
        /// <param name="identifier">Identifier of the policy for which elements are to be returned.</param>
        /// <returns>string array containing the details as per the supplied identifier or null if it does dont exist.</returns>
       public static string[] ReadAppVLibraryFromPolicy(string policySubkey, string policy,
            string policyElementSeparator, string identifier)
        {
            string[] policyElements = null;
            try
            {
                // Reading the list of policies.
                string[] policies = (string[])Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\" + policySubkey, policy, null);
                // The first entry whose first field starts with the identifier, compared without
                // regard to case, wins. The method returns null when no entry matches.
                foreach (string eachPolicy in policies)
                {
                    // Split the policy into its elements.
                    string [] tempPolicyList = eachPolicy.Split(new string[] { policyElementSeparator }, StringSplitOptions.None);

                    if (tempPolicyList.Length == 0)
                        continue;

                    // Checking if the policy elements are those required 
                    if (tempPolicyList[0].StartsWith(identifier, true, CultureInfo.CurrentCulture))
                    {
                        policyElements = tempPolicyList;
                        break;
                    }

                }
            }
            catch (SecurityException ex)
            {
            Logger.LogError("The user does not have the permissions required to read from the registry key", ex: ex);
                throw new ParameterParsingException("The user does not have the permissions required to read from the registry key.", ex);
            }
            catch (IOException ex)
            {
                Logger.LogError("The RegistryKey that contains the specified value has been marked for deletion", ex: ex);
                throw new ParameterParsingException("The RegistryKey that contains the specified value has been marked for deletion.", ex);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Logger.LogError("Invalid AppV policy entry", ex: ex);
                throw new ParameterParsingException("Invalid AppV policy entry.", ex);
            }
            catch (ArgumentException ex)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "{0} does not begin with a valid registry root", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\" + policySubkey), ex: ex);
                throw new ParameterParsingException(string.Format(CultureInfo.CurrentCulture, "{0} does not begin with a valid registry root", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Obrotro\\" + policySubkey), ex);
            }
            return policyElements;
        }


        /// <summary>
        /// This method is used when the arguments are provided in the Dual Admin mode (for Sequenced appv applications)
        /// Receives the hashed package GUID, Version GUID, Application name, Publishing server, InTarget flag.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="launchingDetails"></param>
        /// <param name="cmdLine"></param>
        /// <returns></returns>
        private static string[] ConvertToArrayCmdLine(BackgroundWorker worker, LaunchingDetails launchingDetails, string cmdLine)
        {
            Logger.LogEntry("ConvertToArrayCmdLine");
            try
            {
            List<string> retArray = null;
            if (worker.CancellationPending)
            {
                Logger.LogMessage("Backgrund operation cancelled in UI");
                return retArray.ToArray();
            }

            try
            {
                retArray = new List<string>();
                // strHash contains the matched values of the hashed parameters.
                // strHashParam contains the hashed parameters of the current request.
                string[] strHash = new String[2];
                string[][] strHashItem = new String[2][];

                string[] scriptHashIdentifiers = new string[] { "AppId", "AppV Publishing Server" };

                // Multiples of 4 to make it compatible for multibaseencoding
                int hashLength = ((int)MHashType + 10);
                if ((hashLength % 4) != 0)
                {
                    hashLength += (4 - (hashLength % 4));
                }

                char[] delimiterChar = { '|' };

                string[] strHashParam = new String[2];
                string[] strNoHashArguments = null;

                // The command line is two fixed-width hashes placed back to back, followed by
                // "package|intarget|name". Everything after the first 2 * hashLength characters is
                // the plain, unhashed part.
                string strNoHash = cmdLine.Substring((hashLength * 2));

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unhashed Parameter : {0}", strNoHash));
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Hashed Parameter Count: {0}", (int)LauncherParamPosition.HashedParamCount));

                // Slot 0 holds the application id hash and slot 1 holds the publishing server
                // hash. This matches the order in scriptHashIdentifiers.
                strHashParam = new String[] { cmdLine.Substring(0, hashLength), cmdLine.Substring(hashLength, hashLength) };

                // There is no session ID when passing this way - it is always admin
                strNoHashArguments = strNoHash.Split(delimiterChar, 3);

                launchingDetails.ApplicationWrapper.PackageGuid = strNoHashArguments[0];
                // Only the exact text "1" means in-target. Any other value, including "true",
                // counts as false.
                launchingDetails.ApplicationWrapper.IsInTarget = (strNoHashArguments[1] == "1" ? true : false);
                launchingDetails.ApplicationWrapper.ApplicationName = strNoHashArguments[2];

                strHashItem[1] = ReadAppVPublishingServersFromPolicy();

                // The loop runs downwards so the server hash (i == 1) is resolved first. Resolving
                // it syncs the package, which fills the id/name map that the app id hash (i == 0)
                // is then matched against.
                for (int i = 1; i >= 0; i--)
                {
                    DateTime lTimeStart = DateTime.Now;
                    strHash[i] = null;
                    strHash[i] = HashCalculator.FindMatch(strHashParam[i], strHashItem[i], MHashType);
                    if (strHash[i] == null)
                    {
                        throw new HashMatchFailedException(
                            string.Format(CultureInfo.CurrentCulture,
                                          "Did not find any match for hashed {0}:",
                                          scriptHashIdentifiers[i]));
                    }

                    DateTime endTime = DateTime.Now;
                    var deltaTicks = endTime.Ticks - lTimeStart.Ticks;

                    var ts = new TimeSpan(deltaTicks);

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Time taken to find {0} match:", (LauncherParamPosition)i));
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "{0:N0} ticks", deltaTicks));
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "{0:N2} seconds", ts.TotalSeconds));

                    // enumerating over this array in reverse so that we parse the publishing server first
                    // so we can potentially exit early if we needed to.
                    if (i == 1)
                    {
                        // Once you know the publishing server to sync with, you can find out if
                        // the application is the latest by asking the AppV client, rather than doing a server sync first

                        launchingDetails.PublishingServerAddress = strHash[1];

                        // Assume we are up to date - and move on from there.
                        var assumedVersionId = launchingDetails.ApplicationWrapper.VersionGuid;
                        if (PowershellHelper.IsPublishedForUser(
                                launchingDetails.ApplicationWrapper.PackageGuid,
                                ref assumedVersionId, RunScript))
                        {
                            // It is knownt that the package is already published to this machine. We can confidently state that the above Get-AppvClientPackages will return 1
                            // so we can skip Sync-AppPublishingServer
                            launchingDetails.ApplicationWrapper.VersionGuid = assumedVersionId;
                            Logger.LogMessage("No sync required");
                        }
                        else
                        {
                            Logger.LogMessage("sync required");
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Triggering Sync-AppVPublishing server: {0}", launchingDetails.PublishingServerAddress));

                            // If we are doing dual admin, the packageID, versionID etc. needs to be determined after the sync
                            SyncPublishingServer(worker, launchingDetails);
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Completed Sync-ing AppV Publishing server: {0}", launchingDetails.PublishingServerAddress));
                        }

                        // Sync is marked complete on both branches, whether the server was synced
                        // or the package was already published. Initialize relies on this to skip
                        // a second sync.
                        launchingDetails.SyncCompleted = true;

                        if (launchingDetails.ApplicationWrapper.VersionGuid == null ||
                            launchingDetails.ApplicationWrapper.VersionGuid.Length == 0)
                        {
                            SetVersionIDForPackage(launchingDetails);
                        }

                        // ConvertToWindowsPath() uses a mapping of applications in the package 
                        // account for the case where we are paseed a ID to an app in the second sync
                        _appIdNamePair = launchingDetails.ApplicationIdsAndNames;
                        // These candidate app ids come from the package that was just synced or
                        // found published. The i == 0 pass can only match an app that exists in
                        // that package version.
                        strHashItem[0] = new string[_appIdNamePair.Count];

                        _appIdNamePair.Keys.CopyTo(strHashItem[0], 0);
                    }
                    else
                    {
                        //  this is always the app id 
                        launchingDetails.ApplicationWrapper.ApplicationId = strHash[0];

                        // Even though the command line is prepared in passing, we use a cache- based value if it has already been calculated. (Given we need it in two places - when we publish a IG on the fly)
                        if (string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters))
                        {
                            // Read the command line parameters from the deployment configuration or mainfest file (.xml)
                            launchingDetails.ApplicationWrapper.CmdLineParameters = GetCmdLineArgs(launchingDetails);
                        }
                    }
                }

                // parameters 1st thru 3rd already set above so we'll just insert the appID into the return var 
                retArray.Insert(0, strHash[0]);
                retArray.Add(strHash[1]);

                retArray.AddRange(strNoHashArguments);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Exception while parsing arguments: {0}", ex));
                throw;
            }

            return retArray.ToArray();
            }
            finally
            {
                Logger.LogExit("ConvertToArrayCmdLine");
            }
        }

        /// <summary>
        /// This method is used when the arguments are provided in the Single Admin mode (Sequenced App V app)
        /// Receives the Application Identifier and Package GUID.
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="launchingDetails"></param>
        /// <returns></returns>
        private static string[] ConvertToArrayCmdLineASD(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("ConvertToArrayCmdLineASD");
            try
            {
            string[] retArray = null;

            if (worker.CancellationPending)
            {
                Logger.LogMessage("Backgrund operation cancelled in UI");
                return retArray;
            }

            try
            {
                // This looks for a policy entry whose first field starts with the identifier.
                // Fields 2, 3 and 4 are the package guid, version guid and application name, so an
                // entry must have at least five fields.
                retArray = ReadAppVLibraryFromPolicy(ApplicationLibraryPolicySubkey, ApplicationLibraryPolicyValue, ApplicationLibraryPolicyElementSeparator, launchingDetails.ApplicationWrapper.Identifier);

                // Logging
                if (retArray != null)
                {
                    for (int i = 0; i < retArray.Length; i++)
                    {
                        var item = (AppLibraryParameterPosition)i;
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Value of {0} is {1}", item, retArray[i]));
                    }
                }

                launchingDetails.ApplicationWrapper.PackageGuid = retArray[2];
                launchingDetails.ApplicationWrapper.VersionGuid = retArray[3];
                launchingDetails.ApplicationWrapper.ApplicationName = retArray[4];
            }
            catch (Exception ex)
            {
                Logger.LogError("Exception while parsing arguments:", ex: ex);
                throw;
            }

            return retArray;
            }
            finally
            {
                Logger.LogExit("ConvertToArrayCmdLineASD");
            }
        }

        /// <summary>
        /// This method is used when the Identifier is an Isolation Group in Single Admin mode (Sequenced App V app)
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="launchingDetails"></param>
        /// <returns></returns>
        private static string[] ConvertToArrayCmdLineISD(BackgroundWorker worker, LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("ConvertToArrayCmdLineISD");
            try
            {
            string[] retArray = null;

            // Legacy Sync technically completed
            launchingDetails.SyncCompleted = true;

            if (worker.CancellationPending)
            {
                Logger.LogMessage("Backgrund operation cancelled in UI");
                return retArray;
            }

            try
            {
                // Because the 'VersionID GUID' in the policy could be stale, we need to allow for finding a package by 
                // 'newest' OR 'specified' versions every time.

                // Ensure we only ask for the VDA InstalledConnectionGroups once for this launching session.
                   if (ExistingConnectionGroupsOnVda == null)
                    {
                        ExistingConnectionGroupsOnVda = IsolationGroupHelper.GetExistingConnectionGroupsOnMachine();
                    }

                    // Optimisation - 
                   var membersOfConnectionGroups = (from grp in ExistingConnectionGroupsOnVda
                                                   where grp.RawPolicyString.Contains(launchingDetails.ApplicationWrapper.Identifier)
                                                   select grp).ToList();

                    // Versions that could not be disabled earlier are left out, so only the newest
                    // version of each group is published and enabled here.
                    var notPassedOver = from i in membersOfConnectionGroups
                                                 where !_previousConnectionGroupVersions.Contains(i)
                                                 select i;

                    // This gets the LATEST VersionID provided the sync works.
                    foreach (IsolationGroup isolationGroup in notPassedOver)
                    {
                        foreach (var package in isolationGroup.Packages)
                        {
                            retArray = package.ApplicationStartDetail.Split(';');

                            // An app in an Isolation group could be given only by its identifier.
                            // Expand it to the full application start details.
                            if (retArray.Length == 1)
                            {
                                if (string.IsNullOrEmpty(retArray[0]))
                                {
                                    continue;
                                }

                                // Imitate a REGULAR App-V 1-tenant launch
                                retArray = SingleAdminHelper.ExpandAppGuidToApplicationStartDetails(retArray[0]).Split(';');
                            }

                            var appVApplication = SingleAdminHelper.MakeAppVApplication(retArray);

                            // Fix for Pz.VirtAppLauncher launching 3 copies of Admin Console
                            // Set of Package IG to this applications.
                            if (retArray[0].Equals(launchingDetails.ApplicationWrapper.Identifier, StringComparison.CurrentCultureIgnoreCase))
                            {
                                launchingDetails.ApplicationWrapper.PackageGuid = appVApplication.PackageGuid;
                                launchingDetails.ApplicationWrapper.VersionGuid = appVApplication.VersionGuid;
                                launchingDetails.ApplicationWrapper.ApplicationName = appVApplication.ApplicationName;

                                //  if command line args wasn't provided by pub server,
                                // read command line args from DeploymentConfig / Manifest file 
                                GetApplicationIdMappings(launchingDetails);
                                launchingDetails.ApplicationWrapper.CmdLineParameters = string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.CmdLineParameters) ? GetCmdLineArgs(launchingDetails) : launchingDetails.ApplicationWrapper.CmdLineParameters;
                            }

                            var assumedVersionId = launchingDetails.ApplicationWrapper.VersionGuid;
                            if (PowershellHelper.IsPublishedForUser(
                                package.PackageGuid,
                                ref assumedVersionId, RunScript))
                            {
                                // It is knownt that the package is already published to this machine. We can confidently state that the above Get-AppvClientPackages will return 1
                                // so we can skip Sync-AppPublishingServer
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Package ({0}) already published (IDs {1}:{2}). skipping.", appVApplication.ApplicationName, appVApplication.PackageGuid, appVApplication.VersionGuid));
                                launchingDetails.ApplicationWrapper.VersionGuid = assumedVersionId;
                            }
                            else
                            {
                                // This can now fail
                                //
                                if (!TryEnsurePublishPackage(worker, package))
                                {
                                    // If the package could not be synced, the whole Isolation Group is invalid
                                    // Ensure that we fall back to the next version or the 'previous version of the IG' (who knows how many builds ago - it doesnt matter)
                                    launchingDetails.SyncCompleted = false;

                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Failed to publish app v package, '{0}' in isolation group",  appVApplication.SourcePath));
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not enable isolation group (Name={0}, GroupId={1}, VersionId={2},packageCount={3}) because one if its packages could not be published/enabled to the user", isolationGroup.Name, isolationGroup.GroupId, isolationGroup.VersionId, isolationGroup.Packages.Count));

                                    // Precedence and falling back to the next/newest VersionID of this connection group will be seamless.
                                    break;
                                }

                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Completed publishing package : {0} (IDs: {1}:{2})", appVApplication.ApplicationName, appVApplication.PackageGuid, appVApplication.VersionGuid));
                            }
                        }

                        if (launchingDetails.SyncCompleted)
                        {
                            if (!TryEnableIsolationGroup(isolationGroup))
                            {
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not enable isolation group ({0})",  isolationGroup.Name));

                                // Final check here to provide helpful log messages in the case we could not enable the latest isolation group
                                // followed by the knowledge of whether or not the old one was enabled at all;
                                // There could have been an old connection group that could not be disabled.
                                IEnumerable<IsolationGroup> matchingGroupIds = (from o in _previousConnectionGroupVersions where (new Guid(o.GroupId)).CompareTo((new Guid(isolationGroup.GroupId))) == 0 select o).ToList();
                                // The extra diagnostics are only written when the disabled-failed
                                // list holds more than one version with this group id.
                                if (matchingGroupIds.Count() > 1)
                                {
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Isolation group {0},Id={1},VersionId={2}", isolationGroup.Name, isolationGroup.GroupId, isolationGroup.VersionId));
                                    foreach (var package in isolationGroup.Packages)
                                    {
                                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Package {0},Id={1},VersionId={2},SourcePath={3}", package.ApplicationName, package.PackageGuid, package.VersionGuid, package.SourcePath));
                                    }

                                    Logger.LogMessage("This is the latest version of the connection group but it could not be enabled.");
                                    Logger.LogMessage("This might indicate that it the previous version is still in use");
                                    Logger.LogMessage("The older version will take precedence over this one until it can be disabled or removed.");

                                    var otherIds = string.Join(",", matchingGroupIds.Where(o => o != isolationGroup).Select(o => string.Format(CultureInfo.InvariantCulture, "(Name={0}, GrpId={1}, VersionId={2},PackageCount={3})", o.Name, o.GroupId, o.VersionId, o.Packages.Count)).ToArray());

                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The older versions are: {0}", otherIds));
                                    Logger.LogMessage("This newer version will be used next time, provided the reasons why the previous version was not disabled are resolved (e.g. apps where in use at the time we wanted to disable it).");
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The packages in the connection group are:"));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception while processing isolation groups.", ex: ex);
                    throw;
                }

            // This returns the split start details of the last package processed. The caller
            // overwrites its result with the output of ConvertToArrayCmdLineASD.
            return retArray;
            }
            finally
            {
                Logger.LogExit("ConvertToArrayCmdLineISD");
            }
        }

        /// <summary>
        /// Get the command line arguments to use in the launch.
        /// </summary>
        /// <param name="launchingDetails"></param>
        /// <returns></returns>
        private static string GetCmdLineArgs(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
            string cmdLine = string.Empty;
            if (launchingDetails.IsShortcut)
            {
                return cmdLine;
            }

            // Read CmdLine args from deployment configuration or manifest file 
            string configPath = launchingDetails.DeploymentConfigurationPath;

            try
            {
                if (File.Exists(configPath))
                {
                    using (Stream configFile = File.OpenRead(configPath))
                    {
                        var deploymentConfig = new PkgDeploymentConfig(configFile);
                        cmdLine = deploymentConfig.GetCmdLineArgs(launchingDetails.ApplicationWrapper.ApplicationId);

                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The raw cmd line args (from the deployment configuration) for the application are: {0}", cmdLine));
                    }
                }
                else
                {
                    Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "The file {0} does not exist or unable to access it.", configPath.ToString())), true);
                }
            }
            catch (InvalidConfigFileException)
            {
                Logger.LogMessage("The deployment Config file is of 1KB. It implies there are no cmd line args.");
            }

            // The manifest is only read when the deployment configuration gave no arguments.
            if (string.IsNullOrEmpty(cmdLine))
            {
                configPath = launchingDetails.ManifestPath;

                try
                {
                    if (File.Exists(configPath))
                    {
                        using (Stream configFile = File.OpenRead(configPath))
                        {
                            var deploymentConfig = new PkgManifest(configFile);
                            cmdLine = deploymentConfig.GetCmdLineArgs(launchingDetails.ApplicationWrapper.ApplicationId);

                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The raw cmd line args (from the manifest) for the application are: {0}", cmdLine));
                        }
                    }
                    else
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "The file {0} does not exist or unable to access it.", configPath.ToString())), true);
                    }
                }
                catch (InvalidConfigFileException)
                {
                    Logger.LogMessage("The deployment Config file is of 1KB. It implies there are no cmd line args.");
                }
            }

            if (!string.IsNullOrEmpty(cmdLine))
            {
                // Resolve the virtual paths in the arguments if any
                cmdLine = ConvertToWindowsCmdLine(launchingDetails, cmdLine, launchingDetails.ApplicationWrapper.InstallRoot);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The resolved cmd line args for the application are: {0}", cmdLine));
            }

            return cmdLine;
            }
            finally
            {
                Logger.LogExit("GetCmdLineArgs");
            }
        }

        /// <summary>
        /// Read the workingDirectory from the deployment configuration or manifest file
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void GetWorkingDirectory(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("GetWorkingDirectory");
            try
            {
            string configPath = launchingDetails.DeploymentConfigurationPath;

            // Read the working directory from deployment configuration or manifest file 
            try
            {
                if (File.Exists(configPath))
                {
                    using (Stream configFile = File.OpenRead(configPath))
                    {
                        var deploymentConfig = new PkgDeploymentConfig(configFile);

                        // find the working directory from shortcut or deployment configuration
                        launchingDetails.ApplicationWrapper.WorkingDirectory = launchingDetails.IsShortcut ? launchingDetails.Shortcut.WorkingDirectory : deploymentConfig.GetWorkingDirectory(launchingDetails.ApplicationWrapper.ApplicationId);
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The working directory for the application is: {0}", launchingDetails.ApplicationWrapper.WorkingDirectory));
                    }
                }
                else
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The file {0} does not exist or unable to access it.", configPath), true);
                    launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
                }
            }
            catch (InvalidConfigFileException)
            {
                Logger.LogMessage("The deployment Config file is of 1KB. It implies there are no working directory.");
                launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
            }

            if (string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.WorkingDirectory))
            {
                // Read the working directory from the manifest file (.xml)
                try
                {
                    configPath = launchingDetails.ManifestPath;

                    if (File.Exists(configPath))
                    {
                        using (Stream configFile = File.OpenRead(configPath))
                        {
                            var deploymentConfig = new PkgManifest(configFile);

                            // find the working directory from shortcut or manifest file
                            launchingDetails.ApplicationWrapper.WorkingDirectory = launchingDetails.ApplicationWrapper.WorkingDirectory = launchingDetails.IsShortcut ? launchingDetails.Shortcut.WorkingDirectory : deploymentConfig.GetWorkingDirectory(launchingDetails.ApplicationWrapper.ApplicationId);
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "the working directory for the application is: {0}", launchingDetails.ApplicationWrapper.WorkingDirectory));
                        }
                    }
                    else
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The file {0} does not exist or unable to access it.", configPath), true);
                        launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
                    }
                }
                catch (InvalidConfigFileException)
                {
                    Logger.LogMessage("The deployment Config file is of 1KB. It implies there are no working directory.");
                    launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
                }
            }

            if (!string.IsNullOrEmpty(launchingDetails.ApplicationWrapper.WorkingDirectory))
            {
                // the working directory should be relative to the app-v bubble
                if (launchingDetails.ApplicationWrapper.WorkingDirectory.StartsWith("Root", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogMessage("Prepending install path.");
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "m_strInstallRoot is null={0}.", launchingDetails.ApplicationWrapper.InstallRoot == null));
                    launchingDetails.ApplicationWrapper.WorkingDirectory = Path.Combine(launchingDetails.ApplicationWrapper.InstallRoot,
                                                                   launchingDetails.ApplicationWrapper.PackageGuid,
                                                                   launchingDetails.ApplicationWrapper.VersionGuid,
                                                                   launchingDetails.ApplicationWrapper.WorkingDirectory);
                }

                // If is not a absolute or fully qualified path, check for existence
                if (!Directory.Exists(launchingDetails.ApplicationWrapper.WorkingDirectory))
                {
                    launchingDetails.ApplicationWrapper.WorkingDirectory = string.Empty;
                }
            }
            }
            finally
            {
                Logger.LogExit("GetWorkingDirectory");
            }
        }

        /// <summary>
        /// Determines if an application is from target or not.
        /// Uses the application id and tries to figure out if the target is set to true for the corresponding input
        /// </summary>
        /// <param name="launchingDetails">the launching details</param>
        /// <returns>boolean signifying whether or not an application is in target</returns>
        private static bool IsInTarget(LaunchingDetails launchingDetails)
        {
            Logger.LogEntry("IsInTarget");
            try
            {
            string appId;
            appId = launchingDetails.ApplicationWrapper.ApplicationId;

            // The IN-TARGET flag is really incorrectly named: "InRootDir" would be more accurate way to describe what this method
            // does, because we are passed the AppId and return true if that application is in the Package Root, and false if it is not
            // subsequent logic that backs this value in the Launchingdetails object depends on the flag being accurate

            var sb = new StringBuilder();
            string programdata;
            programdata = Environment.ExpandEnvironmentVariables(@"%programData%");
            sb.Append(programdata);
            sb.Append(@"\Microsoft\AppV\Client\Catalog\Packages\");
            sb.Append('{');
            sb.Append(launchingDetails.ApplicationWrapper.PackageGuid);
            sb.Append('}');
            sb.Append(@"\");
            sb.Append('{');
            sb.Append(launchingDetails.ApplicationWrapper.VersionGuid);
            sb.Append('}');
            sb.Append(@"\");
            sb.Append(@"Manifest.xml");

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The path to xml file is {0}", sb));

            // When the manifest is missing, the application is reported as not in-target.
            if (File.Exists(sb.ToString()))
            {
                bool inTarget;
                using (Stream manifestFile = File.OpenRead(sb.ToString()))
                {
                    var deploymentConfig = new PkgManifest(manifestFile);
                    inTarget = deploymentConfig.GetTargetInPackage(appId);
                }

                Logger.LogMessage("Exit Method");
                return inTarget;
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The file {0} does not exist or unable to access it.", sb.ToString()));
            Logger.LogMessage("Exit Method");
            return false;
            }
            catch (NullReferenceException ex)
            {
                var metadata = new Dictionary<string, object>
                                   {
                                       {"FullExecutablePath", launchingDetails.ApplicationWrapper.FullExecutablePath},
                                       {"PackageGuId", launchingDetails.ApplicationWrapper.PackageGuid},
                                       {"ApplicationName", launchingDetails.ApplicationWrapper.ApplicationName}
                                   };
                Logger.LogError("Caught NullReferenceException while calling GetApplicationIds", ex, string.Empty, metadata);
                throw;
            }
            catch (XmlException ex)
            {
                var metadata = new Dictionary<string, object>
                                   {
                                       {"FullExecutablePath", launchingDetails.ApplicationWrapper.FullExecutablePath},
                                       {"PackageGuId", launchingDetails.ApplicationWrapper.PackageGuid},
                                       {"ApplicationName", launchingDetails.ApplicationWrapper.ApplicationName}
                                   };
                Logger.LogError("Caught XmlException while calling GetApplicationIds", ex, string.Empty, metadata);
                throw;
            }
            finally
            {
                Logger.LogExit("IsInTarget");
            }
        }

        /// <summary>
        /// Get mapping of application Ids and names in both cases(with shortcut or no shortcut)
        /// </summary>
        /// <param name="launchingDetails"></param>
        private static void GetApplicationIdMappings(LaunchingDetails launchingDetails)
        {
            var applicationIdsAndNames = launchingDetails.ApplicationIdsAndNames;
            var applicationName = launchingDetails.ApplicationWrapper.ApplicationName;

            Logger.LogMessage("Searching applications");

            // See if the name wwas mapped as an Application Id in applications list
            var match = applicationIdsAndNames.FirstOrDefault(a => applicationName.Equals(EscapeBrokerAppName(a.Value), StringComparison.CurrentCulture));

            if (match.Key != null)
            {
                // Resolve package and app Guids
                launchingDetails.ApplicationWrapper.ApplicationId = match.Key;
                launchingDetails.ApplicationWrapper.IsInTarget = IsInTarget(launchingDetails);
                Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "Found match in manifest file applications: {0}", applicationName));
            }
            else
            {
                // In the case that the released app was a shortcut
                const string regExExpr = @"^.*\\(?<name>.*)$";

                Logger.LogMessage("Searching shortcuts");

                // Get the manifest.xml file path and initialize a manifest object
                var xmlPath = launchingDetails.ManifestPath;
                IEnumerable<Shortcut> shortcuts = Enumerable.Empty<Shortcut>();
                if (!File.Exists(xmlPath))
                {
                    // Without a manifest nothing is resolved, and the application id and shortcut
                    // stay as they were.
                    return;
                }

                using (var filestream = File.OpenRead(xmlPath))
                {
                    var pm = new PkgManifest(filestream);

                    // Get the shortcuts from the manifest
                    shortcuts = pm.GetShortcuts();
                }

                // Loop through each shortcut
                foreach (Shortcut s in shortcuts)
                {
                    // Get the just the shortcut name out of the msft namespaced path
                    Match m = (new Regex(regExExpr)).Match(s.File);
                    var shortcutName = m.Groups["name"].Value;

                    // See if the name maps to an application shortcut application name
                    if (applicationName.Equals(EscapeBrokerAppName(shortcutName), StringComparison.CurrentCulture))
                    {
                        // Set the shortcut member variable
                        launchingDetails.Shortcut = s;
                        
                        launchingDetails.ApplicationWrapper.ApplicationId = launchingDetails.Shortcut.ApplicationId;
                        launchingDetails.ApplicationWrapper.IsInTarget = IsInTarget(launchingDetails);
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found match in manifest file shortcuts: {0}", applicationName));
                        return;
                    }
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No suitable record was found either in the manifest applications or shortcuts to match the requested application name: {0}", applicationName));
            }
        }

        /// <summary>
        /// This method is used when the app. to be launched is an AppV app and can be identified using its applicationId 
        /// </summary>
        /// <param name="launchingDetails"></param>
        /// <param name="cmdLine"></param>
        /// <returns></returns>
        /// <remarks>
        /// This method is the equivalent to ConvertToArrayCmdLine() ; 
        /// however there will not be any app. hashes received from AppLaunch Client.
        /// The ApplicationId is in itself the app. hash
        /// </remarks>
        private static string[] ConvertToArrayCmdLineNOHASH(LaunchingDetails launchingDetails, string[] cmdLine)
        {
            Logger.LogEntry("ConvertToArrayCmdLineNOHASH");
            try
            {
            var args = new string[5];

            // Six switches are required: /NOHASH plus the five named ones. The message counts only
            // the five named ones.
            if (cmdLine.Length < 6)
            {
                throw new ArgumentException("Invalid Command Line received. Necessary to have 5 mandatory arguments in the Command Line");
            }

            if (cmdLine[0] == null || cmdLine[1] == null || cmdLine[2] == null || cmdLine[3] == null || cmdLine[4] == null)
            {
                Logger.LogMessage("One of the mandatory parameters passed is NULL");
                throw new ArgumentException("NULL parameter received", "cmdLine");
            }

            // no hash valid format
            // /NOHASH /APPID:{app-id} /PUBSERVER:{url} /PACKAGEGUID:{package-guid} /ISINTARGET:{0|1} /APPNAME:{app-name}
            // id-type, appV-id, appV-server, pkg-id, IN-TARGET<\0 or '1'>, cur-appName, app-args
            if (cmdLine[0].StartsWith("/NOHASH", StringComparison.OrdinalIgnoreCase)
                && cmdLine[1].StartsWith("/APPID:", StringComparison.OrdinalIgnoreCase)
                && cmdLine[2].StartsWith("/PUBSERVER:", StringComparison.OrdinalIgnoreCase)
                && cmdLine[3].StartsWith("/PACKAGEGUID:", StringComparison.OrdinalIgnoreCase)
                && cmdLine[4].StartsWith("/ISINTARGET:", StringComparison.OrdinalIgnoreCase)
                && cmdLine[5].StartsWith("/APPNAME:", StringComparison.OrdinalIgnoreCase))
            {
                args[0] = cmdLine[1].Substring("/APPID:".Length);
                args[1] = cmdLine[2].Substring("/PUBSERVER:".Length);
                args[2] = cmdLine[3].Substring("/PACKAGEGUID:".Length);
                args[3] = cmdLine[4].Substring("/ISINTARGET:".Length);
                args[4] = cmdLine[5].Substring("/APPNAME:".Length);

                // Each switch has to carry a value. A bare switch such as "/APPID:" is rejected,
                // and its metadata is logged.
                if (args[0].Length == 0 || args[1].Length == 0 || args[2].Length == 0 || args[3].Length == 0 || args[4].Length == 0)
                {
                    var metadata = new Dictionary<string, object>
                                       {
                                           {"/APPID:", args[0]}, 
                                           {"/PUBSERVER:", args[1]}, 
                                           {"/PACKAGEGUID:", args[2]}, 
                                           {"/ISINTARGET:", args[3]}, 
                                           {"/APPNAME:", args[4]}
                                       };
                    Logger.LogMessage("RECEIVED EMPTY STRING IN ONE OF THE SWITCH PARAMETERS", true, metadata);
                    throw new InvalidLauncherParameterException("RECEIVED EMPTY STRING IN ONE OF THE SWITCH PARAMETERS");
                }

                var strAppID = args[0];
                string strPubServer = args[1];
                var strPkg = args[2];
                // Only "1" means in-target. Any other value is treated as not in-target.
                bool blnIsInTarget = args[3] == "1";

                launchingDetails.ApplicationWrapper.ApplicationId = strAppID;

                // when in NoHash mode, we have neither of these two properties set so setting them here
                launchingDetails.PublishingServerAddress = strPubServer;
                launchingDetails.ApplicationWrapper.PackageGuid = strPkg;
                    launchingDetails.ApplicationWrapper.IsInTarget = blnIsInTarget;
                }
            else
            {
                    throw new InvalidLauncherParameterException("RECEIVED INCORRECT SWITCHES FORMAT");
            }

            return args;
            }
            finally
            {
                Logger.LogExit("ConvertToArrayCmdLineNOHASH");
            }
        }

        /// <summary>
        /// The conversion from the virtual to the actual
        /// </summary>
        /// <param name="virtualPath">The virtual path of a particular dll of AppV application</param>
        /// <param name="inTarget"></param>
        /// <returns></returns>
        private static String ConvertToWindowsPath(string virtualPath, bool inTarget)
        {
            string installPath = string.Empty;

            try
            {
                // If this passes, this is a network share
                var virtualURI = new Uri(virtualPath);
                // UNC paths are returned unchanged, without mapping virtual folders. A relative
                // path throws UriFormatException and goes through the local conversion instead.
                if (virtualURI.IsUnc)
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unc path detected, passing it through as is: '{0}'", virtualPath));
                    return virtualPath;
                }
                installPath = ConvertToWindowsPath(virtualPath, inTarget, string.Empty);
            }
            catch (UriFormatException)
            {
                installPath = ConvertToWindowsPath(virtualPath, inTarget, string.Empty);
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Local path detected: {0}", installPath));
            return installPath;
        }

        /// <summary>
        /// Convert the virtual path to windows path
        /// </summary>
        /// <param name="virtualPath">The virtual path of a particular dll of AppV application</param>
        /// <param name="inTarget"></param>
        /// <param name="installPath"></param>
        /// <returns></returns>
        public static String ConvertToWindowsPath(string virtualPath, bool inTarget, string installPath)
        {
            Logger.LogEntry("ConvertToWindowsPath");
            try
            {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "virtualPath = {0}", virtualPath));
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "inTarget = {0}", inTarget));
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "installPath = {0}", installPath));

            var retPath = new StringBuilder();

            if (inTarget)
            {
                if (!(string.IsNullOrEmpty(installPath)))
                {
                    retPath.Append(installPath);
                    retPath.Append('\\');
                }
            }
            retPath.Append("Root");

            // This matches a leading "[{Token}]" and captures the token in group 2 and the rest of
            // the path in group 3. A path without a leading token is returned unchanged.
            var reg = new Regex("^(\\[{([^}]*)}\\])(.*)");
            Match m = reg.Match(virtualPath);
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "match.Success = {0}", m.Success));

            if (m.Success)
            {
                if (!inTarget)
                {
                    // For a path that is not in-target, the "Root" prefix is dropped and the token
                    // is replaced by the real known-folder path. A token not listed below leaves
                    // an empty string.
                    retPath.Length = 0;

                    if (m.Groups[2].Value.Equals("Programs", StringComparison.OrdinalIgnoreCase) || m.Groups[2].Value.Equals("Common Programs", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(2));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("Start Menu", StringComparison.OrdinalIgnoreCase) || m.Groups[2].Value.Equals("Common Start Menu", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(11));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if ((m.Groups[2].Value.Equals("Startup", StringComparison.OrdinalIgnoreCase)) || (m.Groups[2].Value.Equals("Common Startup", StringComparison.OrdinalIgnoreCase)))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(7));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if ((m.Groups[2].Value.Equals("ThisPCDesktopFolder", StringComparison.OrdinalIgnoreCase)) || (m.Groups[2].Value.Equals("Common Desktop", StringComparison.OrdinalIgnoreCase)))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(16));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(0));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("SendTo", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(9));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("User Pinned", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(26) + @"\Microsoft\Internet Explorer\Quick Launch\User Pinned");
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("Quick Launch", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(26) + @"\Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("Links", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(40) + @"\Links");
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("ProgramFilesX86", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(42));
                        retPath.Append(m.Groups[3].Value);
                    }
                    // for ProgramFilesX64, this is now handled by interop as per seript - CSIDL_PROGRAM_FILES	
                    else if (m.Groups[2].Value.Equals("ProgramFiles", StringComparison.OrdinalIgnoreCase) ||
                        m.Groups[2].Value.Equals("ProgramFilesX64", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(38));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("System", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(37));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("SystemX86", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(41));
                        retPath.Append(m.Groups[3].Value);
                    }
                    // for ProgramFilesCommonX64, this is now handled by interop as per seript - CSIDL_PROGRAM_FILES_COMMON
                    else if (m.Groups[2].Value.Equals("ProgramFilesCommon", StringComparison.OrdinalIgnoreCase)
                        || m.Groups[2].Value.Equals("ProgramFilesCommonX64", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(43));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("ProgramFilesCommonX86", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(44));
                        retPath.Append(m.Groups[3].Value);
                    }
                    else if (m.Groups[2].Value.Equals("AppData", StringComparison.OrdinalIgnoreCase))
                    {
                        retPath.Append(NativeMethods.GetSystemPath(26));
                        retPath.Append(m.Groups[3].Value);
                    }
                }
                else
                {
                    // For an in-target path, AppVPackageRoot maps straight under Root. Any other
                    // token goes under Root\Vfs\Token. For example,
                    // "[{ProgramFilesX86}]\App\a.exe" becomes
                    // "Root\Vfs\ProgramFilesX86\App\a.exe".
                    if (!m.Groups[2].Value.Equals("AppVPackageRoot", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage("adding 'Root\\Vfs' to the path");
                        retPath.Append(@"\Vfs\");
                        retPath.Append(m.Groups[2].Value);
                        retPath.Append(m.Groups[3].Value);
                    }
                    else
                    {
                        Logger.LogMessage(" - entered into AppVPackageRoot section");
                        retPath.Append(m.Groups[3].Value);
                    }
                }
                return retPath.ToString();
            }
            return virtualPath;
            }
            finally
            {
                Logger.LogExit("ConvertToWindowsPath");
            }
        }

        /// <summary>
        /// This is the second occasion when the paths need to be resolved, this time when 
        /// the cmd line needs to be resolved.
        /// </summary>
        /// <param name="launchingDetails"></param>
        /// <param name="virtualPath"></param>
        /// <returns></returns>
        public static String ConvertToWindowsPath2(LaunchingDetails launchingDetails, string virtualPath)
        {
            return ConvertToWindowsCmdLine(launchingDetails, virtualPath, string.Empty);
        }

        /// <summary>
        /// Convert the virtual path to windows path
        /// </summary>
        /// <param name="launchingDetails"></param>
        /// <param name="virtualPath"></param>
        /// <param name="installPath"></param>
        /// <returns></returns>
        public static String ConvertToWindowsCmdLine(LaunchingDetails launchingDetails, string virtualPath, string installPath)
        {
            Logger.LogEntry("ConvertToWindowsCmdLine");
            try
            {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "virtualPath = {0}", virtualPath));
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "installPath = {0}", installPath));

            var retPath = new StringBuilder();
            var containsKnownFolder = false;

            // The first group is greedy, so only the last "[{Token}]" in the command line is
            // rewritten. Any earlier tokens stay as they are.
            var reg = new Regex("^(.*)(\\[{([^}]*)}\\])(.*)");
            Match m = reg.Match(virtualPath);
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "match.Success = {0}", m.Success));

            if (m.Success)
            {
                if (m.Groups[3].Value.Equals("ProgramFilesX86", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(42));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }
                else if (m.Groups[3].Value.Equals("ProgramFiles", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(38));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }
                else if (m.Groups[3].Value.Equals("System", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(37));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }
                else if (m.Groups[3].Value.Equals("SystemX86", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(41));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }
                else if (m.Groups[3].Value.Equals("ProgramFilesCommon", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(43));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }
                else if (m.Groups[3].Value.Equals("ProgramFilesCommonX86", StringComparison.OrdinalIgnoreCase))
                {
                    retPath.Length = 0;
                    retPath.Append(m.Groups[1].Value);
                    retPath.Append(NativeMethods.GetSystemPath(44));
                    retPath.Append(m.Groups[4].Value);

                    containsKnownFolder = true;
                }

                // A token that is not a known folder is mapped into the package under
                // installPath\package\version\Root. For example, "/c [{AppVPackageRoot}]\a.xml"
                // with install root C:\R becomes "/c C:\R\P\V\Root\a.xml", where P is the package
                // guid and V the version guid.
                if (!containsKnownFolder)
                {
                    // Sometimes there is a Guid at the beginning of the application path that needs to be carried over
                    if (!string.IsNullOrEmpty(m.Groups[1].Value))
                    {
                        retPath.Append(m.Groups[1].Value);
                    }

                    if (!string.IsNullOrEmpty(installPath))
                    {
                        retPath.Append(installPath);
                        retPath.Append('\\');
                        retPath.Append(launchingDetails.ApplicationWrapper.PackageGuid);
                        retPath.Append('\\');
                        retPath.Append(launchingDetails.ApplicationWrapper.VersionGuid);
                        retPath.Append('\\');
                    }
                    retPath.Append("Root");

                    if (!m.Groups[3].Value.Equals("AppVPackageRoot", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage(" - adding 'Root\\Vfs' to the path");
                        retPath.Append(@"\Vfs\");
                        retPath.Append(m.Groups[3].Value);
                        retPath.Append(m.Groups[4].Value);
                    }
                    else
                    {
                        Logger.LogMessage("- entered into AppVPackageRoot section");
                        retPath.Append(m.Groups[4].Value);
                    }
                }
                return retPath.ToString();
            }
            return virtualPath;
            }
            finally
            {
                Logger.LogExit("ConvertToWindowsCmdLine");
            }
        }

        /// <summary>
        /// Escape the application name
        /// </summary>
        /// <param name="unescapedName">Unescaped application name</param>
        /// <returns>Sanitized app name suitable for use as an internal identifier</returns>
        private static string EscapeBrokerAppName(string unescapedName)
        {
            // Control characters and each listed punctuation character become '_'. For example,
            // "a.b:c" becomes "a_b_c". Names compared through this method must be escaped the same
            // way on both sides.
            var escapedName = Regex.Replace(unescapedName, @"\p{Cc}", @"_");
            char[] matches = { '/', ':', ';', '.', '*', '?', '=', '<', '>', '|', '[', ']', '(', ')', '"',
                '\'', '`' };
            var escapeChars = escapedName.Split(matches);
            escapedName = string.Join("_", escapeChars);
            return escapedName;
        }

        /// <summary>
        /// Disable all older versions of connection groups.
        /// <remarks>
        /// This is an issue particulalrly with Connection groups as PRECEDENCE is NOT versionID so much as the ORDER PUT INTO THE REGISTRY ON THIS MACHINE.
        /// If an IG v1 exists on the VDA1 but not VDA2, and, IG v2 exists on the VDA2 but not VDA1, upon migration to VDA2, IG1 would take precedence over IG2
        /// Therefore, when we enable a new IG on the VDA, it is crucial that we disable the old versions.
        ///
        /// This step is prudent, but also in the case that we cannot enable the new connection group because a previous version is in use, we can attempt to make
        /// a second attempt at commencing a connection group.
        /// </remarks>
        /// </summary>
        /// <param name="isolationGroups">All the connection groups on this VDA for this user</param>
        /// <returns>True if we could get rid of all old versions. False if we could/can not.</returns>
        private static bool TryDisableAllOlderVersionsOfConnectionGroups(List<IsolationGroup> isolationGroups, out List<IsolationGroup> previousVersions)
        {
            var result = true;

            previousVersions = new List<IsolationGroup>();

            var newestVersions = new List<IsolationGroup>();

            // For each member of this list of all IGs on the VDA
            foreach (IsolationGroup isolationGroup in isolationGroups)
            {
                // ensure we have an unchecked item, so that we are not caught out by a previous version processing
                if (!newestVersions.Contains(isolationGroup) && !previousVersions.Contains(isolationGroup))
                {
                    // Fetch the member with the most 'recent' or correctly precedenced ID (also referred to as the the 'newest' of the group)
                    var allIdentities = isolationGroups.Where(item => item.Name.Equals(isolationGroup.Name)).ToList();

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "There are currently {0} other versions of the connection group named (Name={1}, Id={2}) on he VDA.", allIdentities.Count(), isolationGroup.Name, isolationGroup.GroupId));

                    // Aggregate that way around - as we might consider the version as an array of text [ isolationGroup.VersionId.CompareTo(next.VersionId) works too, but is semantically wrong]
                    var highestVersion = allIdentities.Aggregate((acc, item) => (new Guid(item.VersionId)).CompareTo(new Guid(acc.VersionId)) <= 0 ? acc : item);

                    // Account for the fact that not all n-1 versions might be disabled on first pass
                    if (!newestVersions.Contains(highestVersion))
                    {
                        newestVersions.Add(highestVersion);
                    }

                    // Every version with this name other than the newest is queued for disabling.
                    // The contains check above stops a name from being processed again, so each
                    // version is queued only once.
                    previousVersions.AddRange(allIdentities.Where(version => version != highestVersion));
                }
            }

            foreach (var oldIsolationGroup in previousVersions)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Attempting to disable old version of connection group (Name= {0}, Id={1}, VersionId={2})...", oldIsolationGroup.Name, oldIsolationGroup.GroupId, oldIsolationGroup.VersionId));

                // ... make sure no orphaned processes keep the packages in use
                foreach (var package in oldIsolationGroup.Packages)
                {
                    // Processes still running from an old package keep it in use and can stop the
                    // group from being disabled. They are cleared first.
                    KillOrphanedRunningVirtualProcesses(package);
                }

                // A single failure makes the overall result false, but the remaining old versions
                // are still attempted.
                if (!IsolationGroupHelper.TryDisableConnectionGroup(oldIsolationGroup))
                {
                    result = false;
                }
            }

            return result;
        }

        private static bool TryEnableIsolationGroup(IsolationGroup isolationGroup)
        {
            try
            {
                // Fix for Pz.VirtAppLauncher launching 3 copies of Admin Console
                // Fix for Pz.VirtAppLauncher launching company portal 3 times
                if (ExistingConnectionGroupsOnVda.Exists(ecg => ecg.GroupId.Equals(isolationGroup.GroupId, StringComparison.CurrentCultureIgnoreCase)))
                {
                    // Re-enabling the same connection groups might conflict with points in the launch where the package is being checked or published on-the-fly.
                    string userVersion = isolationGroup.GetMetaValue("InUseByCurrentUser");
                    bool inUseByCurrentUser = userVersion != null && userVersion.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase);

                    string userEnableVersion = isolationGroup.GetMetaValue("IsEnabledToUser");
                    bool isEnabledToUser = userEnableVersion != null && userEnableVersion.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase);

                    string globalEnableVersion = isolationGroup.GetMetaValue("IsEnabledGlobally");
                    bool isEnabledGlobally = globalEnableVersion != null && globalEnableVersion.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase);

                    // A group that is already in use by this user, enabled for this user, or
                    // enabled globally is reported as success without being enabled again.
                    if (inUseByCurrentUser || isEnabledToUser || isEnabledGlobally)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Connection group '{0}' is already enabled, not performing enablement function", isolationGroup.VdaName));
                        return true;
                    }

                    // http://stackoverflow.com/questions/25688001/powershell-has-a-microsoft-appv-client-connectiongroup-been-enabled-for-a-user
                    return IsolationGroupHelper.TryEnableConnectionGroup(isolationGroup.GroupId, isolationGroup.VersionId);
                }

                Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, " Connection group '{0}' does not exist on the VDA! Not enabling it.", isolationGroup.Name)));
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Failed to enable connection group {0} because {1} ({2})", isolationGroup.VdaName, ex.Message, ex.StackTrace));
            }

            return false;
        }
        #endregion #PublicMembers
    }

}
#pragma warning restore CS0168 , CS1587
