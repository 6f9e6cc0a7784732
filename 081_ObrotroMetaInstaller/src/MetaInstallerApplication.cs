/*
 * Drives an installer process from start to exit code. Main first checks for a pending RunOnce
 * resume entry. InstallResultMain then checks administrator rights, hides a console started from
 * Explorer, creates a per-session temp working folder, settles the product type and takes a
 * machine-wide single-instance mutex before calling Run. Run sets the install directory, runs
 * reboot, OS and argument checks, builds component groups by reflection and handles resume and
 * upgrade selection. It then either acts quietly through DoInstallerAction or shows the WPF wizard
 * through RunApplication. The product type is cached in a static field, mirrored to a registry
 * DWORD, and drives the display names built by CreateApplicationNames.
 */
namespace Obrotro.MetaInstaller
{
    using static Analytics.Session;
    using Obrotro.CoreUtilities;
    using Obrotro.MetaInstaller.Exceptions;
    using Console.Common;
    using Console.CommonControls;
    using Console.CommonControls.ErrorHandling;
    using Diagnostics;
    using Unity;
    using Microsoft.Win32;
    using Properties;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Threading;
    using WizardFramework;

    /// <summary>
    /// Most state is static: the current application, product type, display names, splash screen
    /// and mutex handles. The constructor overwrites MainApplication, so the most recently
    /// constructed instance is the one it returns.
    /// </summary>
    public abstract class MetaInstallerApplication  : IDisposable
    {
        /// <summary>
        /// Name of the machine-wide mutex taken by GetSingleInstanceMutex; a second process that
        /// finds it already created fails to start in InstallResultMain.
        /// </summary>
        private const string SingleInstanceMutexName = "Obrotro.MetaInstaller";
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// Passed to the InstallationManager created in the constructor.
        /// </summary>
        protected abstract ProductName RegKeyProductName { get; }

        /// <summary>
        /// Returns any errors that should prevent the MetaInstaller being run for some other reason.
        /// </summary>
        protected abstract string CheckSpecifiedComponents { get; }

        /// <summary>
        /// Stored in the registry DWORD named by BrandingRegistryKey as 0 for RalveVan, 1 for
        /// XenApp, 2 for RalveVanCloud and -1 for Unknown; the getter and setter below use this
        /// same mapping in both directions.
        /// </summary>
        public enum MetainstallerApplicationType
        {
            Unknown, XenApp, RalveVan, RalveVanCloud
        }

        /// <summary>
        /// Set by the constructor, so it refers to the last instance built in this process.
        /// </summary>
        public static MetaInstallerApplication MainApplication { get; private set; }
        /// <summary>
        /// Set in InstallResultMain from the console process count; CreateComponentGroups uses it
        /// to write its startup error to the console instead of showing a dialog.
        /// </summary>
        protected static bool RunningFromCommandLine { get; set; }
        /// <summary>
        /// These four names are only written by CreateApplicationNames and stay null until it has
        /// run, through the ApplicationType setter or SetupApplicationNames.
        /// </summary>
        public static string ApplicationName { get; private set; }
        public static string ShortApplicationName { get; private set; }
        public static string ApplicationNameWithVersion { get; private set; }
        public static string ShortApplicationNameWithVersion { get; private set; }
        /// <summary>
        /// When true, Run skips ParseArguments and reselects groups from the saved resume list, and
        /// RunApplication rebuilds the display names because argument parsing did not do it.
        /// </summary>
        public static bool RestartAfterReboot { get; set; }

        /// <summary>
        /// Prefix of the per-session working folder that InstallResultMain creates under the user
        /// temp path.
        /// </summary>
        internal const string TempFolderPrefix = "rbt_";

        /// <summary>
        /// Registry value name, under the SOFTWARE vendor key, holding the product type number.
        /// </summary>
        private const string BrandingRegistryKey = "ProductType";

