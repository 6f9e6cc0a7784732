/*
 * Detects whether the IIS web server features this installer needs are present and, if not,
 * installs them with one of three Windows tools chosen by OS. Detection (AlreadyInstalled) asks
 * DISM when it is available; otherwise it reads per-feature registry flags under the IIS 7
 * package-manager key or the older optional-component key, and then rejects IIS versions below
 * 6.0. Install runs dism with the list of missing features, pkgmgr with a generated XML answer
 * file, or sysocmgr with a generated INF answer file. It waits for the tool, records an analytics
 * event, re-runs detection to confirm the result, and then deletes its temporary files. The
 * missingIisFeatures field is shared state: DISM detection fills and caches it, the DISM install
 * command reads it, and Install clears it after a zero exit code so the next detection queries
 * again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Class representing the IIS component.
    /// </summary>
    public sealed class IisComponent : InstallableComponent
    {
        #region IIS installation

        /// <summary>
        /// Tool used on hosts where IsIis7Machine is false, that is, where OSVersion is not above
        /// WindowsServer2003; it is run with sysocmgrFormat arguments and the INF answer file.
        /// </summary>
        const string sysocmgr = @"sysocmgr";

        /// <summary>
        /// {0} is the Windows directory and {1} the INF answer file path; with windir C:\Windows
        /// the first switch becomes /i:"C:\Windows\inf\sysoc.inf".
        /// </summary>
        const string sysocmgrFormat = "/i:\"{0}\\inf\\sysoc.inf\" /u:\"{1}\"";

        /// <summary>
        /// Tool used on IIS 7-era hosts only when CoreUtilities.IsDismAvailable returns false; it
        /// is run with pkgmgrFormat arguments and the XML answer file.
        /// </summary>
        const string pkgmgr = @"pkgmgr";

        /// <summary>
        /// {0} is the XML answer file and {1} the log file; /norestart leaves any reboot to the
        /// reboot handling in Install, which maps the reboot exit code to a recorded reboot event.
        /// </summary>
        const string pkgmgrFormat = "/quiet /norestart /n:\"{0}\" /l:\"{1}\"";

        #endregion

        #region Supported Operating Systems

        /// <summary>
        /// HKLM key read on pre-IIS 7 hosts without DISM. Each name below is a value under it, and
        /// a nonzero DWORD counts as installed; WriteAnswerInfFile writes the same names as "=On"
        /// entries.
        /// </summary>
        const string regKeyIisComponentsOcMgr = @"Software\Microsoft\Windows\CurrentVersion\Setup\Oc Manager\Subcomponents";
        const string iisCommon = "iis_common";
        const string iisInetmgr = "iis_inetmgr";
        const string iisWww = "iis_www";
        /// <summary>
        /// Only one of these two names is checked or written, chosen by processor architecture, so
        /// detection and the INF answer file stay in step.
        /// </summary>
        const string iisAspOld = "iis_asp";
        const string iisAspNetOld = "aspnet";

        #endregion

        #region Unsupported Operating Systems

        /// <summary>
        /// HKLM key read on IIS 7-era hosts without DISM; every value name in the IsIisInstalled
        /// chain must be a nonzero DWORD under it for detection to succeed.
        /// </summary>
        const string regKeyIisComponentsPkgMgr = @"Software\Microsoft\InetStp\Components";
        const string iis7WebServer = "W3SVC";
        const string iis7StaticContent = "StaticContent";
        const string iis7DefaultDocument = "DefaultDocument";
        const string iis7DirectoryBrowse = "DirectoryBrowse";
        const string iis7HttpErrors = "HttpErrors";
        const string iis7HttpRedirection = "HttpRedirect";
        const string iis7AspNet = "ASPNET";
        const string iis7NetFxExtensibility = "NetFxExtensibility";
        const string iis7Asp = "ASP";
        const string iis7Cgi = "CGI";
        const string iis7IsapiExtensions = "ISAPIExtensions";
        const string iis7IsapiFilter = "ISAPIFilter";
        const string iis7ServerSideInclude = "ServerSideInclude";
        const string iis7Logging = "HttpLogging";
        const string iis7Tracing = "HttpTracing";
        const string iis7Performance = "HttpPerformance";
        const string iis7CompressionDynamic = "HttpCompressionDynamic";
        const string iis7CompressionStatic = "HttpCompressionStatic";
        const string iis7ManagementConsole = "ManagementConsole";
        const string iis7Metabase = "Metabase";
        const string iis7Iis6WmiCompatibility = "WMICompatibility";
        const string iis7ProcessModel = "ProcessModel";
        const string iis7NetFxEnvironment = "NetFxEnvironment";
        const string iis7WasConfigApi = "WASConfigurationAPI";
        const string iis7BasicAuthentication = "BasicAuthentication";
        const string iis7WindowsAuthentication = "WindowsAuthentication";
        const string iis7RequestFiltering = "RequestFiltering";
        const string iis7IPSecurity = "IPSecurity";

        #endregion

        /// <summary>
        /// Read only after feature detection has succeeded; MajorVersion and MinorVersion are
        /// compared against minMajorVersion.minMinorVersion.
        /// </summary>
        const string regKeyIisVersion = @"Software\Microsoft\InetStp";
        const string regValMajorVersion = "MajorVersion";
        const string regValMinorVersion = "MinorVersion";

        // From data in KB objects 228274, 893827, 932815
        // and error checking code in the MCD
        const int minMajorVersion = 6;
        /// <summary>
        /// With minMajorVersion this forms a 6.0 floor: a host reporting 5.1 fails, while 6.0 and
        /// 7.5 pass.
        /// </summary>
        const int minMinorVersion = 0;

        /// <summary>
        /// The features which are yet to be installed by the DISM tool.
        /// </summary>
        private List<string> missingIisFeatures;

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentIis;
            }
        }

        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override double InstallCost
        {
            get { return 76.0312375; }
        }

        public override double ConfigureCost
        {
            get { return 0.00025D; }
        }

        public override double UninstallCost
        {
            // Zero, matching Remove, which does nothing.
            get { return 0; }
        }

        /// <summary>
        /// Gets a value indicating whether a version of this component is installed.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            // Delegates to AlreadyInstalled, so reading it runs the full detection again, with
            // DISM results reused only while missingIisFeatures is cached.
            get { return AlreadyInstalled; }
        }

        /// <summary>
        /// Gets a value indicating whether this component is installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            // Every read calls IsIisInstalled, which touches the registry or the DISM feature
            // list; Install also reads it after a successful run to confirm the result.
            get { return IsIisInstalled(); }
        }

        /// <summary>
        /// Constructor representing the IIS component.
        /// </summary>
        public IisComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Installs the component to the current host
        /// </summary>
        /// <param name="context">Information about the current installation.</param>
        public override void Install(InstallationContext context)
        {
            //A randomly named log file to eliminate the case when user runs the wizard multiple times simultaneously
            String iisInstallLogFilePath = Path.Combine(Log.DefaultLogPath, "IIS_" + Path.GetRandomFileName());
            // The branch below sets four values that the rest of the method depends on: the tool
            // to run, its arguments, the analytics label, and the answer file path (null for
            // DISM). The tool is then run synchronously, its exit code is normalised, and the
            // temporary files are removed only after success.
            string unattendArgs;
            // The extension is appended by the branch below, giving IIS_Unattend.xml for pkgmgr or
            // IIS_Unattend.inf for sysocmgr; the DISM branch sets the path to null so cleanup
            // skips it.
            String xmlFilePath = Path.Combine(InstallationEnvironment.UserPrefs.WorkingDirectory, "IIS_Unattend.");
            String exePath;
            // install_location becomes the label of the analytics event; each of the three
            // branches below assigns its own value before the event is created.
            const string IisInstaller = "instal";
            String install_location = IisInstaller;

            int exitCode;

            // Determine if this is an IIS6 or IIS7' host machine, and act
            // accordingly.
            if (IsIis7Machine())
            {
                // On IIS 7-era hosts DISM is used when present, and it needs no answer file;
                // pkgmgr is the fallback.
                if (CoreUtilities.IsDismAvailable())
                {
                    install_location = "enable-feat-iis";
                    exePath = "dism";

                    // The DISM branch replaces the random log name with a fixed IIS_Install.txt in
                    // the default log folder, which cleanup later deletes along with its .dpx and
                    // .perf companions.
                    iisInstallLogFilePath = Path.Combine(Log.DefaultLogPath, "IIS_Install.txt");
                    xmlFilePath = null;

                    // /online targets the running OS, and each feature is appended below as its
                    // own /featurename switch.
                    unattendArgs = "/quiet /norestart /english /online /enable-feature";

                    // Expects missingIisFeatures to have been filled by an earlier detection call
                    // through IsIisInstalledDism, so only the features still missing are enabled.
                    // For example, if IIS-CGI and IIS-ASP remain, the arguments gain "
                    // /featurename:IIS-CGI /featurename:IIS-ASP".
                    foreach (String failedFeature in missingIisFeatures)
                        unattendArgs += " /featurename:" + failedFeature;

                    // The log path is quoted because the default log folder may contain spaces.
                    unattendArgs += " /logpath:\"" + iisInstallLogFilePath + "\"";
                }
                else
                {
                    install_location = "instal-pkgm-iis";
                    exePath = pkgmgr;
                    xmlFilePath += "xml";

                    // The answer file must exist before pkgmgr runs, because the command line
                    // below only passes its path.
                    WriteAnswerXmlFile(xmlFilePath);

                    unattendArgs =
                        string.Format(CultureInfo.InvariantCulture, pkgmgrFormat, xmlFilePath, iisInstallLogFilePath);
                }
            }
            else
            {
                // Pre-IIS 7 hosts use sysocmgr with an INF answer file, whatever the DISM
                // availability.
                install_location = "instal-sysm-iis";
                exePath = sysocmgr;
                xmlFilePath += "inf";

                WriteAnswerInfFile(xmlFilePath);

                // The Windows directory comes from the process environment and locates sysoc.inf
                // for the /i switch.
                unattendArgs =
                    string.Format(CultureInfo.InvariantCulture, sysocmgrFormat,
                                  Environment.GetEnvironmentVariable("windir"), xmlFilePath);
            }

            // Analytics: log start
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("PRQcomFe", install_location, this.GetType().Name);

            // Run unattend
            try
            {
                // The exit code is stored both locally and on the analytics event, so the event
                // carries the raw tool result even when it is adjusted below.
                pkgEvent.ReturnCode = exitCode = CoreUtilities.RunProcessSync(exePath, unattendArgs, true, null,
                                                                              ProcessWindowStyle.Normal);

                // A zero exit code is not trusted on its own: the cached feature list is dropped
                // so that AlreadyInstalled queries DISM or the registry afresh. If IIS still is
                // not found, the code is set to 1603, which the failure check below turns into an
                // exception.
                if (exitCode == 0)
                {
                    // clear the list after setup is complete.
                    missingIisFeatures = null;

                    // If something goes wrong during the install (e.g. the DVD is pulled) and .NET is 
                    // installed we might not have an exitCode of failure but no IIS either.
                    if (!AlreadyInstalled)
                        exitCode = 1603;
                    else if (InstallationManager.DotNetInstalled &&
                              InstallationEnvironment.OSVersion == OS.WindowsServer2008R2)
                    {
                        // turn on ASP.NET support through .NET Isapi Module handler mapping.
                        CoreUtilities.RunProcessSync(
                            Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine)
                            + @"\Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe", "-ir", true);

                        // Clearing the flag means the aspnet_regiis registration above runs only
                        // once, even if Install is called again in the same session; the result of
                        // that registration is not checked.
                        InstallationManager.DotNetInstalled = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Launch failures and any exception from re-detection or aspnet_regiis land here.
                // The event is closed as "failed exe" before rethrowing, so no analytics event is
                // left open.
                Log.TraceErr("Failed to start process {0}", e.Message);

                Session.Controller.ClosePkgEvent(pkgEvent, "failed exe", false);

                throw;
            }

            // Comparing against the constant before the failure check lets a reboot-required
            // result count as success after the reboot is recorded on the context.
            if (Constants.SUCCESS_REBOOT_REQUIRED == exitCode)
            {
                // Exit code 3010 indicates that an immediate reboot is required.
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);

                // We pick up the reboot at the package installer level, we handle it
                // gracefully here, and let the framework handle the reboot.
                exitCode = 0;
            }

            // Any other nonzero code, including the 1603 set above, closes the event as failed and
            // throws with the tool path, arguments and code, so the caller sees exactly what was
            // run.
            if (exitCode != 0)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed", false);

                throw new MetaInstallerException(
                                  String.Format(CultureInfo.CurrentCulture,
                                                Properties.Resources.ComponentInstallFailed, exePath, exitCode),
                                  exePath, unattendArgs, exitCode, "Install");
            }

            // Analytics: log stop result success
            Session.Controller.ClosePkgEvent(pkgEvent, "succeded", true);

            // Cleanup runs only after success, so on failure the answer file and log stay on disk
            // for inspection; deletion errors are logged but not rethrown, so a completed install
            // is never reported as failed.
            try
            {
                if (xmlFilePath != null)
                {
                    File.Delete(xmlFilePath);
                }

                // File.Delete does not throw for a missing file, so the .dpx and .perf companions
                // are removed when present and skipped quietly otherwise.
                File.Delete(iisInstallLogFilePath);
                File.Delete(iisInstallLogFilePath + ".dpx");
                File.Delete(iisInstallLogFilePath + ".perf");
            }
            catch (IOException ex)
            {
                // The message names the answer file even when the failing delete was one of the
                // log files.
                Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", xmlFilePath, ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", xmlFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Removes the specified component from the current host
        /// </summary>
        /// <param name="context">Information about the current installation.</param>
        public override void Remove(InstallationContext context)
        {
            // IIS top level features should never have to be removed.
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Checks whether the given registry value is set.
        /// </summary>
        /// <param name="key">The registry key to read from.</param>
        /// <param name="value">The name of the value to read.</param>
        /// <param name="defaultValue">The value used when the value is not present.</param>
        /// <returns>True if the value is anything other than 0</returns>
        private static bool IsFeatureValueSet(RegistryKey key, string value, int defaultValue)
        {
            // The (int) cast requires a DWORD value; any other registry type throws
            // InvalidCastException, which IsIisInstalled logs and rethrows. A missing value yields
            // defaultValue, so with 0 an absent feature counts as unset.
            var hasIis = ((int)key.GetValue(value, defaultValue) != 0);
            if (!hasIis)
            {
                // Because callers chain these checks with &&, only the first unset feature in the
                // chain is logged.
                Log.TraceMsg("IIS: Feature {0} value {1} not set", key, value);
                return hasIis;
            }
            return hasIis;
        }

        /// <summary>
        /// Builds the required-feature list only when the field is null and caches it; later calls
        /// return the cached answer without querying DISM again, until Install sets the field to
        /// null after a zero exit code.
        /// </summary>
        private bool IsIisInstalledDism()
        {
            if (missingIisFeatures == null)
            {
                // Common features to both Desktop and Server OS.
                missingIisFeatures = new List<string>();
                // The order of these entries is also the order of the /featurename switches in the
                // DISM command built by Install.
                missingIisFeatures.Add("IIS-WebServerRole");
                missingIisFeatures.Add("IIS-WebServer");
                missingIisFeatures.Add("IIS-CommonHttpFeatures");
                missingIisFeatures.Add("IIS-StaticContent");
                missingIisFeatures.Add("IIS-DefaultDocument");
                missingIisFeatures.Add("IIS-DirectoryBrowsing");
                missingIisFeatures.Add("IIS-HttpErrors");
                missingIisFeatures.Add("IIS-HttpRedirect");
                missingIisFeatures.Add("IIS-ApplicationDevelopment");
                missingIisFeatures.Add("IIS-ASP");
                missingIisFeatures.Add("IIS-CGI");
                missingIisFeatures.Add("IIS-ISAPIExtensions");
                missingIisFeatures.Add("IIS-ISAPIFilter");
                missingIisFeatures.Add("IIS-ServerSideIncludes");
                missingIisFeatures.Add("IIS-HealthAndDiagnostics");
                missingIisFeatures.Add("IIS-HttpTracing");
                missingIisFeatures.Add("IIS-HttpLogging");
                missingIisFeatures.Add("IIS-LoggingLibraries");
                missingIisFeatures.Add("IIS-Performance");
                missingIisFeatures.Add("IIS-HttpCompressionStatic");
                missingIisFeatures.Add("IIS-HttpCompressionDynamic");
                missingIisFeatures.Add("IIS-WebServerManagementTools");

                // Exclude the ones not available on Desktop OS.
                if (IsSupportedOnThisMachine)
                {
                    // These two are required only when IsSupportedOnThisMachine is true, so the
                    // remaining hosts neither check nor enable them.
                    missingIisFeatures.Add("IIS-ManagementConsole");
                    missingIisFeatures.Add("IIS-LegacySnapIn");
                }

                missingIisFeatures.Add("IIS-IIS6ManagementCompatibility");
                missingIisFeatures.Add("IIS-Metabase");
                missingIisFeatures.Add("IIS-LegacyScripts");
                missingIisFeatures.Add("IIS-ManagementScriptingTools");
                missingIisFeatures.Add("IIS-WMICompatibility");
                missingIisFeatures.Add("WAS-WindowsActivationService");
                missingIisFeatures.Add("WAS-ProcessModel");

                // Windows 10 and later check the 4.5 ASP.NET and WCF feature names, while older
                // systems check the earlier names together with WAS-NetFxEnvironment.
                if (InstallationEnvironment.OSVersion >= OS.Windows10)
                {
                    missingIisFeatures.Add("IIS-ASPNET45");
                    missingIisFeatures.Add("IIS-NetFxExtensibility45");
                    missingIisFeatures.Add("NetFx4Extended-ASPNET45");
                    missingIisFeatures.Add("WCF-HTTP-Activation45");
                }
                else
                {
                    missingIisFeatures.Add("IIS-ASPNET");
                    missingIisFeatures.Add("IIS-NetFxExtensibility");
                    missingIisFeatures.Add("WCF-HTTP-Activation");
                    missingIisFeatures.Add("WAS-NetFxEnvironment");
                }

                missingIisFeatures.Add("WAS-ConfigurationAPI");
                missingIisFeatures.Add("IIS-Security");
                missingIisFeatures.Add("IIS-BasicAuthentication");
                missingIisFeatures.Add("IIS-WindowsAuthentication");
                missingIisFeatures.Add("IIS-RequestFiltering");
                missingIisFeatures.Add("IIS-IPSecurity");

                // DotNet 35 is no more a dependency for PS-SDK (StoreFront) to be installed.
                if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.Windows8)
                    missingIisFeatures.Add("NetFx3ServerFeatures");

                // The method updates the missingIisFeatures list.
                CoreUtilities.DetectInstalledFeatures(missingIisFeatures);
            }

            // Installed only when nothing is left after DetectInstalledFeatures has updated the
            // list; for example, two leftover names give false, and Install then enables exactly
            // those two.
            return missingIisFeatures.Count == 0;
        }

        /// <summary>
        /// Chooses a detection method, then applies the version floor to any positive result.
        /// Registry keys are closed in finally, and exceptions are logged and rethrown, so callers
        /// such as AlreadyInstalled see the failure itself rather than a false.
        /// </summary>
        private bool IsIisInstalled()
        {
            bool eligible = false;
            RegistryKey iis_key = null;
            RegistryKey iisVersion = null;

            try
            {
                // DISM availability alone decides the method here, before any OS version check.
                if (CoreUtilities.IsDismAvailable())
                {
                    eligible = IsIisInstalledDism();
                }
                else
                {
                    // IIS 7-era hosts are read from the InetStp Components key, and older hosts
                    // from the OC Manager subcomponents key.
                    string reg_key = IsIis7Machine() ? regKeyIisComponentsPkgMgr : regKeyIisComponentsOcMgr;

                    iis_key = Registry.LocalMachine.OpenSubKey(reg_key);

                    // If the key is absent, eligible stays false and the version check is skipped.
                    if (iis_key != null)
                    {
                        if (IsIis7Machine())
                        {
                            Log.TraceMsg("OS with IIS 7 found");

                            // Each value in this chain must be nonzero; && stops at the first
                            // unset one, so later features are neither read nor logged.
                            eligible = IsFeatureValueSet(iis_key, iis7WebServer, 0) &&
                                IsFeatureValueSet(iis_key, iis7StaticContent, 0) &&
                                IsFeatureValueSet(iis_key, iis7DefaultDocument, 0) &&
                                IsFeatureValueSet(iis_key, iis7DirectoryBrowse, 0) &&
                                IsFeatureValueSet(iis_key, iis7HttpRedirection, 0) &&
                                IsFeatureValueSet(iis_key, iis7HttpErrors, 0) &&
                                IsFeatureValueSet(iis_key, iis7AspNet, 0) &&
                                IsFeatureValueSet(iis_key, iis7Asp, 0) &&
                                IsFeatureValueSet(iis_key, iis7NetFxExtensibility, 0) &&
                                IsFeatureValueSet(iis_key, iis7Cgi, 0) &&
                                IsFeatureValueSet(iis_key, iis7IsapiExtensions, 0) &&
                                IsFeatureValueSet(iis_key, iis7IsapiFilter, 0) &&
                                IsFeatureValueSet(iis_key, iis7ServerSideInclude, 0) &&
                                IsFeatureValueSet(iis_key, iis7Logging, 0) &&
                                IsFeatureValueSet(iis_key, iis7Tracing, 0) &&
                                IsFeatureValueSet(iis_key, iis7CompressionDynamic, 0) &&
                                IsFeatureValueSet(iis_key, iis7CompressionStatic, 0) &&
                                IsFeatureValueSet(iis_key, iis7ManagementConsole, 0) &&
                                IsFeatureValueSet(iis_key, iis7Metabase, 0) &&
                                IsFeatureValueSet(iis_key, iis7Iis6WmiCompatibility, 0) &&
                                IsFeatureValueSet(iis_key, iis7ProcessModel, 0) &&
                                IsFeatureValueSet(iis_key, iis7NetFxEnvironment, 0) &&
                                IsFeatureValueSet(iis_key, iis7WasConfigApi, 0) &&
                                IsFeatureValueSet(iis_key, iis7BasicAuthentication, 0) &&
                                IsFeatureValueSet(iis_key, iis7WindowsAuthentication, 0) &&
                                IsFeatureValueSet(iis_key, iis7RequestFiltering, 0) &&
                                IsFeatureValueSet(iis_key, iis7IPSecurity, 0);
                        }
                        else
                        {
                            // On older hosts, the architecture-specific ASP entry and the common,
                            // inetmgr and www entries must all be nonzero.
                            Log.TraceMsg("OS does not have IIS 7");

                            // Remember that it has to be x86 or x64, not both
                            eligible = ((InstallationEnvironment.IsX86() ? (int)iis_key.GetValue(iisAspNetOld, 0) != 0 : (int)iis_key.GetValue(iisAspOld, 0) != 0) &&
                                  ((int)iis_key.GetValue(iisCommon, 0) != 0) &&
                                  ((int)iis_key.GetValue(iisInetmgr, 0) != 0) &&
                                  ((int)iis_key.GetValue(iisWww, 0) != 0));
                        }
                    }
                }

                // The version floor is applied only when the features were found, and it can only
                // turn a positive result negative.
                if (eligible)
                {
                    iisVersion = Registry.LocalMachine.OpenSubKey(regKeyIisVersion);
                    // If the version key is missing, the feature result stands unchanged.
                    if (iisVersion != null)
                    {
                        int iMajor = (int)iisVersion.GetValue(regValMajorVersion, 0);
                        int iMinor = (int)iisVersion.GetValue(regValMinorVersion, 0);

                        // A host reporting 5.2 fails on the major check alone (5 < 6); one
                        // reporting 6.x passes whatever its minor number, since the minimum minor
                        // is 0.
                        if ((iMajor < minMajorVersion) || ((iMajor == minMajorVersion) && (iMinor < minMinorVersion)))
                        {
                            eligible = false;
                            Log.TraceMsg(
                                "IIS subcomponents found, but version is too old. Found {0}.{1} but need {2}.{3}",
                                iMajor, iMinor, minMajorVersion, minMinorVersion);
                        }
                    }
                }
            }

            catch (InvalidCastException ex)
            {
                // Raised when a registry value that is cast to int is not a DWORD, either here or
                // inside IsFeatureValueSet.
                Log.TraceErr("Type casting error reading registry value. {0}", ex.Message);

                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error initializing component. {0}", ex.Message);

                throw;
            }
            finally
            {
                // Both keys are closed whether detection succeeds, fails the version check or
                // throws.
                if (iis_key != null)
                    iis_key.Close();

                if (iisVersion != null)
                    iisVersion.Close();
            }

            return eligible;
        }

        /// <summary>
        /// Creates an answer file for unattended IIS installation.
        /// The file is in inf file format.
        /// </summary>
        private static void WriteAnswerInfFile(string filePath)
        {
            StreamWriter sw = null;
            try
            {
                // false overwrites any answer file left by a previous run instead of appending to
                // it.
                sw = new StreamWriter(filePath, false);
                // The embedded "\n" plus the line end from WriteLine leaves an empty line after
                // each entry.
                sw.WriteLine("[Components]\n");

                sw.Write(iisCommon);
                sw.WriteLine("=On\n");

                sw.Write(iisInetmgr);
                sw.WriteLine("=On\n");

                sw.Write(iisWww);
                sw.WriteLine("=On\n");

                //We cannot do the .net detection at this point because we will break our
                //transactional pipeline. Instead we'll deal with this later.
                if (InstallationEnvironment.IsX64())
                {
                    // 64-bit hosts get iis_asp and other hosts aspnet, mirroring the architecture
                    // choice made during registry detection.
                    sw.Write(iisAspOld);
                }
                else
                {
                    sw.Write(iisAspNetOld);
                }
                sw.WriteLine("=On\n");

                // Reached only when every write succeeded; any failure goes to the catch below and
                // stops Install before sysocmgr runs.
                Log.TraceMsg("Unattend INF file written to temp directory. {0}", filePath);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to create inf file for unattended IIS installation. {0}",
                             ex.Message);

                throw;
            }
            finally
            {
                // Closing in finally flushes the writer and releases the file handle whether or
                // not a write failed, so sysocmgr can open the file afterwards.
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Creates an answer file for unattended IIS installation.
        /// The file is in XML file format.
        /// </summary>
        private static void WriteAnswerXmlFile(string filePath)
        {
            // Find the version of regedit.exe for use in component package version.
            string packageVersion = null;
            try
            {
                // The Windows directory comes from the process environment; a missing regedit.exe
                // throws, which is logged and rethrown below.
                FileVersionInfo versionInfo =
                    FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetEnvironmentVariable("windir"),
                                                                       "regedit.exe"));

                // The four file-version parts are joined with dots; parts 6, 1, 7600 and 0 produce
                // the string 6.1.7600.0, which becomes the package version attribute in the answer
                // file.
                packageVersion = versionInfo.FileMajorPart + "." +
                                 versionInfo.FileMinorPart + "." +
                                 versionInfo.FileBuildPart + "." +
                                 versionInfo.FilePrivatePart;
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to get version of regedit.exe. {0}",
                              ex.Message);

                // Rethrowing stops Install before any answer file is written or pkgmgr is run.
                throw;
            }

            // Write the answer file
            StreamWriter sw = null;
            try
            {
                // false overwrites an existing answer file of the same name.
                sw = new StreamWriter(filePath, false);
                sw.WriteLine("<?xml version=\"1.0\" ?>");
                sw.Write("<unattend xmlns=\"urn:schemas-microsoft-com:unattend\" ");
                sw.WriteLine("xmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\">");
                sw.WriteLine("  <servicing>");
                sw.WriteLine("      <package action=\"configure\">");
                sw.WriteLine("          <assemblyIdentity");
                sw.WriteLine("              name=\"Microsoft-Windows-Foundation-Package\"");
                sw.WriteLine("              version=\"" + packageVersion + "\"");
                sw.WriteLine("              language=\"neutral\"");

                // 64-bit machines, use amd64, 32-bit machines, use x86
                sw.Write("              processorArchitecture=\"");
                // 64-bit hosts get amd64 and all others x86, matching how IsX64 is used elsewhere
                // in this class.
                sw.Write(InstallationEnvironment.IsX64() ? "amd64" : "x86");
                sw.WriteLine("\"");

                sw.WriteLine("              publicKeyToken=\"31bf3856ad364e35\"");
                sw.WriteLine("              versionScope=\"nonSxS\"");
                sw.WriteLine("          />\n");

                // The indentation is visual only: every selection is a sibling element inside
                // package, and each sets its feature's state to true.
                sw.WriteLine("          <selection name=\"IIS-WebServerRole\" state=\"true\"/>");
                sw.WriteLine("              <selection name=\"IIS-WebServer\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-CommonHttpFeatures\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-StaticContent\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-DefaultDocument\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-DirectoryBrowsing\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpErrors\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpRedirect\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-ApplicationDevelopment\" state=\"true\"/>");
                // This answer file selects the earlier ASP.NET, extensibility and WCF names; the
                // 4.5 names appear only in the DISM list built by IsIisInstalledDism.
                sw.WriteLine("                      <selection name=\"IIS-ASPNET\" state=\"true\"/>"); // ASP.NET v2.x.50727
                sw.WriteLine("                      <selection name=\"IIS-NetFxExtensibility\" state=\"true\"/>");
                sw.WriteLine("                          <selection name=\"WCF-HTTP-Activation\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-ASP\" state=\"true\"/>"); // Classic ASP
                sw.WriteLine("                      <selection name=\"IIS-CGI\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-ISAPIExtensions\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-ISAPIFilter\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-ServerSideIncludes\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-HealthAndDiagnostics\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpTracing\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpLogging\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-LoggingLibraries\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-Performance\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpCompressionStatic\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-HttpCompressionDynamic\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-WebServerManagementTools\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-ManagementConsole\" state=\"true\"/>");
                sw.WriteLine("                      <selection name=\"IIS-IIS6ManagementCompatibility\" state=\"true\"/>");
                sw.WriteLine("                          <selection name=\"IIS-Metabase\" state=\"true\"/>");
                sw.WriteLine("                          <selection name=\"IIS-WMICompatibility\" state=\"true\"/>");
                sw.WriteLine("              <selection name=\"WAS-WindowsActivationService\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"WAS-ProcessModel\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"WAS-NetFxEnvironment\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"WAS-ConfigurationAPI\" state=\"true\"/>");
                sw.WriteLine("              <selection name=\"IIS-Security\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-BasicAuthentication\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-WindowsAuthentication\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-RequestFiltering\" state=\"true\"/>");
                sw.WriteLine("                  <selection name=\"IIS-IPSecurity\" state=\"true\"/>");
                // These closing tags must match the servicing, package and unattend elements
                // opened above for the file to stay valid XML.
                sw.WriteLine("      </package>");
                sw.WriteLine("  </servicing>");
                sw.WriteLine("</unattend>");

                // The message is logged only after the whole document has been written without
                // error.
                Log.TraceMsg("Unattend XML file written to temp directory. {0}", filePath);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to create XML file for unattended IIS installation. {0}",
                             ex.Message);

                throw;
            }
            finally
            {
                // Closing in finally flushes the XML to disk and frees the file before pkgmgr
                // reads it, and also runs when a write throws.
                if (sw != null)
                    sw.Close();
            }
        }

        /// <summary>
        /// Relies on the ordering of the OS enumeration: any OSVersion after WindowsServer2003
        /// counts as an IIS 7-era host, which decides both the registry key used for detection and
        /// the install tool.
        /// </summary>
        private static bool IsIis7Machine()
        {
            return (InstallationEnvironment.OSVersion > OS.WindowsServer2003);
        }
    }
}
