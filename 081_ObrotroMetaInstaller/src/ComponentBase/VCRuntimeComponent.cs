/*
 * Base for prerequisite components that install a runtime by running a setup executable.
 * Subclasses supply the executable's name and folder, two upgrade codes and a minimum version.
 * AlreadyInstalled checks both upgrade codes once and caches the answer; Install clears that cache
 * and runs the executable. If the executable sits on a network share, Install first copies it to a
 * temp folder. It reports progress through a package event and turns a nonzero exit code into a
 * ComponentInstallException. Remove does nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.ComponentBase
{
    public abstract class VCRuntimeComponent : InstallableComponent
    {
        protected abstract string ExeName { get; }
        protected abstract string BasePath { get; }
        protected abstract string UpgradeCodeMinimumRuntime { get; }
        protected abstract string UpgradeCodeAdditionalRuntime { get; }
        protected abstract string RuntimeVersionString { get; }

        private string ExePath => Path.Combine(BasePath, ExeName);

        /// <summary>
        /// Set once both upgrade codes have been queried. Install clears it, so the next read
        /// queries again after the executable has run.
        /// </summary>
        private bool _checkedForVersion;
        private bool _alreadyInstalledMinimumRuntime;
        private bool _alreadyInstalledAdditionalRuntime;

        public override bool IsPrerequisite => true;

        public override bool AVersionIsInstalled => AlreadyInstalled;

        /// <summary>
        /// Counts as installed only when both upgrade codes are found at RuntimeVersionString or
        /// higher. If either is absent, the runtime is installed again.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                if (!_checkedForVersion)
                {
                    var version = MsiVersion.FromString(RuntimeVersionString);

                    _alreadyInstalledMinimumRuntime = Msi.IsUpgradeCodeInstalled(UpgradeCodeMinimumRuntime, version, MsiVersion.Max);
                    _alreadyInstalledAdditionalRuntime = Msi.IsUpgradeCodeInstalled(UpgradeCodeAdditionalRuntime, version, MsiVersion.Max);

                    _checkedForVersion = true;
                }

                return _alreadyInstalledMinimumRuntime && _alreadyInstalledAdditionalRuntime;
            }
        }

        protected VCRuntimeComponent(InstallationManager manager) : base(manager) { }

        public override void Install(InstallationContext context)
        {
            var pkgEvent = Session.Controller.NewPkgEvent("PRQcomEx", "instal-vcrt", GetType().Name + "#" + RuntimeVersionString);

            var arguments = new StringBuilder();

            string sourcePath = CoreUtilities.GetPrereqFullPath(ExePath); 

            // The package event is closed as failed before each throw, so it is never left open.
            if (string.IsNullOrEmpty(sourcePath))
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed path", false);
                throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Properties.Resources.PathNotFound, sourcePath), "SourcePathNotFound");                
            }

            int iValReturned;

            // copy to temp if it's a network share
            var tempDir = String.Empty;
            // The temp folder is named after the minimum-runtime upgrade code. A leftover folder
            // is deleted first so File.Copy, which does not overwrite, cannot hit an existing
            // file. sourcePath switches to the copy only after the copy succeeds.
            if (CoreUtilities.IsOnNetworkShare(sourcePath))
            {
                tempDir = Path.Combine(Path.GetTempPath(), String.Format(CultureInfo.CurrentCulture, "RalveVan Installation - {0}", UpgradeCodeMinimumRuntime));
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);

                    Directory.CreateDirectory(tempDir);

                    var destPath = Path.Combine(tempDir, ExeName);
                    File.Copy(sourcePath, destPath);

                    sourcePath = destPath;

                    Log.TraceMsg("Copied {0} to {1}", Name, tempDir);
                }
                catch (Exception ex)
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed execute", false);
                    throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentVCRuntimeInstallCopyFail, ex.Message, sourcePath, tempDir), this, "Problem copying VC Runtime to temporary directory");
                }
            }

            // Without UI the arguments become: /quiet /norestart /log
            // "<DefaultLogPath>Microsoft\<Name>.log". The closing quote is stored at the end of
            // log itself. With UI shown, the string starts with a space before /log.
            arguments.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : "/quiet /norestart");

            string log = Log.DefaultLogPath + "Microsoft\\" + Name + ".log\"";
            arguments.Append(" /log \"" + log);

            try
            {
                //before we install, set the _checkedForVersion as false
                _checkedForVersion = false;
                // If the launch throws, the error is logged and rethrown unchanged. The finally
                // block still removes the temp copy, falling back to a delayed recursive removal
                // if immediate deletion throws.
                pkgEvent.ReturnCode = iValReturned = CoreUtilities.RunProcessSync(sourcePath, arguments.ToString());
            }
            catch (Exception ex)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed execute", false);
                Log.TraceErr("Failed to start process: '{0}' with arguments: '{1}'", sourcePath, arguments.ToString());
                Log.TraceException(ex);
                throw;
            }
            finally
            {
                if (!string.IsNullOrEmpty(tempDir))
                {
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch (Exception)
                    {
                        CoreUtilities.RemoveDirectoryRecursiveDelayed(tempDir);
                    }
                }
            }

            // A reboot-required exit code records an immediate reboot and is then treated as
            // success.
            if (iValReturned == Constants.SUCCESS_REBOOT_REQUIRED)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                iValReturned = 0;
            }

            // Any other nonzero code closes the event as failed. It then throws a
            // ComponentInstallException that carries the log path and the result of FailureReason.
            if (iValReturned != 0)
            {
                var exeName = Path.GetFileName(sourcePath);
                var componentInstallEx =
                    new ComponentInstallException(
                        string.Format(
                            CultureInfo.CurrentCulture, 
                            Properties.Resources.ComponentInstallFailed,
                            Path.GetFileName(sourcePath),
                            iValReturned),
                            exeName,
                            arguments.ToString(),
                            iValReturned,
                            "Install");
                componentInstallEx.ComponentLog = log;
                componentInstallEx.ComponentFailureReason = FailureReason(iValReturned);
                Session.Controller.ClosePkgEvent(pkgEvent, "failed", false);
                throw componentInstallEx;
            }
            Session.Controller.ClosePkgEvent(pkgEvent, "succeded", true);
        }

        public override void Remove(InstallationContext context) { }

        protected override void InitializeDependencies() { }
    }
}
