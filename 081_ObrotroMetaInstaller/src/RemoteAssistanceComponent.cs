/*
 * Ensures that the Windows Remote Assistance feature is present on server and VDA server machines,
 * and enables it through DISM when it is missing. IsRemoteAssistanceServerInstalled caches its
 * result in _remoteAssistanceInstalled. Windows 8 and Windows 10 count as installed without a
 * query, and every other version asks DISM. Install checks that state first and does nothing when
 * the feature is present. Otherwise it runs dism once, clears the cache and detects again to
 * confirm. DISM availability comes from a private OS-version test, and each path through Install
 * closes the telemetry event it opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The Remote Assistance functionality must be installed for RDS and Desktop Experience services.
    /// Installed on Windows 7 and above.
    /// </summary>
    public sealed class RemoteAssistanceComponent : InstallableComponent
    {
        /// <summary>
        /// Display name read from resources once, when the instance is built.
        /// </summary>
        private string _name = Resources.ComponentRemoteAssistance;
        /// <summary>
        /// Null means not yet checked. Detection sets it, a zero dism exit clears it, and a
        /// successful install forces it to true.
        /// </summary>
        private bool? _remoteAssistanceInstalled;

        /// <summary>
        /// See base class
        /// </summary>
        public override string Name
        {
            get { return _name; }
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
                return 14.48195;
            }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0.00536666666666667; }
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
            get { return AlreadyInstalled; }
        }

        /// <summary>
        /// See base class
        /// </summary>
        public override bool AlreadyInstalled 
        {
            // Both installed properties resolve to the same cached check.
            get { return IsRemoteAssistanceServerInstalled(); }
        }

        /// <summary>
        /// See base class
        /// </summary>
        /// <param name="manager"></param>
        public RemoteAssistanceComponent(InstallationManager manager) : base(manager) {;  }

        /// <summary>
        /// See base class
        /// </summary>
        /// <param name="context"></param>
        public override void Install(InstallationContext context)
        {
            // wrap entire process in a telemetry event
            var pkgEvent = Session.Controller.NewPkgEvent(stage: "PRQcomFe", action: "enable", package: GetType().Name);
            // When the feature is already present, no process runs and telemetry closes with code
            // 0 and "preinstalled".
            if (AlreadyInstalled)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, returnCode: 0, statusText: "preinstalled");
                return;
            }
            if (IsDismAvailable() && !AlreadyInstalled)
            {
                var dismResultFile = Path.Combine(Log.DefaultLogPath, "RemoteAssistance_Install.txt");
                // Enables the single RemoteAssistance feature, with the dism log written to the
                // default log folder.
                var parameterList = @"/quiet /norestart /english /online /enable-feature /featurename:RemoteAssistance";
                parameterList += " /logpath:\"" + dismResultFile + "\"";

                int rval;
                try
                {
                    // Unlike the other dism calls here, this one runs with
                    // ProcessWindowStyle.Normal.
                    rval = CoreUtilities.RunProcessSync("dism", parameterList, true, null, ProcessWindowStyle.Normal);
                    if (rval == 0)
                    {
                        // Clearing the cache makes AlreadyInstalled detect again; a zero exit with
                        // the feature still missing becomes 1603 and fails below.
                        _remoteAssistanceInstalled = null;
                        if (!AlreadyInstalled)
                        {
                            rval = 1603;
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to start process {0}", e.Message);
                    // The exception's hash code serves as the telemetry return code, and the
                    // original exception is rethrown.
                    Session.Controller.ClosePkgEvent(pkgEvent, returnCode: e.GetHashCode(), statusText: "exception:" + e.Message);
                    throw;
                }

                // A reboot-required exit never passes through the verification above. It records
                // an immediate reboot and then counts as success.
                if (Constants.SUCCESS_REBOOT_REQUIRED == rval)
                {
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                    rval = 0;
                }

                if (rval != 0)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, returnCode: rval, statusText: "failed");
                    throw new MetaInstallerException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.ComponentInstallFailed,
                            "dism",
                            rval
                            ),
                        "dism",
                        parameterList,
                        rval,
                        "Install");
                }

                // Set directly so later reads skip detection, including after a reboot-required
                // exit that was never verified.
                _remoteAssistanceInstalled = true;
                Session.Controller.ClosePkgEvent(pkgEvent, returnCode: rval, statusText: "succeded");

                // Removes the dism log and its .dpx and .perf companions. The first failure stops
                // the remaining deletes and is only logged, and the message always names the base
                // log path.
                try
                {
                    File.Delete(dismResultFile);
                    File.Delete(dismResultFile + ".dpx");
                    File.Delete(dismResultFile + ".perf");
                }
                catch (IOException e)
                {
                    Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", dismResultFile, e.Message);
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.TraceErr("Couldn't delete unattend file '{0}'. {1}", dismResultFile, e.Message);
                }
            }
            else
            {
                // Reached when IsDismAvailable is false, that is, on an OS ordered below Windows
                // 8; telemetry records code 10.
                Session.Controller.ClosePkgEvent(pkgEvent, returnCode: 10, statusText: "DismNotFound");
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
            return; //There's no uninstall for this feature
        }

        /// <summary>
        /// VDA Server OS is a Server OS, so permits this component
        /// </summary>
        /// <returns></returns>
        public override bool CanInstallOnThisMachine()
        {
            // Besides the base check, the machine must be either a VDA server OS or a server OS.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsVdaServerOS || CoreUtilities.IsServerOS);
        }

        /// <summary>
        /// Currently no dependencies
        /// </summary>
        protected override void InitializeDependencies()
        {
            return;
        }

        private static bool IsDismAvailable()
        {
            // Relies on the ordering of the OS enum: Windows8 and every value after it count as
            // DISM-capable.
            if (InstallationEnvironment.OSVersion >= OS.Windows8)
                return true;
            else
                return false; 
        }

        private bool IsRemoteAssistanceServerInstalled()
        {
            if (!_remoteAssistanceInstalled.HasValue)
            {
                // An equality test, so only these two values skip the query; every other version,
                // server releases included, goes through DISM detection.
                if (InstallationEnvironment.OSVersion == OS.Windows8 || InstallationEnvironment.OSVersion == OS.Windows10)
                {
                    //Remote Assistance is automatically installed on Windows 8 and above
                    _remoteAssistanceInstalled = true;
                }
                else
                {
                    var dismFeatures = new List<string>() { "RemoteAssistance" };
                    _remoteAssistanceInstalled = CoreUtilities.DetectInstalledFeatures(dismFeatures);
                }
            }
            // Both branches above assign a value, so this returns the cached result rather than
            // the default.
            return _remoteAssistanceInstalled.GetValueOrDefault();
        }
    }
}
