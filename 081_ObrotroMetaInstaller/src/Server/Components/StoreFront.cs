using System.Collections.Generic;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

using System;
using System.Text;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using Obrotro.MetaInstaller.Analytics;
using static Obrotro.MetaInstaller.Analytics.Session;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// This maps the JSON error file that StoreFront setup writes next to its log; the member names
    /// must match the JSON keys exactly.
    /// </summary>
    [DataContract]
    public class ErrorSF
    {
        [DataMember(Name = "errorMessage")]
        public string Message { get; set; }
        [DataMember(Name = "errorCode")]
        public string Code { get; set; }
        [DataMember(Name = "errorLogFile")]
        public string MsiLogFile { get; set; }
        [DataMember(Name = "mode")]
        public string InstallMode { get; set; }
    }

    /// <summary>
    /// StoreFront component
    /// </summary>
    public sealed class StoreFrontComponent : InstallableComponent
    {
        /// <summary>
        /// Presence of DisplayVersion under this uninstall key is the only signal used to tell
        /// whether StoreFront is installed.
        /// </summary>
        private const string StoreFrontWinUninstallRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{79FFED9F-5F4C-4BEC-B86E-6CD532CEC46D}";
        private const string DisplayVersionKeyName = "DisplayVersion";
        private const string UninstallStringKeyName = "UninstallString";

        private const string StoreFrontInstallerExeName = @"StoreFront\ObrotroStoreFront-x64.exe";

        private const string WiUpgradeCode = "{6D776606-160F-428F-8852-BDFBEC55CDB9}";

        private const string StoreFrontManagementRegKey = "SOFTWARE\\Obrotro\\DeliveryServicesManagement";
        private const string StoreFrontInstallRegKey = "SOFTWARE\\Obrotro\\DeliveryServices";

        private const string IndstallDirKeyName = "InstallDir";

        private const string DefaultLogFilePath = "Windows\\Temp\\StoreFront";
        private const string DefaultLogFilePrefix = "Obrotro-DeliveryServicesSetupConsole-";
        private const string DefaultTroubleshootingArticle = "https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html";
        /// <summary>
        /// The state is cached lazily, and Install and Remove reset it to null to force a fresh
        /// check.
        /// </summary>
        private bool? _alreadyInstalled;
        private bool? _aVersionIsInstalled;

        public static string StoreFrontInstallerPath
        {
            get { return Path.Combine(InstallationEnvironment.CDRoot, StoreFrontInstallerExeName); }
        }

        private static string StoreFrontInstalledPath
        {
            get { return GetInstallDirectory(StoreFrontInstallRegKey, IndstallDirKeyName); }
        }

        private static string StoreFrontManagementInstalledPath
        {
            get { return GetInstallDirectory(StoreFrontManagementRegKey, IndstallDirKeyName); }
        }

        public StoreFrontComponent(InstallationManager manager) : base(manager) { }

        private static string GetInstallDirectory(string key, string keyName)
        {
            return RegistryUtilities.GetRegValue(key, keyName) as string ?? string.Empty;
        }
        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        /// <override>MetaInstallerComponent.Name</override>
        public override string Name
        {
            get { return Resources.ComponentStoreFront; }
        }

        /// <summary>
        /// Performs a check to see if we are already installed or not
        /// </summary>
        /// <override>InstallableComponent.AlreadyInstalled</override>
        public override bool AlreadyInstalled
        {
            get
            {
                if (!_alreadyInstalled.HasValue)
                {
                    // Defaults to not installed, so an unexpected exception logged below leaves
                    // the component selectable.
                    _alreadyInstalled = false;

                    // Check for StoreFront installation via UninstallString value.
                    object versionString = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, DisplayVersionKeyName);

                    if (null != versionString)
                    {
                        try
                        {
                            // We are outside the installation context right now, so we cannot use ProductVersion instead.
                            Version storeFrontInstalledVersion = new Version((string)versionString);
                            // Version parsing throws on a malformed DisplayVersion, and that error
                            // reaches the generic catch.
                            Version mediaVersion = MetaInstallerComponent.GetMediaVersion(true);

                            if (mediaVersion != null)
                            {
                                Log.TraceMsg("Found media version {0}", mediaVersion.ToString());

                                // The media can have additional build and/or patch information that makes it look
                                // like it is a higher version than in fact. The third digit reflects the current
                                // Version.Build so as to prevent this happening the media version build is zeroed.
                                Version trimmedMediaVersion = new Version(mediaVersion.Major, mediaVersion.Minor, mediaVersion.Build, 0);
                                Version trimmedStoreFrontInstalledVersion = new Version(storeFrontInstalledVersion.Major, storeFrontInstalledVersion.Minor, storeFrontInstalledVersion.Build, 0);

                                if (trimmedMediaVersion.CompareTo(trimmedStoreFrontInstalledVersion) <= 0)
                                {
                                    Log.TraceMsg("StoreFront version {0} is already installed", storeFrontInstalledVersion.ToString());
                                    _alreadyInstalled = true;
                                }
                                else
                                {
                                    Log.TraceMsg("Found StoreFront version {0}, will be updated", storeFrontInstalledVersion.ToString());
                                    _alreadyInstalled = false;
                                }
                            }
                            else
                            {
                                // This indicates a corrupt installation folder.
                                // Since there is no way we can continue with the installation (or the user
                                // doesn't know how to verify the version of installed StoreFront (corrupted installation)),
                                // simply return true to prevent component from being selected for installation.
                                Log.TraceMsg("Unable to determine product media version due to missing ProductVersion.txt"); 
                                _alreadyInstalled = true;
                            }
                        }
                        catch (FileNotFoundException)
                        {
                            // A missing media file is reported, and the component is then marked
                            // installed so that it is not selected.
                            CoreUtilities.ReportMissingMediaFile(StoreFrontInstallerPath, string.Empty);
                            _alreadyInstalled = true;
                        }
                        catch (Exception e)
                        {                           
                            CoreUtilities.ReportError(e);
                        }
                    }
                }

                return _alreadyInstalled.Value;
            }
        }

        /// <summary>
        /// Check for presence of an auto-deployment (A) version.
        /// </summary>
        /// <returns>true if an A version is installed</returns>
        public override bool AVersionIsInstalled
        {
            get
            {
                if (!_aVersionIsInstalled.HasValue)
                {
                    // Look in the registry
                    _aVersionIsInstalled = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, DisplayVersionKeyName) != null;
                }

                // If there's no A version, and this is a MSP upgrade, then look for WebInterface,
                // and if found offer StoreFront for installation
                if ((_aVersionIsInstalled == false) && InstallationEnvironment.Upgrading)
                {
                    // Reached only on an upgrade without StoreFront: an installed WebInterface
                    // counts as an A version so that StoreFront is offered. This lookup is not
                    // cached when the first result was false, so it repeats on each call.
                    _aVersionIsInstalled = Msi.IsUpgradeCodeInstalled(WiUpgradeCode, MsiVersion.Min, MsiVersion.Max);
                    if (_aVersionIsInstalled.GetValueOrDefault())
                    {
                        Log.TraceMsg("WebInterface found on the machine, will install StoreFront during upgrade");
                    }
                }

                return _aVersionIsInstalled.GetValueOrDefault();
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 352.3894666666667;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 0.00103333333333333;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 90;
            }
        }

        /// <summary>
        /// Determine whether we can install on this OS.
        /// Component should not be installable on workstation OS SKUs
        /// </summary>
        /// <returns>True if not workstation OS SKU, false if supported</returns>
        /// <override>InstallableComponent.CanInstallOnThisMachine</override>
        public override bool CanInstallOnThisMachine()
        {
            // StoreFront can't be installed on a workstation SKU.
            return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
        }

        /// <summary>
        /// Log any dependencies unique to StoreFront component
        /// </summary>
        /// <override>InstallableComponent.InitializeDependencies</override>
        protected override void InitializeDependencies()
        {
            // StoreFront setup needs .NET 4.7.1 and IIS in place before it runs.
            Dependencies.Add(Manager.GetComponent<DotNet471Component>());
            Dependencies.Add(Manager.GetComponent(typeof(IisComponent)));
        }

        public override void Remove(InstallationContext context)
        {
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("SRVcomSF", "remove", GetType().Name);
            pkgEvent.Succeeded = false;

            // Reset tracking; effectively GetState
            _aVersionIsInstalled = null;
            // Cleared before running so that the next query reflects the state after removal.
            _alreadyInstalled = null;

            // Check for StoreFront installation via UninstallString value.
            object uninstallStringValue = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, UninstallStringKeyName);

            if (null != uninstallStringValue)
            {
                string uninstallString = (string)uninstallStringValue;
                StringBuilder commandLineBuilder = new StringBuilder();
                
                // Force StoreFront setup to run silently (uninstall operation)
                commandLineBuilder.Append(@"-silent ");

                // The log goes under Windows\Temp\StoreFront on the system drive, named with a
                // timestamp to the second so that each run gets its own file.
                string storefrontLogPath = Path.GetPathRoot(Environment.SystemDirectory) + DefaultLogFilePath;
                string logFilePrefix = DefaultLogFilePrefix + DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss", CultureInfo.InvariantCulture) + ".txt";
                string logFilePath = Path.Combine(storefrontLogPath, logFilePrefix);

                // Specifies setup log path and filename.
                commandLineBuilder.Append(@" -logfile """);
                commandLineBuilder.Append(logFilePath);
                commandLineBuilder.Append(@"""");

                string arguments = commandLineBuilder.ToString();

                Log.TraceMsg("About to remove StoreFront with parameters: {0}",arguments);

                int retCode;
                ComponentInstallException ex = new ComponentInstallException();
                try
                {
                    retCode = CoreUtilities.RunProcessSync(uninstallString, arguments);
                    pkgEvent.ReturnCode = retCode;
                }
                catch (Exception exc)
                {
                    Log.TraceErr(exc.Message);
                    // An HResult of zero gives no useful code, so the exception's hash code is
                    // used in its place to keep the event code nonzero.
                    if(exc.HResult != 0)
                    {
                        Session.Controller.ClosePkgEvent(pkgEvent, exc.HResult, "exception:" + exc.Message, false);
                    }
                    else
                    {
                        Session.Controller.ClosePkgEvent(pkgEvent, exc.GetHashCode(), "exchash:" + exc.Message, false);
                    }
                    string failureMessage = Resources.StorefrontFailureDefaultMessage;
                    ex.ComponentFailureReason = failureMessage;
                    ex.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                    ex.ComponentLog = logFilePath;
                    throw ex;
                }

                // Exit code 0 returns at once without checking for the JSON error file; only 3010
                // falls through to that check.
                if ((int)ProcessReturnCode.Success == retCode)
                {
                    pkgEvent.Succeeded = true;
                    Session.Controller.ClosePkgEvent(pkgEvent, retCode, "success");
                    // Completed uninstall (process exit code 0)
                    return;
                }

                // process exit code 3010 indicates successful uninstall and reboot pending
                if ((int)ProcessReturnCode.UninstallSuccess == retCode)
                {
                    // Request reboot at end of uninstall (process exit code 3010)
                    context.RecordRebootEvent(RebootLevel.LazyReboot, Name);

                    pkgEvent.Succeeded = true;
                    Session.Controller.ClosePkgEvent(pkgEvent, retCode, "success reboot");
                    Log.TraceMsg("StoreFront has been removed and has requested a reboot to complete uninstallation.");
                   
                }

                // Process failure exit code is > 0
                // to indicate fatal error and rollback exit code remains 1 for all failures
                // If json file exists then treat it as failure
                if (!(File.Exists(Path.ChangeExtension(logFilePath, "json"))) && ((retCode == (int)ProcessReturnCode.Success) ||
                            (retCode == (int)ProcessReturnCode.UninstallSuccess)))
                {
                    // Nothing to do, success exit code indicates successful uninstall
                    return;
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, retCode, "failed remove",false);
                    ex = ProcessStorefrontFailure(logFilePath);
                    throw ex;
                }
            }
        }

        public override void Install(InstallationContext context)
        {           
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("SRVcomSF", "instal", GetType().Name);
            pkgEvent.Succeeded = false;

            StringBuilder commandLineBuilder = new StringBuilder();
            
            // Force StoreFront setup to run silently (install operation)
            commandLineBuilder.Append(@"-silent ");

            // Specify StoreFront executable location
            commandLineBuilder.Append(@"-WINDOWS_CLIENT """);
            // Passes the bundled workspace app from the layout so StoreFront can host it for
            // Windows clients.
            commandLineBuilder.Append(Path.Combine(InstallationEnvironment.LayoutRoot, @"Obrotro Receiver and Plug-ins\Windows\Receiver\ObrotroWorkspaceApp.exe"));
            commandLineBuilder.Append(@"""");

            // For clean install case.
            // User may specify custom installation directory via commandline.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.InstallDirectory))
            {
                commandLineBuilder.Append(@" -INSTALLDIR """);
                commandLineBuilder.Append(InstallationEnvironment.UserPrefs.InstallDirectory);
                // A custom directory gets a "Receiver StoreFront" subfolder appended; without one,
                // StoreFront uses its own default.
                commandLineBuilder.Append(@"\Receiver StoreFront""");
            }

            string storefrontLogPath = Path.GetPathRoot(Environment.SystemDirectory) + DefaultLogFilePath;
            string logFilePrefix = DefaultLogFilePrefix + DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss", CultureInfo.InvariantCulture) +".txt";
            string logFilePath = Path.Combine(storefrontLogPath, logFilePrefix);

            // Specifies setup log path and filename.
            commandLineBuilder.Append(@" -logfile """);
            commandLineBuilder.Append(logFilePath);
            commandLineBuilder.Append(@"""");

            string arguments = commandLineBuilder.ToString();

            Log.TraceMsg("About to install StoreFront with parameters: {0}", arguments);

            // Begin Silent StoreFront Installation.
            int sfRetCode;
            ComponentInstallException ex = new ComponentInstallException();
            try
            {
                sfRetCode = CoreUtilities.RunProcessSync(StoreFrontInstallerPath, arguments);
                pkgEvent.ReturnCode = sfRetCode;
            }
            catch (Exception exc)
            {
                Log.TraceErr(exc.Message);
                if (exc.HResult != 0)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, exc.HResult, "exception:" + exc.Message, false);
                }
                else
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, exc.GetHashCode(), "exchash:" + exc.Message, false);
                }
                string failureMessage = Resources.StorefrontFailureDefaultMessage;
                ex.ComponentFailureReason = failureMessage;
                ex.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                ex.ComponentLog = logFilePath;
                throw ex;
            }

            // Reset after the run, whatever its outcome, so that later queries reread the
            // registry.
            _aVersionIsInstalled = null;
            _alreadyInstalled = null;

            // Validate StoreFront installation completion.
            // Reboot is allowed upon completion (expected normal operation).
            if ((int)ProcessReturnCode.Success == sfRetCode)
            {
                pkgEvent.Succeeded = true;
                Session.Controller.ClosePkgEvent(pkgEvent, sfRetCode, "success");
                // Nothing to do, success exit code indicates successful install
                return;
            }

            if ((int)ProcessReturnCode.UninstallSuccess == sfRetCode)
            {
                // Request reboot at the end of installation (Process exit code 3010)
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                pkgEvent.Succeeded = true;

                // After a 3010 exit, configuration is marked as still needed, presumably so that
                // it runs after the reboot.
                NeedsConfiguring = true;

                Session.Controller.ClosePkgEvent(pkgEvent, sfRetCode, "success reboot");
                Log.TraceMsg("StoreFront has been installed and has requested a reboot to complete installation.");
            }

            // Process failure exit code is > 0
            // to indicate fatal error and rollback exit code remains 1 for all failures
            // If json file exists then treat it as failure
            if (!(File.Exists(Path.ChangeExtension(logFilePath, "json"))) && ((sfRetCode == (int)ProcessReturnCode.Success) ||
                        (sfRetCode == (int)ProcessReturnCode.UninstallSuccess)))
            {
                // Nothing to do, success exit code indicates successful install
                return;
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, sfRetCode, "failed install",false);
                ex = ProcessStorefrontFailure(logFilePath);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the exception to show for a StoreFront failure. It starts from default text and
        /// is refined from the JSON error file and, past preinstall, from MSI log analysis.
        /// </summary>
        public static ComponentInstallException ProcessStorefrontFailure(string storefrontLogFile)
        {
            ComponentInstallException ex = new ComponentInstallException();
            ex.ComponentLog = storefrontLogFile;
            ex.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
            string failureMessage = Resources.StorefrontFailureDefaultMessage;
            ex.ComponentFailureReason = failureMessage;
            // SF JSON to analyzer (WI_MSI_INT_SFJ_MSILOG_ANALYZER)
            string jsonFile = Path.ChangeExtension(storefrontLogFile, @"json");
            // When the JSON file is absent the mode stays preinstall and the setup log itself is
            // reported.
            string mode = @"preinstall";
            try
            {
                if (File.Exists(jsonFile))
                {
                    Log.TraceMsg("Processing SF error file : {0}", jsonFile);
                    ErrorSF errorObj = JsonSerialiser.ObjectFromFile<ErrorSF>(jsonFile);
                    // The JSON names the MSI log. If that file does not exist, the code below
                    // falls back to the setup log.
                    ex.ComponentLog = errorObj.MsiLogFile;
                    if (!string.IsNullOrEmpty(errorObj.Message))
                    {
                        ex.ComponentFailureReason = errorObj.Message;
                    }
                    // A missing mode in the JSON makes Equals throw, and the outer catch then
                    // returns the exception built so far.
                    mode = errorObj.InstallMode;
                    if (File.Exists(ex.ComponentLog) && (!mode.Equals(@"preinstall")))
                    {
                        try
                        {
                            Log.TraceMsg("Triggering MSI Log Analyzer on SF log file : {0}", ex.ComponentLog);
                            // The analyzer replaces the whole exception, so the log, link and
                            // reason all come from the analysis.
                            ex = CoreUtilities.AnalyzeMsiLog(ex.ComponentLog);
                        }
                        catch (Exception exc)
                        {
                            Log.TraceMsg("Exception from MSI Log Analysis : {0} ", exc.Message);
                            ex.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                            ex.ComponentFailureReason = failureMessage;
                            // This throw is caught by the outer catch just below, so the method
                            // still returns ex and does not propagate the error.
                            throw ex;
                        }
                    }
                    else
                    {
                        if (!File.Exists(ex.ComponentLog))
                        {
                            ex.ComponentLog = storefrontLogFile;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.TraceMsg("Exception during SF error processing : {0} ", exc.Message);
            }

            return ex;
        }
        /// <summary>
        /// Overriding the get components logic so as to look in the product installed path.
        /// </summary>
        /// <override>InstallableComponent.GetModulesToVerifyComponentNotInUse</override>
        public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // These DLLs sit under the installed paths from the registry; an empty path yields
            // bare file names.
            return new List<string>
            {
                Path.Combine(StoreFrontManagementInstalledPath, @"Obrotro.Console.CommonControls.dll"),
                Path.Combine(StoreFrontInstalledPath, @"Admin\Obrotro.DeliveryServices.Framework.Commands.dll"),
                Path.Combine(StoreFrontInstalledPath, @"Admin\Obrotro.DeliveryServices.ConfigurationProvider.dll")
            };
        }
    }
}
