/*
 * Installs a desktop experience package, shipped only for 64-bit, and on configure runs a
 * PowerShell integration script from a directory the package records in the registry. Configure
 * skips the script when the user disabled the role or an upgrade is in progress, and throws if the
 * registry path is empty. Otherwise it runs the script under the AllSigned policy and turns the
 * exit code into a lazy reboot request or a logged error. base.Configure runs in every case except
 * that throw. The component depends on IcaTS.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroEnhancedDesktopExperienceComponent : VdaMsiComponent
    {
        private const string RegKeyObrotroEnhancedDesktopExperience = @"Software\Obrotro\Roles\RalveVan";
        private const string RegNameObrotroEnhancedDesktopExperience = "ConfigurationToolLocation";
        private const string EnhancedDesktopExperienceInstallIntegrationScript = "Install-CtxDesktopExperience.ps1";

        /// <summary>
        /// Read again on every access, so Configure queries the registry several times. If the key
        /// is absent, OpenSubKey returns null and the resulting exception is caught. A missing key,
        /// a missing value or any read error therefore all yield an empty string.
        /// </summary>
        private static string enhancedDesktopExperienceConfiguredDir
        {
            get
            {
                try
                {
                    return (string)Registry.LocalMachine.OpenSubKey(RegKeyObrotroEnhancedDesktopExperience, RegistryKeyPermissionCheck.ReadSubTree).GetValue(RegNameObrotroEnhancedDesktopExperience, string.Empty);
                }
                catch(Exception)
                {
                    return string.Empty;
                }
            }
        }
        protected override string UpgradeCode32
        {
            get { return string.Empty; }

        }

        protected override string UpgradeCode64
        {
            get { return "{D4420A54-C9EC-4E84-BCA0-2101C682A4DF}"; }
        }

        protected override string MsiPath32
        {
            get { return string.Empty; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TS\Desktop Experience\EnhancedDesktopSetup.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentObrotroEnhancedDesktopExperience; }
        }

        public override double InstallCost
        {
            get { return 0.7231; }
        }

        public override double ConfigureCost
        {
            get { return 5.0030; }
        }

        public override double UninstallCost
        {
            get { return 1.1791; }
        }

        public ObrotroEnhancedDesktopExperienceComponent(InstallationManager manager) : base(manager) { }

        public override void Configure(InstallationContext context)
        {

            if (!InstallationEnvironment.UserPrefs.DoNotEnableDesktopExperienceRole)
            {
                if (!InstallationEnvironment.Upgrading)
                {
                    // An empty path is fatal on a fresh install. The exception carries an
                    // identifier and stops Configure before base.Configure.
                    if (string.IsNullOrEmpty(enhancedDesktopExperienceConfiguredDir))
                    {
                        throw new MetaInstallerException("Enhanced Desktop Installer has not configured the installation path in the registry." + EnhancedDesktopExperienceInstallIntegrationScript + " will not be executed", "EnhancedDesktopExperienceNoInstallPath");
                    }
                    Log.TraceMsg(@"Attempting to execute Obrotro Enhanced Desktop Experience script "+EnhancedDesktopExperienceInstallIntegrationScript+".");
                    string strExecutable = "PowerShell.exe";
                    StringBuilder strBuilder = new StringBuilder();
                    // The script path is quoted so a directory with spaces stays one argument, and
                    // AllSigned makes PowerShell run the script only if it is signed.
                    strBuilder.Append("-ExecutionPolicy AllSigned" + @" -File " + "\"" + Path.Combine(enhancedDesktopExperienceConfiguredDir , EnhancedDesktopExperienceInstallIntegrationScript) + "\"");
                    // Holds the same command in readable form; it is logged whenever the script
                    // fails so the command can be run by hand.
                    string Info = "Run the following command : powershell.exe -ExecutionPolicy AllSigned" + @" -File " +Path.Combine(enhancedDesktopExperienceConfiguredDir, EnhancedDesktopExperienceInstallIntegrationScript);

                    int intReturn = 0;
                    try
                    {
                        // If starting the process throws, the error and the manual command are
                        // logged. intReturn then stays 0, so the run is treated as a success
                        // below.
                        intReturn = CoreUtilities.RunProcessSync(strExecutable, strBuilder.ToString());
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Error {0} while executing the Install script", ex.Message);
                        Log.TraceMsg(Info);
                    }
                    
                    // The reboot-required code is turned into a lazy reboot and reset to 0, so it
                    // is not also logged as an error.
                    if (intReturn == Constants.SUCCESS_REBOOT_REQUIRED)
                    {
                        context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                        intReturn = 0; //Reset return value
                    }

                    // Any other non-zero exit code is only logged; Configure continues and does
                    // not throw.
                    if (intReturn != 0)
                    {
                        Log.TraceMsg("Error while executing the "+EnhancedDesktopExperienceInstallIntegrationScript+" script.");
                        Log.TraceMsg(Info);
                    }

                }
                
            }
            else
            {
                Log.TraceMsg("The Configuration of Obrotro Enhanced Desktop Experience was disabled for this installation.");
            }
            base.Configure(context);
        }

        protected override string SpecialInstallDirectoryOverride
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro"); }
        }

        protected override void InitializeDependencies()
        {
            // IcaTS is the only prerequisite.
            Dependencies.Add(Manager.GetComponent(typeof(IcaTS)));
        }

        /// <summary>
        /// On a fresh install the install directory is always used. During an upgrade it is used
        /// only when BaseProductVersion is at least ProductVersion.Arthur.
        /// </summary>
        protected override bool UseInstallDir
        {
            get
            {
                if (!InstallationEnvironment.Upgrading)
                {
                    return true;
                }
                return InstallationEnvironment.BaseProductVersion >= ProductVersion.Arthur;
            }
        }
    }
}
