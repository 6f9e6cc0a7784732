/*
 * Installs and removes the workspace app by running its own setup executable rather than an MSI.
 * Its presence is tracked through an Uninstall registry key chosen by machine bitness.
 * AVersionIsInstalled only checks that the key exists, while AlreadyInstalled also compares the
 * registered DisplayVersion with the file version of the executable on the install media. Install
 * maps the exit code to success, a lazy reboot or an exception. Remove runs the registered
 * UninstallString silently and then waits until no msiexec process remains.
 */
using Obrotro.MetaInstaller.Exceptions;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroWorkspaceAppComponent : InstallableComponent
    {
        /// <summary>
        /// Relative to LayoutRoot. Install and GetCwaMediaVersion both combine it with that root,
        /// so the file that is run and the file whose version is compared are the same.
        /// </summary>
        private const string CwaPath = "Obrotro Receiver and Plug-ins\\Windows\\Receiver\\ObrotroWorkspaceApp.exe";
        /// <summary>
        /// Appended to the user's chosen install directory and passed as INSTALLDIR.
        /// </summary>
        private const string DestinationPath = "Online Plugin";
        private readonly string _uninstallRegKey;
        private const string UninstallRegKey32 = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";
        private const string UninstallRegKey64 = @"Software\WoW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";

        public override string Name { get { return Properties.Resources.ComponentOnlinePlugin; } }

        public override double InstallCost { get { return 84.59173; } }
        public override double ConfigureCost { get { return 0.0; } }
        public override double UninstallCost { get { return 0.0; } }

        public ObrotroWorkspaceAppComponent(InstallationManager manager) : base(manager)
        {
            // On 64-bit Windows the key is read under WoW6432Node, the 32-bit registry view. The
            // choice is made once and kept for the component's lifetime.
            _uninstallRegKey = InstallationEnvironment.IsX64() ? UninstallRegKey64 : UninstallRegKey32;
        }

        /// <summary>
        /// Counts as already installed only if the registered DisplayVersion is at least the media
        /// file version. Both are compared as numeric versions when they parse as such, otherwise
        /// as an ordinal string compare.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get 
            {
                if (AVersionIsInstalled)
                {
                    String regValue = (String) RegistryUtilities.GetRegValue(_uninstallRegKey, "DisplayVersion");
                    String cwaMediaVersion = GetCwaMediaVersion();
                    Version installedVersion, mediaVersion;
                    if (Version.TryParse(regValue, out installedVersion) && Version.TryParse(cwaMediaVersion, out mediaVersion))
                        return installedVersion >= mediaVersion;
                    return String.Compare(regValue, cwaMediaVersion, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                return false;
            }
        }

        public override bool AVersionIsInstalled {
            get 
            {
                // Only the key's presence counts, and none of its values are read.
                if (RegistryUtilities.CheckRegKeyExists(_uninstallRegKey)) { return true;}
                return false;
            }
        }

        public override void Install(InstallationContext context)
        {
            string installCmd = Path.Combine(InstallationEnvironment.LayoutRoot, CwaPath);
            string destinationDir = Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory, DestinationPath);
            // The arguments come out as /noreboot /silent /includeSSON INSTALLDIR="<dir>" plus a
            // trailing space. The directory is quoted so a path with spaces stays one argument.
            StringBuilder installParams = new StringBuilder();

            installParams.Append(@"/noreboot");
            installParams.Append(' ');

            installParams.Append(@"/silent");
            installParams.Append(' ');

            installParams.Append(@"/includeSSON");
            installParams.Append(' ');

            installParams.Append("INSTALLDIR=" + "\"" + destinationDir + "\"");
            installParams.Append(' ');

            String paramString = installParams.ToString();

            Log.TraceMsg("About to install Obrotro Workspace App with parameters: {0}", paramString);
            int resultCode;
            // Exceptions from starting or running the process are logged and rethrown unchanged.
            // Exit codes are handled only after a normal return.
            try
            {
                resultCode = CoreUtilities.RunProcessSync(installCmd, paramString);
            } catch (Exception ex) 
            {
                Log.TraceErr("Failed to start process, Obrotro Workspace App installation failed. {0}", ex.Message);
                throw;
            }
            if (resultCode ==0)
            {
                Log.TraceMsg("Obrotro Workspace App installed successfully");
            }
            else if(resultCode == Constants.SUCCESS_REBOOT_REQUIRED)
            {
                // A reboot-required exit counts as success but records a lazy reboot against this
                // component's Name.
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                Log.TraceMsg("Obrotro Workspace App has installed and requested reboot to complete installation.");
            }
            else
            {
                // Any other exit code becomes a MetaInstallerException carrying the executable's
                // file name, the argument string, the code and the operation name.
                string msiName = Path.GetFileName(installCmd);
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, msiName, resultCode),
                                                msiName, paramString, resultCode, "Install");
            }
        }

        public override void Remove(InstallationContext context)
        {
            Log.TraceMsg("Querying Uninstall Registry Key to get commandline for uninstalling Obrotro Workspace App...");
            string uninstallRegString = (string)RegistryUtilities.GetRegValue(_uninstallRegKey, "UninstallString");

            // Extracting file path and parameter to execute Obrotro Workspace App uninstaller

            // remove double quotes
            uninstallRegString = uninstallRegString.Replace("\"", string.Empty);
            Log.TraceMsg("Uninstall Registry string queried successfully: {0}", uninstallRegString);

            int resultCode;
            string file;
            string parameters;
            try
            {
                // get file path
                string[] splitPath = { ".exe" };
                // Example: "C:\X\setup.exe /uninstall" splits into "C:\X\setup" and " /uninstall",
                // so file becomes C:\X\setup.exe and parameters becomes /uninstall /silent. A
                // string without .exe leaves one element, and reading fileString[1] then throws
                // into the catch below.
                string[] fileString = uninstallRegString.Split(splitPath, StringSplitOptions.None);
                file = fileString[0] + ".exe";
                Log.TraceMsg("Exe to launch: {0}", file);

                //get parameters
                parameters = fileString[1].Trim() + " /silent";
                Log.TraceMsg("Args: {0}", parameters);

                Log.TraceMsg("About to uninstall Obrotro Workspace App with parameters: {0}", parameters);
                resultCode = CoreUtilities.RunProcessSync(file, parameters);

                // If msiexec is running, wait.  Note: /uninstall command is not a synchronous process by itself as uninstall
                // process continues in the background after spawning msiexec.
                bool processrunning;
                // Polls every 3 seconds, at least once, until no process whose upper-cased name
                // contains MSIEXEC is running. Any msiexec process counts, not only one started by
                // this uninstall, and the loop has no time limit.
                do
                {
                    Thread.Sleep(3000);
                    processrunning = Process.GetProcesses().Any(proc => proc.ProcessName.ToUpper(CultureInfo.InvariantCulture).Contains("MSIEXEC"));
                }
                while (processrunning);
            }
            catch (Exception ex) 
            {
                Log.TraceErr("Failed to start process, uninstallation of Obrotro Workspace App failed. {0}", ex.Message);
                throw;
            }

            // The exit code checked is the launcher's, taken before the wait. Only 0 counts as
            // success; unlike Install, no reboot code is accepted here.
            if (resultCode == 0)
            {
                Log.TraceMsg("Obrotro Workspace App uninstalled successfully");
            }
            else
            {
                string msiName = Path.GetFileName(file);
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentRemoveFailed, msiName, resultCode),
                                                msiName, parameters, resultCode, "Remove");
            }
        }

        protected override void InitializeDependencies() { }

        private static string GetCwaMediaVersion()
        {
            String retString = "0.0.0.0";
            try
            {
                String cwaPath = Path.Combine(InstallationEnvironment.LayoutRoot, CwaPath);
                if (File.Exists(cwaPath))
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(cwaPath);
                    if (fvi != null)
                        retString = fvi.FileVersion;
                }
            }
            catch (Exception ex) {
                global::System.Console.WriteLine(ex);
                throw;
            }
            return retString;
        }
    }
}
