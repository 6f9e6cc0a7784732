using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Component to install .NET 4.7.1 from Microsoft for OS versions higher than Win 8.1
    /// https://www.microsoft.com/en-us/download/confirmation.aspx?id=56116
    /// </summary>
    public sealed class DotNet471Component : InstallableComponent
    {
        #region Constants and Consts

        /// <summary>
        /// File path to execute to install .NET Framework 
        /// </summary>
        private const string frameworkPath = @"Support\DotNet471\NDP471-KB4033342-x86-x64-AllOS-ENU.exe";

        private const string cmdParams = @"/norestart";

        private const string uiParams = @"/quiet /q:a";

        /// <summary>
        /// Registry Key path to NetFramework
        /// </summary>
        private const string regKeyDotNet = @"Software\Microsoft\NET Framework Setup\NDP\v4\Full";

        /// <summary>
        /// value name .NET Framework 4.7.1
        /// </summary>
        private const string regValInstall47 = "Release";

        /// <summary>
        /// The minimum value of the Release registry value that counts as installed; a higher
        /// release also passes.
        /// </summary>
        private const int frameworkVersion = 461308;
        #endregion

        #region Static classes
        /// <summary>
        /// The cache is static, so it is shared by every instance; Install clears it so the next
        /// check reads the registry again.
        /// </summary>
        private static bool? isDotNetInstalled;

        #endregion

        #region Properties

        /// <summary>
        /// Overridden because this a pre-requiste
        /// </summary>
        public override bool IsPrerequisite
        {
            get { return true; }
        }

        public override bool AlreadyInstalled
        {
            get { return IsDotNetInstalled(); }
        }

        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            get { return 261.408533333333d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 0d; }
        }

        /// <summary>
        /// Is the software installed - even if this version isn't?
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        #endregion

        #region IInstallableComponent Implementation
        #region Component initialization and finalization

        public DotNet471Component(InstallationManager manager) : base(manager) {}

        public override string Name
        {
            get { return Properties.Resources.ComponentDotNet471; }
        }
        #endregion
        #endregion

        #region Utility / helper Functions

        /// <summary>
        /// Checks to see if Microsoft .NET Framework is already installed
        /// 4.7.1 is minumum version needed
        /// </summary>
        /// <returns></returns>
        private static bool IsDotNetInstalled()
        {
            if (isDotNetInstalled != null)
            {
                return (bool) isDotNetInstalled;
            }

            // The method name is only used to tag log lines.
            String methodName = MethodInfo.GetCurrentMethod().Name;
            RegistryKey frameworkKey = null;
            try
            {
                frameworkKey = Registry.LocalMachine.OpenSubKey(regKeyDotNet);
                // A missing key gives null and a missing value gives 0; both leave the result not
                // installed. A value that is not an integer throws InvalidCastException.
                Int32? installVer = (int?) frameworkKey?.GetValue(regValInstall47, 0);
                
                if (installVer.HasValue)
                {
                    isDotNetInstalled = installVer.Value >= frameworkVersion;
                }
            }
            catch (InvalidCastException ice)
            {
                Log.TraceErr("{0}: Type casting error reading registry value. {1}", methodName, ice.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("{0}: Error initializing, couldn't read registry key. {1}", methodName, ex.Message);
                throw;
            }
            finally
            {
                frameworkKey?.Close();
            }

            // If no value was read the cache stays null and the call returns false, so the
            // registry is read again next time.
            return isDotNetInstalled.GetValueOrDefault();
        }

        #endregion
        
        public override void Install(InstallationContext context)
        {
#pragma warning disable CC0021 // Use nameof - Breaks Single Install Nuget Packager
            // The event is opened before the install check so the preinstalled path also reports
            // to analytics.
            var pkgEvent = Session.Controller.NewPkgEvent("PRQcomFw", "instal-frwk", GetType().Name);
#pragma warning restore CC0021 // Use nameof

            if (!AlreadyInstalled)
            {
                var parameters = new StringBuilder();
                var setupPath = CoreUtilities.GetPrereqFullPath(frameworkPath);
                // A missing installer is reported as a failure before anything is run.
                if (string.IsNullOrEmpty(setupPath))
                {
                    Session.Controller.ClosePkgEvent(pkgEvent, "failed path", false);
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                        Properties.Resources.PathNotFound, setupPath), "SourcePathNotFound");
                }

                parameters.Append(' ');
                parameters.Append(cmdParams);
                parameters.Append(' ');
                // The silent switches are left out when the UI is shown, so the installer shows
                // its own dialogs.
                parameters.Append(InstallationEnvironment.UserPrefs.ShowUI ? "" : uiParams);

                var returnCode = pkgEvent.ReturnCode = CoreUtilities.RunProcessSync(setupPath, parameters.ToString());

                // Accounting for Windows 7 returning 0 instead of 3010 (need reboot).
                if (returnCode == 0 && InstallationEnvironment.OSVersion == OS.Windows7)
                {
                    // Counting a zero exit on Windows 7 as 3010 makes it record a reboot like the
                    // other reboot codes.
                    returnCode = Constants.SUCCESS_REBOOT_REQUIRED;
                }

                switch (returnCode)
                {
                    case 0:
                        // Success.
                        pkgEvent.Succeeded = InstallationManager.DotNetInstalled = true;
                        break;
                    // 3010 and 1641 are the standard Windows installer codes meaning a reboot is
                    // needed; both are recorded as an immediate reboot and then treated as
                    // success.
                    case Constants.SUCCESS_REBOOT_REQUIRED:
                    case (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED:
                        // Success, reboot required.
                        pkgEvent.Succeeded = InstallationManager.DotNetInstalled = true;
                        // Recording a reboot event.
                        context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                        // declare partial success
                        returnCode = 0;
                        break;
                }

                // Any other nonzero code fails the install and is reported with only the file name
                // and the code.
                if (returnCode != 0)
                {
                    // Metainstaller will sometimes attempt to execute a file path containing a file with unwanted garbage.
                    // We just need the actual file name so that we can better diagnose errors when analytics are collected. 
                    var fileName = Path.GetFileName(setupPath);

                    Session.Controller.ClosePkgEvent(pkgEvent, returnCode, "failed:" + fileName);
                    throw new MetaInstallerException(
                        string.Format(CultureInfo.CurrentCulture,
                            Properties.Resources.ComponentInstallFailed, fileName, returnCode),
                        fileName, parameters.ToString(), returnCode, "Install");
                }

                Session.Controller.ClosePkgEvent(pkgEvent, "succeded");
            }
            else
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "preinstalled");
            }

            // Forcing a new status check.
            isDotNetInstalled = null;
        }
        /// <summary>
        /// Removing the product never removes the runtime.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            // Since it is a pre-requisite no uninstall task needs to be done here
        }

        protected override void InitializeDependencies()
        {
            // Since it is a pre-requisite no dependency is needed to be added here
        }
    }
}
