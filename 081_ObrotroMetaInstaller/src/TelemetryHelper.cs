/*
 * Drives the telemetry service's Call Home feature through its PowerShell module. CreateScript
 * reads the service's install folder from the registry once, caches it, and puts an Import-Module
 * of TelemetryModule.dll in front of each command. The status query runs powershell.exe as a
 * separate process and reads its output. Enabling, disabling and credential checks run in an
 * in-process PoshRuntime, with credentials or tokens passed as runspace variables.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Security;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Exceptions;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    public static class TelemetryHelper
    {
        /// <summary>
        /// Holds the cached install location without a trailing backslash; it is set on the first
        /// successful CreateScript and reused afterwards.
        /// </summary>
        private static string _installPath;

        private static string CreateScript(string command)
        {
            if (_installPath == null)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Install\TelemetryService"))
                {
                    if (key == null)
                    {
                        // A missing key throws before anything is cached, so the next call reads
                        // the registry again.
                        throw new ItemNotFoundException("Telemetry Service not found");
                    }

                    _installPath = ((string)key.GetValue("InstallLocation")).TrimEnd('\\');
                }
            }

            // For example, an InstallLocation of D:\Apps\ gives D:\Apps\Telemetry
            // Service\TelemetryModule\TelemetryModule.dll.
            var modulePath = _installPath + @"\Telemetry Service\TelemetryModule\TelemetryModule.dll";
            // The module path goes in single quotes, followed by a newline and the command, so the
            // command runs as a second line after the import.
            var importScript = string.Format(CultureInfo.InvariantCulture,
                                             "Import-Module -Name '{0}'\n{1}",
                                             modulePath,
                                             command);

            return importScript;
        }

        public static bool CallHomeCanBeConfigured()
        {
            // Configuration is not offered when removing or when the telemetry component is
            // excluded. It is also not offered when a base version is installed and Call Home
            // already reports being enabled.
            if (InstallationEnvironment.InstallationMode == InstallMode.Remove ||
                InstallationEnvironment.Manager.IsComponentExcluded<TelemetryServiceComponent>())
                return false;

            if ((InstallationEnvironment.Manager.GetComponent<TelemetryServiceComponent>().BaseAVersionIsInstalled) && IsCallHomeConfigured())
                return false;

            return true;
        }

        public static bool IsCallHomeConfigured()
        {
            // A service that is not running is treated as not configured instead of being queried.
            if (!CoreUtilities.IsServiceRunning(TelemetryServiceComponent.ServiceName, 1))
            {
                Log.TraceMsg("Telemetry Service is not running. It is not possible to assess whether Call Home is configured. Continuing with assumption that it is not configured!");
                return false;
            }

            try
            {
                var status = string.Empty;
                // Get-ObrotroCallHome is called only if the loaded module defines it. Each output
                // callback overwrites status, so only the last string reported is parsed.
                CoreUtilities.RunProcessSync("powershell.exe", CreateScript("if (Get-Command Get-ObrotroCallHome -errorAction SilentlyContinue) { (Get-ObrotroCallHome).IsEnabled }"), new CoreUtilities.OutputCallback(s => { status = s; }));
                if (!string.IsNullOrEmpty(status))
                {
                    bool curStatus;
                    // TryParse accepts True or False in any letter case; any other text is logged
                    // and counts as not configured.
                    if (bool.TryParse(status, out curStatus))
                    {
                        Log.TraceMsg("Call Home status is: {0}", curStatus);
                        return curStatus;
                    }

                    Log.TraceErr("Could not process status of Call Home");
                    return false;
                }

                // No output at all, as when the command is missing, also counts as not configured.
                return false;
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
                return false;
            }
        }

        public static void ConfigurePeriodicUploads(string userName, SecureString password)
        {
            using (var ps = new PoshRuntime())
            {
                var credentials = new PSCredential(userName, password);

                ps.AddVariable("credentials", credentials);
                var enableScript = CreateScript("Enable-ObrotroCallHome -Credential $credentials -Confirm:$false");
                // For a VDA meta installer preparing a master image, the command also gets the
                // -MasterImage switch.
                if (CoreUtilities.IsVdaMetaInstaller && (InstallationEnvironment.UserPrefs.MasterImage))
                {
                    // Appended to the end of the script, so the switch joins the
                    // Enable-ObrotroCallHome command on the final line.
                    enableScript += " -MasterImage";
                }

                // Errors the cmdlet writes are collected by the runtime but not inspected here;
                // only an exception from Invoke reaches the caller.
                ps.ExecuteScript(enableScript);
                Obrotro.MetaInstaller.Log.TraceMsg("Enabled Call Home for User: {0}", credentials.UserName);
            }
        }

        public static void ConfigureCallHomeWithCisToken(string cisToken)
        {
            using (var ps = new PoshRuntime())
            {
                ps.AddVariable("CisToken", cisToken);
                var enableScript = CreateScript("Enable-ObrotroCallHome -UploadToken $CisToken -Confirm:$false");
                if (CoreUtilities.IsVdaMetaInstaller && (InstallationEnvironment.UserPrefs.MasterImage))
                {
                    // This adds the same master image switch as the credential-based enabling
                    // does.
                    enableScript += " -MasterImage";
                }

                ps.ExecuteScript(enableScript);
                Obrotro.MetaInstaller.Log.TraceMsg("Enabled Call Home using CIS token");
            }
        }

        public static void DisablePeriodicUploads()
        {
            using (var ps = new PoshRuntime())
            {
                ps.ExecuteScript(CreateScript("Disable-ObrotroCallHome"));
                Obrotro.MetaInstaller.Log.TraceMsg("Disabled Call Home");
            }
        }

        public static bool ValidateCredentials(string userName, SecureString password)
        {
            using (var ps = new PoshRuntime())
            {
                ps.AddVariable("credentials", new PSCredential(userName, password));

                var operationResults = ps.ExecuteScript(CreateScript("Test-ObrotroCallHomeUploadCredentials -Credential $credentials"));
                // Only the first output object is compared, ignoring case: Valid gives true,
                // Invalid gives false and Incomplete throws. Any other value falls through to the
                // error check below.
                if (operationResults != null && operationResults.Count > 0)
                {
                    if (string.Compare("Valid", operationResults[0].ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }

                    if (string.Compare("Invalid", operationResults[0].ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return false;
                    }

                    if (string.Compare("Incomplete", operationResults[0].ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        throw new MetaInstallerException("Unexpected error during Call Home credential validation", false);
                    }
                }

                // With no decisive output, an error id containing UserAuthenticationForbidden
                // means the credentials were rejected; anything else throws.
                if (ps.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    return false;
                }

                throw new MetaInstallerException("Unexpected error during Call Home credential validation", false);
            }
        }
    }
}
