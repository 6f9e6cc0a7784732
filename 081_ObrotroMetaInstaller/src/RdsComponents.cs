/*
 * Enables the Remote Desktop Services Windows features through DISM as an installer prerequisite
 * on VDA server machines. Detection and installation share state. IsRdsServerInstalled caches its
 * answer in _alreadyInstalled, and its DISM path fills _missingRdsFeatures with OS-specific
 * feature names, plus the Desktop Experience features before Server 2019. Install passes that list
 * as /featurename arguments to a single dism run, so AlreadyInstalled must be read before Install
 * or the command carries no feature names. After a zero exit the cache is cleared and detection
 * runs again, and features that are still missing are reported as 1603.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    public class RdsComponents : InstallableComponent
    {
        #region Properties

        /// <summary>
        /// Feature names that Install hands to dism. Only IsRdsInstalledDism fills this list and it
        /// is never cleared, so each repeated detection appends the same names again.
        /// </summary>
        private List<string> _missingRdsFeatures;
        /// <summary>
        /// Duplicate-free copy of _missingRdsFeatures; this is the list actually passed to the
        /// detection call.
        /// </summary>
        private List<string> _rdsFeaturestoCheck = null;
        /// <summary>
        /// Cached detection result; null makes IsRdsServerInstalled run detection again.
        /// </summary>
        private bool? _alreadyInstalled = null;

        /// <summary>
        /// See Base class
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentRds; }
        }

        /// <summary>
        /// is prereq?
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }
        
        /// <summary>
        /// See base class
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 56.4595;
            }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override bool AVersionIsInstalled
        {
            // Both installed properties resolve to the same cached check.
            get { return AlreadyInstalled; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override bool AlreadyInstalled
        {
            get { return IsRdsServerInstalled(); }
        }

        /// <summary>
        /// returns missing dism features
        /// </summary>
        protected IList<string> MissingDismFeatures { get { return _missingRdsFeatures; } }

        #endregion

        #region Constructors

        /// <summary>
        /// See base class
        /// </summary>
        /// <param name="manager"></param>
        public RdsComponents(InstallationManager manager) : base(manager)
        {
            // Starts empty, so calling Install before any detection builds a dism command without
            // feature names.
            _missingRdsFeatures = new List<string>();
        }

        #endregion

        #region Methods

        public override void Install(InstallationContext context)
        {
            // wrap entire process in a telemetry event
            var pkgEvent = Session.Controller.NewPkgEvent(stage: "PRQcomFe", action: "enable", package: GetType().Name);
            // There is no fallback without DISM: the else branch closes telemetry as failed and
            // throws DismNotFound.
            if (CoreUtilities.IsDismAvailable())
            {
                string dismResultFile = Path.Combine(Log.DefaultLogPath, "RDS_Install.txt");

                // prepare installation command
                var parameterList = new StringBuilder();
                parameterList.Append(@"/quiet /norestart /english /online /enable-feature");
                // Example on Server 2016 with nothing yet installed:
                // /featurename:Remote-Desktop-Services /featurename:ServerMediaFoundation
                // /featurename:AppServer, followed by any Desktop Experience features that
                // detection appended.
                foreach (var featureName in _missingRdsFeatures)
                {
                    parameterList.Append(" /featurename:");
                    parameterList.Append(featureName);
                }

                parameterList.Append(" /logpath:\"");
                parameterList.Append(dismResultFile);
                parameterList.Append("\"");

                var argument = parameterList.ToString();
                int rval;
                try
                {
                    // Install
                    pkgEvent.ReturnCode = rval = CoreUtilities.RunProcessSync("dism", argument);
                    if (rval == 0)
                    {
                        // Clearing the cache forces AlreadyInstalled to detect again, which
                        // appends the feature names to _missingRdsFeatures once more. A zero exit
                        // with features still missing becomes 1603 and fails below.
                        _alreadyInstalled = null;
                        if (!AlreadyInstalled)
                        {
                            pkgEvent.ReturnCode = rval = 1603;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to start process {0}", e.Message);
                    // A launch failure closes the event as failed and rethrows the original
                    // exception unwrapped.
                    Session.Controller.ClosePkgEvent(pkgEvent, statusText: "failed start", bSuccess: false);
                    throw;
                }

                // A reboot-required code never passes through the verification above. It records
                // an immediate reboot and is then treated as success.
                if (Constants.SUCCESS_REBOOT_REQUIRED == rval)
                {
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    rval = 0;
                }

                if (0 != rval)
                {
                    // log error string to make it easy to find the cause..
                    Session.Controller.ClosePkgEvent(pkgEvent, statusText: "failed", bSuccess: false);
                    // The message carries the tool name and exit code, and the exception also
                    // keeps the full argument string.
                    throw new MetaInstallerException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.ComponentInstallFailed,
                            "dism",
                            rval
                            ),
                        "dism",
                        argument,
                        rval,
                        "Install");

                }

                // Telemetry is closed as succeeded before cleanup, so a cleanup problem never
                // changes the reported result.
                Session.Controller.ClosePkgEvent(pkgEvent, statusText: "succeeded", bSuccess: true);

                // Clean up
                var cleanupFile = string.Empty;
                // Deletes the dism log and then its .dpx and .perf companions, in that order,
                // while cleanupFile tracks which delete is under way. An IO or access failure
                // stops the remaining deletes and is only logged; the install still succeeds.
                try
                {
                    cleanupFile = dismResultFile;
                    File.Delete(cleanupFile);
                    cleanupFile = dismResultFile + ".dpx";
                    File.Delete(cleanupFile);
                    cleanupFile = dismResultFile + ".perf";
                    File.Delete(cleanupFile);
                }
                catch (IOException e)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", cleanupFile, e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.TraceErr("Couldn't delete file '{0}'. {1}", cleanupFile, e.Message);
                }
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, statusText: "failed DismNotFound", bSuccess: false);
                throw new MetaInstallerException(
                    Resources.DismNotFound,
                    this,
                    "DismNotFound");
            }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            ;
        }

        /// <summary>
        /// See base class
        /// </summary>
        /// <returns></returns>
        public override bool CanInstallOnThisMachine()
        {
            // Requires both the base check and a VDA server OS.
            return base.CanInstallOnThisMachine() && CoreUtilities.IsVdaServerOS;
        }

        /// <summary>
        /// See base class
        /// </summary>
        protected override void InitializeDependencies()
        {
            ;
        }

        /// <summary>
        /// Determine whether any required DISM features are not yet installed.
        /// </summary>
        /// <returns></returns>
        private bool IsRdsInstalledDism()
        {
            var os = InstallationEnvironment.OSVersion;
            // Server OS at Server 2016 or later: Remote-Desktop-Services, ServerMediaFoundation,
            // AppServer. Anything below Server 2016: AppServer plus AppServer-UI. A non-server OS
            // at 2016 or later gets AppServer alone.
            if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.WindowsServer2016)
            {
                _missingRdsFeatures.Add("Remote-Desktop-Services");
                _missingRdsFeatures.Add("ServerMediaFoundation");    // need this for H.264 Move/Scale hardware acceleration
            }
            _missingRdsFeatures.Add("AppServer");
            if (os < OS.WindowsServer2016)
            {
                _missingRdsFeatures.Add("AppServer-UI");
            }

            _rdsFeaturestoCheck = new List<string>();
            // Copies names in first-seen order and drops the repeats that build up when detection
            // runs more than once.
            foreach (var feature in _missingRdsFeatures)
            {
                if (!_rdsFeaturestoCheck.Contains(feature))
                {
                    _rdsFeaturestoCheck.Add(feature);
                }
            }
            _alreadyInstalled = CoreUtilities.DetectInstalledFeatures(_rdsFeaturestoCheck);
            // When every feature is present, the component counts as installed and the Desktop
            // Experience check is skipped.
            if (_alreadyInstalled.Value)
            {
                return true;
            }

            // Before Server 2019, the Desktop Experience features are added only to the install
            // list, never to the checked list, and only when that component reports itself as not
            // installed.
            if (os < OS.WindowsServer2019)
            {
                // The cast relies on the manager returning a DesktopExperienceComponent for that
                // type; otherwise an InvalidCastException reaches the handler in
                // IsRdsServerInstalled.
                DesktopExperienceComponent de = (DesktopExperienceComponent)Manager.GetComponent(typeof(DesktopExperienceComponent));
                if (!de.AlreadyInstalled)
                {
                    _missingRdsFeatures.AddRange(de.DismFeatures);
                }
            }

            return false;
        }

        /// <summary>
        /// Find out whether all the required RDS software components are installed
        /// </summary>
        /// <returns></returns>
        private bool IsRdsServerInstalled()
        {
            // A cached answer returns at once and does not touch the feature list.
            if (_alreadyInstalled != null)
            {
                return _alreadyInstalled.Value;
            }

            try
            {
                if (CoreUtilities.IsDismAvailable())
                {
                    _alreadyInstalled = IsRdsInstalledDism();
                    return _alreadyInstalled.Value;
                }
                else
                {
                    // We can't test for RDS if Dism isn't available, but we don't need Dism pre-W2016
                    _alreadyInstalled = false;
                    // Without DISM the component reports not installed, and Install then throws
                    // DismNotFound.
                    return _alreadyInstalled.Value;
                }
            }

            catch (InvalidCastException ex)
            {
                // _alreadyInstalled is assigned only after detection returns, so after this
                // rethrow it stays null and the next read tries again.
                Log.TraceErr("Type casting error reading registry value. {0}", ex.Message);
                throw;
            }

            catch (Exception ex)
            {
                // Other failures are also logged and rethrown, leaving the cache unset.
                Log.TraceErr("Error initializing component. {0}", ex.Message);
                throw;
            }
        }

        #endregion
    }
}