        /// <summary>
        /// Determines the default application type to use when Wizard comes up.
        /// </summary>
        public static MetainstallerApplicationType ApplicationType
        {
            get
            {
                // The registry is read lazily, once; the nullable backing field then caches the
                // answer, including Unknown, so later reads return the cached value until the
                // setter replaces it.
                if (!_applicationType.HasValue)
                {
                    // Set before the read so that a missing key or any exception still leaves a
                    // cached Unknown.
                    _applicationType = MetainstallerApplicationType.Unknown;
                    try
                    {
                        using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\", false))
                        {
                            if (rk != null)
                            {
                                // GetValue returns the boxed default -1 when the value is absent.
                                // A value stored as a non-integer type makes the cast throw, and
                                // the catch turns that into Unknown. For example, a DWORD of 2
                                // gives RalveVanCloud and 5 gives Unknown.
                                switch ((int)rk.GetValue(BrandingRegistryKey, -1))
                                {
                                    case 0:
                                        _applicationType = MetainstallerApplicationType.RalveVan;
                                        break;
                                    case 1:
                                        _applicationType = MetainstallerApplicationType.XenApp;
                                        break;
                                    case 2:
                                        _applicationType = MetainstallerApplicationType.RalveVanCloud;
                                        break;
                                    default:
                                        _applicationType = MetainstallerApplicationType.Unknown;
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // If the registry cannot be read, the application type stays unknown.
                    }
                }

                return _applicationType.Value;
            }
            set
            {
                // If we're not yet installed we must be the definitive MetaInstaller Branding, so allow it can to be overwritten.
                if (value != MetainstallerApplicationType.Unknown || !MetaInstallerComponent.IsAnyVersionOfMetainstallerInstalled())
                {
                    // An Unknown value is dropped silently once any version is installed, so it
                    // cannot erase a stored type; a known value is always accepted.
                    _applicationType = value;

                    // Save to the registry so we are consistent in the discover phase and in the custom action
                    try
                    {
                        // CreateSubKey opens the key for writing and creates it if missing.
                        // Writing under HKLM needs administrator rights; a failure is only logged,
                        // and the in-memory type and names are still updated.
                        using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\"))
                        {
                            if (rk != null)
                            {
                                int status;
                                switch (_applicationType)
                                {
                                    case MetainstallerApplicationType.RalveVan:
                                        status = 0;
                                        break;
                                    case MetainstallerApplicationType.XenApp:
                                        status = 1;
                                        break;
                                    case MetainstallerApplicationType.RalveVanCloud:
                                        status = 2;
                                        break;
                                    default:
                                        status = -1;
                                        break;
                                }

                                // Written as a DWORD so that the getter's int cast can read it
                                // back.
                                rk.SetValue(BrandingRegistryKey, status, RegistryValueKind.DWord);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Unable to record application type in the registry, error {0}", e.Message);
                    }

                    // The names are rebuilt even when the registry write failed.
                    CreateApplicationNames(_applicationType.Value);
                }
            }
        }

        /// <summary>
        ///     Returns the path at which to search for the old product, if it exists
        /// </summary>
        /// <returns>The path found, or null if none has been found.</returns>
        protected virtual string SearchOldInstallLocations()
        {
            // The default knows no old location. An override's non-empty result becomes the
            // install directory in Run, but only when no version of the product is installed.
            return null;
        }

        /// <summary>
        ///     Hides the splash screen.
        /// </summary>
        private static void PrivateHideSplashScreen()
        {
            try
            {
                // TimeSpan.Zero closes the WPF splash screen at once with no fade. The field is
                // cleared only on success, so a failed close leaves it set.
                splashScreen.Close(TimeSpan.Zero);
                splashScreen = null;
            }
            catch (Exception e)
            {
                Log.TraceMsg("PrivateHideSplashScreen failed error: {0}", e.Message);
            }
        }

        /// <summary>
        /// When the stored type is Unknown, an Unknown default becomes RalveVan only if a version
        /// is already installed; otherwise Unknown is passed to the setter, which persists -1 and
        /// names the product as Virtual Apps and Desktops.
        /// </summary>
        public static void SetupApplicationNames(MetainstallerApplicationType defaultType)
        {
            // If we need to we can set it to XenApp or whatever here.
            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                // Reached only when neither the cache nor the registry holds a type; only then is
                // a default persisted through the setter.
                if (defaultType == MetainstallerApplicationType.Unknown && MetaInstallerComponent.IsAnyVersionOfMetainstallerInstalled())
                {
                    defaultType = MetainstallerApplicationType.RalveVan;
                }

                ApplicationType = defaultType;                
            }
            else
            {
                // A known type is kept as is; only the display names are rebuilt and nothing is
                // written to the registry.
                CreateApplicationNames(ApplicationType);
            }            
        }

        /// <summary>
        /// Each branch resets the bare long and short names, then the version block appends the
        /// package label. Because every call recomputes all four names from scratch, calling it
        /// twice does not stack suffixes.
        /// </summary>
        private static void CreateApplicationNames(MetainstallerApplicationType appType)
        {
            // Package label appended to every name, with or without a version number.
            var pvdPackageName = "LTSR CU10";
            if (appType == MetainstallerApplicationType.XenApp)
            {
                ApplicationName = "Obrotro Virtual Apps 7";
                ShortApplicationName = "Virtual Apps 7";
            }
            else if (appType == MetainstallerApplicationType.RalveVanCloud)
            {
                ApplicationName = "Obrotro Virtual Apps and Desktops 7 Cloud";
                ApplicationNameWithVersion = "Obrotro Virtual Apps and Desktops 7 Cloud";
                ShortApplicationName = "Virtual Apps and Desktops 7";
            }
            else
            {
                ApplicationName = "Obrotro Virtual Apps and Desktops 7";
                ShortApplicationName = "Virtual Apps and Desktops 7";
            }

            // Only the major part of the media version is used below.
            var version = MetaInstallerComponent.GetMediaVersion(true);
            
            // Media versions below 1912 omit the major number; for example, XenApp at major 1912
            // gives "Obrotro Virtual Apps 7 1912 LTSR CU10" with version and "Obrotro Virtual
            // Apps 7 LTSR CU10" without.
            if (version.Major < 1912)
            {
                ApplicationNameWithVersion = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationName, pvdPackageName);
                ApplicationName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationName, pvdPackageName);

                ShortApplicationNameWithVersion = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ShortApplicationName, pvdPackageName);
                ShortApplicationName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ShortApplicationName, pvdPackageName);

                return;
            }
            // The WithVersion names are built from the bare names before those are overwritten;
            // swapping the two lines of a pair would put the package label in twice. For example,
            // a major of 2203 gives "<short name> 2203 LTSR CU10" for the versioned name and
            // "<short name> LTSR CU10" for the plain one.
            ApplicationNameWithVersion = String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", ApplicationName, version.Major, pvdPackageName);
            ApplicationName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ApplicationName, pvdPackageName);

            ShortApplicationNameWithVersion = String.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", ShortApplicationName, version.Major,  pvdPackageName);
            ShortApplicationName = String.Format(CultureInfo.InvariantCulture, "{0} {1}", ShortApplicationName, pvdPackageName);
        }

        /// <summary>
        ///     Hides the splash screen.
        /// </summary>
        public static void HideSplashScreen()
        {
            bool createdNew;
            // ShowSplashScreen returns early under the same preference, so nothing was shown and
            // there is nothing to hide.
            if (InstallationEnvironment.UserPrefs.NoSplashScreen)
            {
                return;
            }

            // Uses the same named mutex as ShowSplashScreen. The hide only proceeds when this call
            // created the mutex, that is, when no other handle to it is open.
            Mutex splashMutex = new Mutex(true, "Obrotro.MetaInstaller.MetaInstallerApplication.SplashScreen", out createdNew);

            try
            {
                // When splashScreen is null (quiet mode, already hidden, or failed to show), this
                // is a no-op.
                if (createdNew && (null != splashScreen))
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    if (dispatcher.CheckAccess())
                        PrivateHideSplashScreen();
                    else
                        dispatcher.Invoke((Delegate)new Action(PrivateHideSplashScreen));
                }
            }
            catch (Exception)
            {
                // Ignore exceptions that show splashscreen.
            }
            finally
            {
                // ReleaseMutex is called only when createdNew is true, because only then does this
                // thread own the mutex; releasing a mutex that is not owned throws.
                if (null != splashMutex)
                {
                    if (createdNew) splashMutex.ReleaseMutex();
                    splashMutex.Close();
                    splashMutex = null;
                }
            }
        }

        /// <summary>
        ///     Singal all waiting instances that they can do some work
        /// </summary>
        public static void DeleteAutoRunLockFile()
        {
            // Deleting the marker file in the all-users application data folder is the signal.
            // File.Delete does not throw for a missing file, and any other failure is ignored. Run
            // calls this before showing the maintenance page and on early startup failures;
            // InstallResultMain calls it for non-administrators.
            string waitingpath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Obrotro AutoRun Waiting");

            try
            {
                File.Delete(waitingpath);
            }
            catch (Exception) { }
        }

        /// <summary>
        ///     Shows the splash screen.
        /// </summary>
        private static void PrivateShowSplashScreen()
        {
            try
            {
                // In high contrast the image follows the window background: a white background
                // gets the dark-on-light image, and any other colour gets the light-on-dark one.
                if (System.Windows.SystemParameters.HighContrast)
                {
                    if (System.Windows.SystemColors.WindowBrush.Color == Colors.White)
                    {
                        splashScreen =
                        new SplashScreen(Assembly.GetExecutingAssembly(), @"Resources/Loader_h32bit_520x300_blkOnwht_v75.png");
                    }
                    else
                    {
                        splashScreen =
                        new SplashScreen(Assembly.GetExecutingAssembly(), @"Resources/Loader_h32bit_520x300_whtOnblk_v75.png");
                    }
                }
                else
                {
                    splashScreen =
                    new SplashScreen(Assembly.GetExecutingAssembly(), @"Resources/Loader_h32bit_520x300_v75.png");
                }
                // Show(false) keeps the splash up until Close is called, which
                // PrivateHideSplashScreen does.
                splashScreen.Show(false);
            }
            catch (Exception e)
            {
                Log.TraceMsg("PrivateShowSplashScreen failed error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Shared between show and hide; null means no splash is showing.
        /// </summary>
        private static SplashScreen splashScreen;

        /// <summary>
        /// Show a splash-screen to the user.
        /// </summary>
        public static void ShowSplashScreen()
        {
            // Quiet mode and the no-splash preference never show it. Clearing the field here also
            // makes a later HideSplashScreen a no-op.
            if (InstallationEnvironment.UserPrefs.NoSplashScreen || InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                splashScreen = null;
                return;
            }

            bool createdNew;
            // The splash is created only when this call created the named mutex and no splash
            // exists yet, so a second call while one is showing does nothing.
            Mutex splashMutex = new Mutex(true, "Obrotro.MetaInstaller.MetaInstallerApplication.SplashScreen", out createdNew);

            try
            {
                if (createdNew && (null == splashScreen))
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    if (dispatcher.CheckAccess())
                        PrivateShowSplashScreen();
                    else
                        dispatcher.Invoke((Delegate)new Action(PrivateShowSplashScreen));
                }
            }
            catch (Exception)
            {
                // Ignore exceptions that show splashscreen.
            }
            finally
            {
                if( null != splashMutex )
                {
                    if (createdNew) splashMutex.ReleaseMutex();
                    splashMutex.Close();
                    splashMutex = null;
                }
            }
        }

        /// <summary>
        /// Creates the application, its installation manager and determines the application type.
        /// </summary>
        /// <param name="args">The original command-line arguments</param>
        protected MetaInstallerApplication(string[] args)
        {
            // Overwrites any earlier instance.
            MainApplication = this;
            // Calls two abstract members of the derived class. They run before the derived
            // constructor body, so their overrides must not rely on state that body sets.
            InstallationEnvironment.Manager = new InstallationManager(RegKeyProductName, CreateIncompatibleProductsList());

            // Reading ApplicationType here loads the registry value; the command line is consulted
            // only when the registry has no type.
            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                ArgumentParser preArguments = new ArgumentParser(args);
                preArguments.ParseApplicationType();

                // If neither the registry nor the command line supplies a type, RalveVan is used
                // as the default.
                if (ApplicationType == MetainstallerApplicationType.Unknown)
                {
                    // Going through the setter writes 0 to the registry and builds the names, so
                    // the next run reads RalveVan back from the registry.
                    ApplicationType = MetainstallerApplicationType.RalveVan;
                }
            }
            else
            {
                // The type is already known, so this call only builds the display names from it.
                SetupApplicationNames(MetainstallerApplicationType.Unknown);
            }
        }

        /// <summary>
        /// Handles a RunOnce resume, runs the installer inside an analytics session, then does
        /// cleanup that happens whatever the result. The InstallResult value is returned as the
        /// process exit code.
        /// </summary>
        [STAThread]
        public int Main(string[] args)
        {
            // Starts as Failed, so an exception thrown before InstallResultMain returns still
            // yields a failure exit code.
            InstallResult retState = InstallResult.Failed;
            bool errorExit = false;

            // check for and handle the services resume case
            if (RegistryUtilities.CheckRegKeyRegValueExists(RunOnceRegKeyName, "!RalveVanSetup"))
            {
                // wait about a second to give any possible services time to startup to avoid a race condition
                Thread.Sleep(1000);

                // Both stay empty unless the RunOnce value is a non-empty string; an empty
                // executable prevents any launch below.
                string resumeExecutable = string.Empty;
                string resumeCommandLine = string.Empty;

                try
                {
                    object autorunValue = RegistryUtilities.GetRegValue(RunOnceRegKeyName, "!RalveVanSetup");
                    // A non-string value makes the cast throw; the empty catch then leaves both
                    // strings empty, and no resume is launched.
                    string wholeLine = autorunValue != null ? (string)autorunValue : String.Empty;

                    if (!String.IsNullOrEmpty(wholeLine))
                    {
                        List<string> fullLine = wholeLine.Split(new[] { ".exe " }, StringSplitOptions.RemoveEmptyEntries).ToList();

                        // First token has the application
                        resumeExecutable = fullLine[0] ?? String.Empty;
                        fullLine.RemoveAt(0);

                        // Everything after has to be considered the cmd-line parameters
                        resumeCommandLine = fullLine.Any() ? String.Join(" ", fullLine.ToArray()) : String.Empty;
                    }
                }
                catch (Exception) { }

                if (!String.IsNullOrEmpty(resumeExecutable))
                {
                    // The resume command is started without waiting, and this process exits with 3
                    // without running the installer.
                    CoreUtilities.RunProcessAsync(resumeExecutable, resumeCommandLine, false);
                    // Force another exit because reboot IS Required
                    return 3;
                }
            }

            try
            {
                {
                    // InstallResultMain names the working folder after the session GUID, so the
                    // session is started first.
                    Analytics.Session.Controller.StartSession();

                    retState = InstallResultMain(args);
                }
            }
            catch (Exception e)
            {
                // An exception escaping the run is written to the console and the log and turned
                // into Failed, so the cleanup steps below still run.
                Console.WriteLine(e.Message);
                Log.TraceException(e);
                retState = InstallResult.Failed;
            }

            // close analytics if it is running, allowing some additional time to shutdown gracefully
            try
            {
                // Close receives the final result; a failure here is logged but does not change
                // the exit code.
                Analytics.Session.Controller.Close(retState);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to close session controller before exiting");
                Log.TraceException(e);
            }

            // Remove the registry keys of any uninstalled products
            try
            {
                MetaInstallerComponent.RemoveProductRegistryKeysOfUninstalledProducts();
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to remove registry keys of uninstalled products");
                Log.TraceException(e);
            }

            // Console and log summaries are printed only in quiet mode. errorExit is set only for
            // Failed and for unrecognised results, not for the reboot, abort or other listed
            // outcomes.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                switch (retState)
                {
                    case InstallResult.Success:
                        {
                            Console.WriteLine(Resources.Main_Return_Success);
                            Log.TraceMsg(Resources.Main_Return_Success);
                            break;
                        }

                    case InstallResult.Failed:
                        {
                            Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                            Log.TraceErr(Resources.Main_Return_Failure, Log.DefaultLogPath);
                            errorExit = true;
                            break;
                        }

                    case InstallResult.PartialSuccess:
                        {
                            Console.WriteLine(Resources.Main_Return_PartiallyComplete, Log.DefaultLogPath);
                            Log.TraceMsg(Resources.Main_Return_PartiallyComplete, Log.DefaultLogPath);
                            break;
                        }

                    case InstallResult.PartialSuccessAndRebootNeeded:
                        {
                            Console.WriteLine(Resources.Main_Return_RebootRequired);
                            Log.TraceMsg(Resources.Main_Return_RebootRequired);
                            break;
                        }

                    case InstallResult.FailureAndRebootNeeded:
                        {
                            Console.WriteLine(Resources.Main_Return_PartiallyCompleteRebootNeeded, Log.DefaultLogPath);
                            Log.TraceMsg(Resources.Main_Return_PartiallyCompleteRebootNeeded, Log.DefaultLogPath);
                            break;
                        }

                    // These five results share one message, which includes Log.EventReason and the
                    // log path.
                    case InstallResult.UserCanceled:
                    case InstallResult.FileLockReboot:
                    case InstallResult.Aborted:
                    case InstallResult.FailedPrecheck:
                    case InstallResult.AbortedPendingRebootCheck:
                        {
                            Console.WriteLine(Resources.Main_Return_Aborted, Log.EventReason, Log.DefaultLogPath);
                            Log.TraceMsg(Resources.Main_Return_Aborted, Log.EventReason, Log.DefaultLogPath);
                            break;
                        }

                    case InstallResult.MissingCommandLineArgument:
                        {
                            Console.WriteLine(Resources.Main_Return_BadCommandLine);
                            Log.TraceErr(Resources.Main_Return_BadCommandLine);
                            break;
                        }

                    case InstallResult.NewerVersionFound:
                        {
                            Console.WriteLine(Resources.Main_Return_NewerVersion);
                            Log.TraceErr(Resources.Main_Return_NewerVersion);
                            break;
                        }
                    case InstallResult.SuccessRebootNeeded:
                        {
                            Console.WriteLine(Resources.Main_Return_RebootRequired);
                            Log.TraceMsg(Resources.Main_Return_RebootRequired);
                            break;
                        }
                    // Any result not listed above, including a number from Run that no case
                    // matches, is reported as unknown and counted as an error exit.
                    default:
                        {
                            Console.WriteLine(Resources.Main_Return_Unknown, retState);
                            Log.TraceErr(Resources.Main_Return_Unknown, retState);
                            errorExit = true;
                            break;
                        }
                }
            }

            try
            {
                if (errorExit)
                {
                    // The failure log path is appended to the FailedLogs multi-string under the
                    // MetaInstall key.
                    string logPathName = Path.Combine(Log.DefaultLogPath, "RalveVan Installation.log");
                    string[] logFileEntry = new string[] { logPathName };
                    RegistryUtilities.AppendToMultiString(_metaInstallerRegistryKey, "FailedLogs", logFileEntry);
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("Unable to append failure Logs", e.InnerException);
            }

            // The exit code is the numeric InstallResult value.
            return (int)retState;
        }

        /// <summary>
        /// Prepares the process with an admin check, console window handling, a working folder,
        /// type, language and a single-instance lock, then calls Run. The finally block releases
        /// the single-instance mutex on every path once language loading has begun.
        /// </summary>
        private InstallResult InstallResultMain(string[] args)
        {
            // Non-administrators get a warning and Aborted before anything is created. The autorun
            // marker is deleted so that waiting instances are signalled.
            if (!CoreUtilities.IsAdministrator)
            {
                CoreUtilities.ReportWarning(Resources.WarningNotLocalAdmin);
                Console.WriteLine(Resources.Main_Return_NotAnAdmin);
                MetaInstallerApplication.DeleteAutoRunLockFile();
                return InstallResult.Aborted;
            }

            // Check to see if we were started from autorun.Exe or launchdrv.Exe. If not  then check to see if we were started from the command prompt.
            // If not hide the command prompt window(if it exists).
            int processCount = NativeMethods.GetConsoleProcessList(new uint[1], 1);
            // GetConsoleProcessList reports how many processes share this console. A count of 1
            // means the console was created just for this process, as when launched from Explorer,
            // so it is hidden. A count of 0 means the call failed. A count of 2 or more means a
            // shell shares the console, so output stays visible.
            if (1 == processCount)
            {
                // if we were started by double clicking from explorer give the command-prompt window (if it exists) a unique title
                Console.Title = @"*** Obrotro ***";

                // Hide the command-prompt window created by explorer if any
                int windowTimeout = 0;
                // The loop gives the new title up to about 50 ms (5 tries, 10 ms apart) to become
                // findable by FindWindow; after that the window is left as it is.
                do
                {
                    IntPtr hwnd = NativeMethods.FindWindow(null, "*** Obrotro ***");
                    if (hwnd != IntPtr.Zero)
                    {
                        NativeMethods.ShowWindow(hwnd, NativeMethods.SwHide);
                        break;
                    }
                    Thread.Sleep(10);
                    windowTimeout++;
                } while (windowTimeout < 5);

                RunningFromCommandLine = false;
            }
            else if (0 == processCount)
            {
                // Back out if we weren't actually started from a command line
                RunningFromCommandLine = false;
            }
            else
            {
                RunningFromCommandLine = true;
            }

            // For example, the temp path followed by rbt_ and the session GUID in hyphenated "D"
            // form. Only an access failure is caught. The folder becomes both the saved working
            // directory and the process current directory, so relative paths resolve inside it.
            string tempPath = Path.Combine(Path.GetTempPath(), TempFolderPrefix + Analytics.Session.Controller.SessionGuid.ToString("D"));
            try
            {
                Directory.CreateDirectory(tempPath);
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                return InstallResult.Failed;
            }

            InstallationEnvironment.UserPrefs.WorkingDirectory = tempPath;
            Environment.CurrentDirectory = tempPath;

            ArgumentParser preArguments = new ArgumentParser(args);
            // Pre-parsing happens here on a fresh parser, before the type and language are
            // settled. Run pre-parses again later through PreParseArguments.
            preArguments.PreParse();

            // Same fallback as the constructor: the command-line type first, then RalveVan.
            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                preArguments.ParseApplicationType();

                if (ApplicationType == MetainstallerApplicationType.Unknown)
                {
                    ApplicationType = MetainstallerApplicationType.RalveVan;
                }
            }

            try
            {
                // load the languages
                Resources.Culture = CultureInfo.CreateSpecificCulture(LanguageSelector.GetName());

                // set up the application-specific strings
                SetLanguage();

                // Run executes only when the MSI global mutex is free and this process created the
                // single-instance mutex. An exception from Run becomes Failed after an error
                // report, and Run's integer codes are cast straight back to InstallResult.
                if (!MsiGlobalMutexHelper.IsLocked && GetSingleInstanceMutex())
                {
                    try
                    {
                        return (InstallResult)Run(args);
                    }
                    catch (Exception ex)
                    {
                        CoreUtilities.ReportError(ex);
                        Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                        return InstallResult.Failed;
                    }
                }
                else
                {
                    // The log is initialised here under its own name, because Run, which normally
                    // sets logging up, is not reached. The error dialog is skipped in quiet mode.
                    Log.Init("MetaInstallerStartError");
                    Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                    if (InstallUIMode.Quiet != InstallationEnvironment.UserPrefs.UIMode)
                    {
                        CoreUtilities.ReportError(Resources.Main_Return_MutexAlreadyLocked);
                    }
                    return InstallResult.Failed;
                }
            }
            finally
            {
                // Runs on every exit from the try, including after a failed acquire, where it
                // closes the handle that GetSingleInstanceMutex still stored.
                ReleaseSingleInstanceMutex();
                Log.TraceMsg("MetaInstaller terminating");
            }
        }

        /// <summary>
        /// Overridable hook that Run calls after the install directory is set; the default
        /// pre-parses the arguments again with a new parser.
        /// </summary>
        protected virtual void PreParseArguments(string[] args)
        {
            ArgumentParser arguments = new ArgumentParser(args);
            arguments.PreParse();
        }

        /// <summary>
        /// Release the single instance mutex.
        /// </summary>
        public static void ReleaseSingleInstanceMutex()
        {
            // The field is cleared after Close, so later calls, such as the one from Dispose after
            // InstallResultMain has already released the mutex, do nothing.
            if (null != _singleInstanceMutex)
            {
                _singleInstanceMutex.Close();
                _singleInstanceMutex = null;
            }
        }

        /// <summary>
        /// Grab the single instance mutex (we don't currently handle multiple MetaInstallers running.
        /// </summary>
        /// <returns></returns>
        public static bool GetSingleInstanceMutex()
        {
            bool createdNew;

            // With initiallyOwned set to true, createdNew is true only when no other handle to the
            // named mutex exists, and only then is it owned. The handle is stored either way so
            // that ReleaseSingleInstanceMutex can close it.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);

            if (!createdNew)
            {
                Log.TraceErr(
                    "Failed to get ownership of the MetaInstaller single instance Mutex.  So exiting.");
            }
            return createdNew;
        }

        /// <summary>
        /// The default passes every startup check. A non-Success result from an override stops Run
        /// before the installer or wizard runs, and that result is recorded as the exit code.
        /// </summary>
        protected virtual InstallResult PerformStartupChecks()
        {
            return InstallResult.Success;
        }

        private void RunApplication()
        {
            // register the error handling helpers (SHOULD ONLY BE DONE ONCE AT START OF PROCESS)
            ErrorIdHelper.RegisterExceptionIdentityHelper(CoreUtilities.GenerateErrorIdFromException);
            // Each Run path calls RunApplication at most once and then returns, so these
            // registrations are made once.
            ExceptionHelper.RegisterExceptionMessageGenerator(CoreUtilities.GenerateFriendyErrorMessage);
            ErrorViewModel.RegisterErrorReportHelper(CoreUtilities.MetainstallerErrorReportHelper);

            // In normal mode Run has already shown the splash, which makes this a no-op; in quiet
            // mode it is never shown.
            ShowSplashScreen();

            MetaInstallerWpfApplication app = new MetaInstallerWpfApplication(this);

            // Normally these are set in the command line and parsed, but when resuming a pre-reboot  session
            // we don't actually parse them agian.
            if (RestartAfterReboot)
            {
                SetupApplicationNames(ApplicationType);
            }

            // Startup main window, and run until closed.
            app.Run();
        }

        /// <summary>
        /// Returns 0 or an InstallResult value on most paths, and fixed codes 1, 6, 9, 10 and 12 on
        /// specific early failures; InstallResultMain casts the number back to InstallResult.
        /// Component groups must exist before resume and upgrade selection, and the previous
        /// ExitCode value is deleted before the action phase writes a new one.
        /// </summary>
        private int Run(string[] args)
        {
            int preInstallOperationResult;

            // register the default install dir
            {
                MetaInstallerComponent mic = (MetaInstallerComponent)InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
                // An installed version's directory wins. SearchOldInstallLocations is consulted
                // only when none is installed, and a null or empty answer leaves the preference
                // untouched.
                if (mic.AVersionIsInstalled)
                {
                    InstallationEnvironment.UserPrefs.InstallDirectory = mic.InstalledDirectory;
                }
                else
                {
                    // see if we can find any known product path
                    {
                        string oldPath = SearchOldInstallLocations();
                        if (!String.IsNullOrEmpty(oldPath))
                        {
                            InstallationEnvironment.UserPrefs.InstallDirectory = oldPath;
                        }
                    }
                }
            }

            // may need more preparsing
            PreParseArguments(args);

            // this is _LATE_ since we need to make sure command line parsing is complete.
            InstallationEnvironment.Manager.ReadUserPreferencesAndInitLog("RalveVanSetup");

            // Exits with 9 before any UI when unprocessed reboot requests exist. The first
            // argument says whether the run is quiet, and the second whether rebooting is allowed.
            if (CoreUtilities.RebootNeeded(
                InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet,
                !InstallationEnvironment.UserPrefs.NoReboot,
                "obrotro"))
            {
                Log.TraceMsg("Terminating early due to unprocessed reboot requests.");
                return 9;
            }

            try
            {
                // This first OS check runs before component groups exist and returns 10 on
                // failure; the check is repeated later together with the admin and downgrade
                // checks.
                VerifyOSVersion();
            }
            catch (MetaInstallerException mie)
            {
                CoreUtilities.ReportError(mie.Message);
                return 10;
            }

            // The groups come from the subclass's DefaultInstallationComponentGroups; a nonzero
            // result from CreateComponentGroups ends Run.
            preInstallOperationResult = CreateComponentGroups(DefaultInstallationComponentGroups);
            if (preInstallOperationResult != 0)
            {
                return preInstallOperationResult;
            }

            // Applications can over-ride this function to handle custom arguments.
            if (!RestartAfterReboot)
            {
                try
                {
                    ParseArguments(args);
                }
                catch (Exception e)
                {
                    // An exception carrying Data["ShowHelp"] set to true switches to help mode and
                    // returns 0. Any other parse failure logs the arguments and preferences and
                    // returns 6.
                    if (e.Data.Contains("ShowHelp") && (bool)e.Data["ShowHelp"])
                    {
                        InstallationEnvironment.InstallationMode = InstallMode.Help;
                        return 0;
                    }
                    else
                    {
                        Log.TraceErr("The following command line arguments were specified: '{0}'", string.Join(", ", args));
                        Log.TraceErr("Error whilst parsing arguments: {0}", e.ToString());
                        InstallationEnvironment.UserPrefs.LogAllUserPreferences("invalid-cmdline");
                        return 6;
                    }
                }
            }

            if (args.Length > 0)
            {
                Log.TraceMsg("Commandline arguments: {0}", string.Join(", ", args));
            }
            // A new Unity container is created here and shared with both common library
            // initialisations below.
            InstallationEnvironment.Container = new UnityContainer();
            Obrotro.Console.Common.ICommonLog logger = new Obrotro.Console.Common.NullLog();
            CommonInitialization.Initialize(InstallationEnvironment.Container,
                "XDMetaInstaller",
                GetType().Assembly.GetName().Version.ToString(),
                "XDMI",
                logger);

            // In normal UI mode the result of the license check is not acted on; in other modes a
            // failed license server check ends Run with 12.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Normal)
            {
                ShowSplashScreen();
                InstallationEnvironment.LicenseServerData.CheckLicenseServerCompatibility();

                // install the Obrotro console common controls library
                CommonControlsInitialization.Initialize(InstallationEnvironment.Container, Dispatcher.CurrentDispatcher, ApplicationNameWithVersion);
                AutoDataTemplateResourceDictionary.LoadAutoDataTemplates(
                    Assembly.GetAssembly(typeof(Obrotro.MetaInstaller.UI.Common.ViewModels.BaseViewModel)));
            }
            else
            {
                // Check LS compatibility, and fail if we can't install Platinum license
                if (!InstallationEnvironment.LicenseServerData.CheckLicenseServerCompatibility())
                {
                    Log.TraceErr(Resources.ExpressLicenseCausesAbort);
                    Console.WriteLine(Resources.ExpressLicenseCausesAbort);
                    return 12;
                }
            }

            // when resuming after a reboot, reselect the groups that were being installed
            if (RestartAfterReboot)
            {
                InstallationEnvironment.UserPrefs.WorkingDirectory = System.Environment.CurrentDirectory;
                // The preselection is rebuilt from scratch. A group is chosen when its
                // assembly-qualified type name appears in ResumingGroups, so renaming or moving a
                // group class stops it from matching on resume.
                InstallationEnvironment.UserPrefs.PreselectedComponents.Clear();

                foreach (InstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                {
                    string fqn = group.GetType().AssemblyQualifiedName;

                    if (InstallationEnvironment.UserPrefs.ResumingGroups.Contains(fqn))
                    {
                        InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                    }
                }

                InstallationEnvironment.UserPrefs.LogAllUserPreferences("after-install-resume");
            }
            else
            {
                // Probe for a virtual machine environment and cache the results
                Log.TraceMsg("Checking for Virtual Machine environment and caching the results...");
                // The probe results are stored in the user preferences for later reads.
                InstallationEnvironment.UserPrefs.IsVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.Any);
                InstallationEnvironment.UserPrefs.IsVMWareVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.VMWare);

                Log.TraceMsg("Computer Name: {0}", CoreUtilities.GetFqdnForLocalhost());
                Log.TraceMsg("MetaInstaller Version: {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                Log.TraceMsg("Product Type: {0}", ApplicationType);
                Log.TraceMsg("Operating System: {0}", InstallationEnvironment.OSVersion.ToString());
                Log.TraceMsg("User: {0}", WindowsIdentity.GetCurrent().Name);

                // Comes from the subclass. Any non-null string, even an empty one, is reported and
                // ends Run with 1.
                string specifiedErr = CheckSpecifiedComponents;
                if (specifiedErr != null)
                {
                    CoreUtilities.ReportError(specifiedErr);
                    return 1;
                }

                // log again, in case args were incorporated into userprefs
                InstallationEnvironment.UserPrefs.LogAllUserPreferences("after-process-cmdline");
            }

            Log.TraceMsg("ScreenReader enabled? {0}", ScreenReader.Enabled);

            // Upgrade handling is skipped when resuming. An incompatible product throws here; the
            // exception escapes Run and becomes Failed in InstallResultMain.
            if (InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                if (InstallationEnvironment.Manager.SearchForIncompatibleProducts())
                {
                    throw new MetaInstallerException(Resources.PvdUnsupportedComponent, "CmdLineUnsupportedComponent");
                }

                // Force upgrades of components that have an old version installed
                bool haveSelectedComponents = InstallationEnvironment.UserPrefs.PreselectedComponents.Count != 0;
                // When something is already preselected, groups marked DoNotForceUpgrade are left
                // out; otherwise every group is checked. A group is added when the plain status
                // shows some version installed and the versioned status reports
                // OldVersionInstalled.
                foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                {
                    if (haveSelectedComponents && group.DoNotForceUpgrade)
                    {
                        continue;
                    }
                    if (group.InstallationStatus(false) != InstallState.NotInstalled
                        && InstallState.OldVersionInstalled == group.InstallationStatus(true))
                    {
                        InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                        Log.TraceMsg("Component {0} needs upgrading", group.Name);
                    }
                }

                // With nothing to upgrade, the run becomes a normal one. Outside quiet mode the
                // maintenance page decides the mode, and cancelling it ends Run with 0.
                if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0)
                {
                    // back out of the upgrade. There's nothing installed that can be upgraded, so we should install
                    // everything we can and backout of the upgrade.
                    InstallationEnvironment.Upgrading = false;
                    Log.TraceMsg("No components need upgrading, reverting to standard installation");

                    if (InstallUIMode.Quiet != InstallationEnvironment.UserPrefs.UIMode)
                    {
                        DeleteAutoRunLockFile();
                        InstallMode? installMode = ShowArpPage();
                        // The user cancelled, so cancel the action
                        if (installMode == null)
                        {
                            return 0;
                        }
                        else
                        {
                            InstallationEnvironment.InstallationMode = (InstallMode)installMode;
                        }
                    }
                }
                else
                {
                    Log.TraceMsg("Upgrade check, {0} components need upgrading", InstallationEnvironment.UserPrefs.PreselectedComponents.Count);
                }
            }

            // allow all groups to do any required initialization before showing the install page
            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
            {
                // Every available group initialises before the Install-only default path change
                // below.
                group.PerformPreOperationInitialization();
            }

            // this must be done post initialization in order for the Install/Repair/Uninstall choice to have been stored
            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                try
                {
                    // Any exception from the path change ends Run with 1.
                    InstallationEnvironment.Manager.ModifyComponentDefaultPath();
                }
                catch (Exception)
                {
                    return 1;
                }
            }

            // Removes the previous run's ExitCode value. A missing key is skipped, and a failed
            // delete, such as a missing value, is ignored.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(_metaInstallerRegistryKey, true);
            if (rk != null)
            {
                try
                {
                    rk.DeleteValue(_metaInstallerExitCode);
                }
                catch (Exception)
                {
                    // We might not have access rights. No need to handle exception here.
                }
                rk.Close();
            }

            if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
            {
                // In Remove mode, a quiet run acts directly and any other mode runs the wizard.
                InstallResult retState = InstallResult.Success;

                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
                {
                    Log.TraceMsg("Starting quiet uninstallation");
                    retState = DoInstallerAction();
                    // The registry gets the raw result, while the process returns
                    // SuccessRebootNeeded as PartialSuccessAndRebootNeeded. For example, a quiet
                    // removal that needs a reboot stores the SuccessRebootNeeded number but exits
                    // with the PartialSuccessAndRebootNeeded number.
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)retState, RegistryValueKind.DWord);
                    if (retState == InstallResult.SuccessRebootNeeded)
                    {
                        retState = InstallResult.PartialSuccessAndRebootNeeded;
                    }
                    return (int)retState;
                }

                RunApplication();
                RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)retState, RegistryValueKind.DWord);
                return (int)retState;
            }
            else
            {
                InstallResult retState = InstallResult.Success;

                // set to specifed install mode if:
                // - install is not specifically resuming
                // - AND no components preselected
                // - AND base product is already installed (and should be upgraded)
                // - AND ARP page not wanted (when restarting in ARP mode we don't want to return back to the ARP page)
                // - AND InstallMode is not being forced to reconfigure
                // we're probably installing a non-base component that needs to know about the base component choices
                // do this last since we need pre-configuration done to know if installed codes are available
                try
                {
                    // first of all, verify we're not running as non-admin! (If we are, we may have side-effects like
                    // creating the Metainstaller registry key.
                    VerifyIsLocalAdmin();
                    VerifyOSVersion();
                    VerifyNotDowngrade();
                }
                catch (Exceptions.MetaInstallerException e)
                {
                    // A failure in any of the three checks reports the message, signals waiting
                    // autorun instances, and records and returns 10.
                    CoreUtilities.ReportError(e.Message);
                    DeleteAutoRunLockFile();
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, 10, RegistryValueKind.DWord);
                    return 10;
                }

                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
                {
                    Log.TraceMsg("Starting silent installation");
                    // Startup checks run after the admin, OS and downgrade checks; a failure is
                    // recorded and returned without running the installer.
                    InstallResult startupResult = PerformStartupChecks();
                    if (InstallResult.Success != startupResult)
                    {
                        DeleteAutoRunLockFile();
                        RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)startupResult, RegistryValueKind.DWord);
                        return (int)startupResult;
                    }
                    retState = DoInstallerAction();
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)retState, RegistryValueKind.DWord);
                    // The post-install task runs only on Success or SuccessRebootNeeded, before
                    // the reboot result is remapped as in quiet removal.
                    if ((retState == InstallResult.Success) || (retState == InstallResult.SuccessRebootNeeded))
                    {
                        LaunchPostInstallTask();
                    }

                    if (retState == InstallResult.SuccessRebootNeeded)
                    {
                        retState = InstallResult.PartialSuccessAndRebootNeeded;
                    }
                    return (int)retState;
                }
                else
                {
                    if (!InstallationEnvironment.UserPrefs.InstallationResuming && !InstallationEnvironment.Upgrading)
                    {
                        IInstallableComponent mComponent = InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
                        // Cancelling the page records Success and returns 0; choosing a mode
                        // replaces InstallationMode before the media check below.
                        if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0
                            && mComponent.AlreadyInstalled
                            && (InstallationEnvironment.InstallationMode != InstallMode.Reconfigure)
                            )
                        {
                            DeleteAutoRunLockFile();
                            InstallMode? installMode = ShowArpPage();

                            // The user cancelled, so cancel the action
                            if (null == installMode)
                            {
                                RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)InstallResult.Success, RegistryValueKind.DWord);
                                return 0;
                            }
                            else
                            {
                                InstallationEnvironment.InstallationMode = (InstallMode)installMode;
                            }
                        }
                    }

                    // In Install mode the wizard starts only if the media check passes; otherwise
                    // the code goes straight to recording the result. Other modes need no media
                    // check.
                    if (InstallationEnvironment.InstallationMode != InstallMode.Install
                        || CheckMedia.CheckAndPromptForMedia())
                    {
                        InstallResult startupResult = PerformStartupChecks();
                        if (InstallResult.Success != startupResult)
                        {
                            DeleteAutoRunLockFile();
                            RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)startupResult, RegistryValueKind.DWord);
                            return (int)startupResult;
                        }
                        RunApplication();
                    }
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)retState, RegistryValueKind.DWord);
                    return (int)retState;
                }
            }
        }

        /// <summary>
        /// Runs the post-install tasks, if any have been specified.
        /// </summary>
        private static void LaunchPostInstallTask()
        {
            // Run the extracted post-install command if one has been specified
            try
            {
                // The task is split at the first space: "setup.exe /quiet /log x" gives command
                // "setup.exe" and parameters "/quiet /log x". A task with no space runs with no
                // arguments. The process is started without waiting, and any failure is ignored.
                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.PostInstallTask))
                {
                    // Extract the command-line into the command + list of parameters
                    string postInstallTask = InstallationEnvironment.UserPrefs.PostInstallTask;
                    string command, parameters;

                    int space = postInstallTask.IndexOf(' ');
                    if (-1 != space)
                    {
                        command = postInstallTask.Substring(0, space);
                        parameters = postInstallTask.Substring(space + 1);
                    }
                    else
                    {
                        command = postInstallTask;
                        parameters = string.Empty;
                    }

                    Log.TraceMsg("Launching post install task {0} with parameters {1}", command, parameters);

                    Process installProcess = new Process();

                    installProcess.StartInfo.FileName = command;

                    if (!String.IsNullOrEmpty(parameters))
                        installProcess.StartInfo.Arguments = parameters;

                    // issue the command
                    installProcess.Start();
                }
            }
            catch (Exception)
            {
                // do nothing in case this fails, not fatal
            }

            // Run the Controller post-install task if one has been specified in the registry
            try
            {
                // The second task, read from the Controller subkey, runs through RunProcessSync
                // whether or not the first task existed or succeeded; any error is only logged.
                RegistryKey appsReg =
                Registry.LocalMachine.OpenSubKey(
                        @"Software\Obrotro\Obrotro Desktop Delivery Controller",
                        false);

                if (null != appsReg)
                {
                    object task = appsReg.GetValue("PostInstallTask");
                    if (task != null)
                    {
                        CoreUtilities.RunProcessSync(task.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // do nothing in case this fails, not fatal
                Log.TraceErr("Error {0} while trying to run post-install task", ex.Message);
            }
        }

        /// <summary>
        /// Builds each group by reflection from its type name, passing the installation manager as
        /// the only constructor argument, and adds it to AvailableInstallationGroups. An unknown
        /// name makes Type.GetType return null, so CreateInstance throws and the catch reports the
        /// problem. Returns 1 on any failure, or for an empty list outside Uninstall and Remove,
        /// and 0 otherwise.
        /// </summary>
        private static int CreateComponentGroups(Collection<string> groups)
        {
            try
            {
                // having no component groups is only acceptable when uninstalling or removing.
                if ((groups.Count == 0) && InstallationEnvironment.InstallationMode != InstallMode.Uninstall
                                        && InstallationEnvironment.InstallationMode != InstallMode.Remove)
                {
                    return 1;
                }

                object[] args = { InstallationEnvironment.Manager };

                foreach (string group in groups)
                {
                    Type type = Type.GetType(group);
                    InstallationEnvironment.AvailableInstallationGroups.Add((IInstallableComponentGroup)Activator.CreateInstance(type, args));
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Cannot create component groups, exception is {0}", ex.Message);

                if (RunningFromCommandLine)
                {
                    Console.Write(Resources.ProblemStarting);
                }
                else
                {
                    CoreUtilities.ReportError(Resources.ProblemStarting);
                }
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Do the entire installer task.
        /// </summary>
        /// <returns></returns>
        private static InstallResult DoInstallerAction()
        {
            // In Install mode the media is checked first, and FailedMedia is returned without
            // acting if it is missing.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install
                && !CheckMedia.CheckAndPromptForMedia())
            {
                Log.TraceErr("Installation media cannot be found");
                return InstallResult.FailedMedia;
            }

            Log.TraceMsg("Installation manager is taking action " + InstallationEnvironment.InstallationMode);
            // An empty preselection means every available group is acted on; otherwise only the
            // preselected groups are.
            ICollection<IInstallableComponentGroup> selectedComponentsGroup =
                (0 == InstallationEnvironment.UserPrefs.PreselectedComponents.Count
                 ? InstallationEnvironment.AvailableInstallationGroups
                 : InstallationEnvironment.UserPrefs.PreselectedComponents);

			// CHECK FOR BOGUS ENVIRONMENT CONFIGURATION
	        var warnings = new List<string>();
	        // Environment warnings are only logged; they never stop the action.
	        selectedComponentsGroup.ForEach(g => warnings.AddRange(g.CheckForEnvironmentIssues()));
	        if (warnings.Any())
			{
				Log.TraceErr("WARNING: Environment issues found. These may prevent the product for operating properly.");
				warnings.ForEach(x => Log.TraceErr(x));
			}

			// run the actual installation manager
			InstallResult retState = InstallationEnvironment.Manager.DoAction(selectedComponentsGroup);
            Log.TraceMsg("InstallationManager returned {0}", retState);
            switch (retState)
            {
                case InstallResult.SuccessRebootNeeded:
                case InstallResult.PartialSuccessAndRebootNeeded:
                case InstallResult.FailureAndRebootNeeded:
                    {
                        // Reboot-type results either trigger an automatic reboot or, with NoReboot
                        // set in Install mode, call RemovedHadronFiles with the numeric result.
                        // Success and other results are only logged, and the result is returned
                        // unchanged in every case.
                        if (InstallationEnvironment.UserPrefs.NoReboot)
                        {
                            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                            {
                                CoreUtilities.RemovedHadronFiles((int)retState);
                            }
                        }
                        else
                        {
                            Log.TraceMsg("About to initiate auto-reboot");
                            CoreUtilities.Reboot(retState);
                        }
                        break;
                    }

                case InstallResult.Success:
                    Log.TraceMsg("InstallationManager action was SUCCESSFUL");
                    break;

                default:
                    {
                        Log.TraceMsg("InstallationManager action was " + retState.ToString("G"));
                        break;
                    }
            }

            return retState;
        }
        private static void VerifyIsLocalAdmin()
        {
            // first of all, make sure we're not running as non-admin!
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Unlike the IsAdministrator check in InstallResultMain, this throws a
            // MetaInstallerException, which Run reports and turns into exit code 10.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new MetaInstallerException(Resources.WarningNotLocalAdmin, "NotLocalAdmin");
            }
        }

        private static void VerifyOSVersion()
        {
            Log.TraceMsg("Is 64bit processor architecture: {0}", InstallationEnvironment.IsX64());

            if (!InstallationEnvironment.IsSupportedOS)
            {
                // This platform is not supported, so make sure the MetaInstaller
                // knows this if it is going to be displayed in the UI
                if (InstallationEnvironment.UserPrefs.IsServerVdi)
                {
                    InstallationEnvironment.UserPrefs.IsServerVdi = false;
                }

                // The message depends on IsVdaMetaInstaller; both exceptions carry the id
                // InvalidPlatform, and Run turns them into 10.
                if (CoreUtilities.IsVdaMetaInstaller)
                {
                    throw new MetaInstallerException(string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.WarningBadVdaOSVersion),
                            "InvalidPlatform");
                }
                else
                {
                    throw new MetaInstallerException(string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.WarningBadOSVersion),
                            "InvalidPlatform");
                }
            }
        }
        private static void VerifyNotDowngrade()
        {
            MetaInstallerComponent mic = (MetaInstallerComponent)InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
            // Installing over the same or an older installed version passes; only a strictly newer
            // installed version throws. For example, installed 7.2 blocks this 7.1.
            if (mic.AVersionIsInstalled && (mic.InstalledProductVersion > mic.ThisProductVersion))
            {
                throw new MetaInstallerException(Resources.FailureUpgrade, "CannotDowngrade");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes the cleanup run once per instance. It hides the splash and closes the
            // single-instance mutex, which does nothing if InstallResultMain already released it.
            if (_needsDisposing)
            {
                HideSplashScreen();
                ReleaseSingleInstanceMutex();
                _needsDisposing = false;
            }
        }

        private bool _needsDisposing = true;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// InstallResultMain calls this after Resources.Culture is set, to load the
        /// application-specific strings.
        /// </summary>
        public abstract void SetLanguage();

        // Create list of incompatible products.
        protected abstract Collection<ProductMsiInfo> CreateIncompatibleProductsList();

        public abstract MainWindowViewModel CreateWizardViewModel();

        /// <summary>
        /// Run treats null as a cancel and otherwise adopts the returned mode as InstallationMode.
        /// </summary>
        public abstract InstallMode? ShowArpPage();

        /// <summary>
        /// Run calls this unless resuming after a reboot. An exception with Data["ShowHelp"] set to
        /// true switches to help mode; any other exception makes Run return 6.
        /// </summary>
        protected abstract void ParseArguments(string[] args);

        /// <summary>
        /// The MetaInstaller uses RunOnce to store a value to cause a user resume to happen post-reboot
        /// At this point it should be removed.
        /// </summary>
        private const string RunOnceRegKeyName = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        /// <summary>
        /// Registry key holding the ExitCode value written by Run and the FailedLogs value appended
        /// by Main.
        /// </summary>
        private const string _metaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";

        /// <summary>
        /// Deleted in Run before the action phase and written again on each path after that.
        /// </summary>
        private const string _metaInstallerExitCode = "ExitCode";

        /// <summary>
        /// Backing cache for ApplicationType; null means the registry has not been read yet.
        /// </summary>
        private static MetainstallerApplicationType? _applicationType;

        /// <summary>
        /// Array of internal list of component_group types the metainstaller tests for.
        /// </summary>
        protected abstract Collection<string> DefaultInstallationComponentGroups { get; }
    }
}
