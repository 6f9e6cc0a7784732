using Obrotro.MetaInstaller.Analytics;
using static Obrotro.MetaInstaller.Analytics.Session;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// License server Component information
    /// </summary>
    public sealed class LicenseServerComponent : MsiComponent
    {
        /// <summary>
        /// true if this is an upgrade
        /// </summary>
        private bool _upgrading;
        /// <summary>
        /// License server's configkey
        /// </summary>
        private RegistryKey _configKey;

        /// <summary>
        /// Optin file path
        /// </summary>
        private string _optinFilePath = string.Empty;

        /// <summary>
        /// Boolean value to determine if licenseserver is already configured from UI for quiet upgrade of LicenseServer
        /// </summary>
        private bool _isConfigured = true;

        /// <summary>
        /// analytics key string to check the opt-in level
        /// </summary>
        private string analyticsKey = "#OBROTRO CEIP";

        /// <summary>
        /// Constructor sets whether this is an upgrade and calls common constructor
        /// </summary>
        /// <param name="manager">
        /// Installer manager object
        /// </param>
        public LicenseServerComponent(InstallationManager manager)
            : base(manager)
        {
            // If config key is not null, then licensing was already installed
            if (null != GetConfigKey())
            {
                // Only the presence of the key is checked here, so a leftover Install key from a
                // partial removal also marks this as an upgrade.
                _upgrading = true;
            }
        }

        #region Fields

        /// <summary>
        /// 32-bit UpgradeCode
        /// </summary>
        protected override string UpgradeCode32
        {
            // Both architectures share one UpgradeCode, so the lookup finds the product whichever
            // bitness was installed.
            get { return "{82594B5A-5CA6-4C6F-A9F1-EF75A504B592}"; }
        }

        /// <summary>
        /// 64-bit UpgradeCode
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{82594B5A-5CA6-4C6F-A9F1-EF75A504B592}"; }
        }

        /// <summary>
        /// Relative path within the Prerequisites\x86 folder to the 32-bit MSI
        /// </summary>
        protected override string MsiPath32
        {
            // The same relative path is used for both bitnesses; only the Prerequisites\x86 or
            // \x64 root differs.
            get { return @"Licensing\CTX_Licensing.msi"; }
        }

        /// <summary>
        /// Relative path within the Prerequisites\x64 folder to the 64-bit MSI
        /// </summary>
        protected override string MsiPath64
        {
            get { return @"Licensing\CTX_Licensing.msi"; }
        }

        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        /// <override>MetaInstallerComponent.Name</override>
        public override string Name
        {
            get { return Resources.ComponentLicenseServer; }
        }

        /// <summary>
        /// Despite its name this is a command: calling it clears _isConfigured so that Configure
        /// runs even in interactive mode.
        /// </summary>
        public void IsConfigured()
        {
            _isConfigured = false;
        }

        /// <summary>
        /// Whether this is an upgrade
        /// </summary>
        public bool LicenseServerUpgrading
        {
            get { return _upgrading; }
            set { _upgrading = value; }
        }

        /// <summary>
        /// CalculateMsiParameters (set LAUNCHPOSTCONFIG and ENABLELAC)
        /// </summary>
        /// <param name="msiParams"></param>
        /// <override>MsiComponent.CalculateMsiParameters</override>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Configuration will be handled BY this installer.
            msiParams.Append("LAUNCHPOSTCONFIG", "0");

            // Both values are passed explicitly so that the MSI leaves configuration to Configure
            // rather than running it itself.
            msiParams.Append("ENABLELAC", "0");
        }

        /// <summary>
        /// Configuration code for License Server store
        /// </summary>
        public RegistryKey GetConfigKey()
        {
            // The native registry view is tried first; on x64 the Wow6432Node path is the fallback
            // for a 32-bit install.
            _configKey = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\LicenseServer\\Install");

            // 32-bit?
            if ((_configKey == null) && (InstallationEnvironment.IsX64()))
            {
                // No, try looking in Wow6432Node
                _configKey = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Obrotro\\LicenseServer\\Install");
            }

            // Returns null when neither key exists, and callers that read values must check for
            // that.
            return _configKey;
        }

        /// <summary>
        /// Reads the license server optin file to ascertain if the telemetry upload is already configured in older version of installer.
        /// </summary>
        /// <returns>
        /// Returns true, if the optin level is already set.
        /// Else returns false
        /// </returns>
        public bool GetConfig()
        {
            // This event is never closed in this method.
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("MSICfgLS", "config", GetType().Name);

            string optinValueInFile = string.Empty;
            // GetConfigKey may return null, and GetValue would then throw, so this method assumes
            // the license server is installed.
            RegistryKey configKey = GetConfigKey();

            // Find static portion of the path for opt-in file
            string folderInstallDir = (string)configKey.GetValue("LS_Install_Dir");
            // The last three characters of LS_Install_Dir are dropped before MyFiles is appended.
            // For example, a value ending in a three-character folder such as "...\LS\" becomes
            // its parent.
            _optinFilePath = Path.Combine(folderInstallDir.Substring(0, folderInstallDir.Length - 3), @"MyFiles\OBROTRO.opt");

            // Check for existence of the file
            if (string.IsNullOrEmpty(_optinFilePath) || !File.Exists(_optinFilePath))
            {
                return false;
            }

            // Read the values from the options file
            try
            {
                // A failure to read the file is logged and treated as having no opt-in value, not
                // as fatal.
                string[] optionsFileLines = File.ReadAllLines(_optinFilePath);
                foreach (string line in optionsFileLines)
                {
                    // Only comment lines carrying the key count, and a later matching line
                    // overwrites an earlier one, so the last match wins.
                    if (line.StartsWith("#", StringComparison.OrdinalIgnoreCase) && (line.Contains(analyticsKey)))
                    {
                        // Everything after the key up to the end of the line is taken as the
                        // value. For example, "#OBROTRO CEIP DIAG" yields " DIAG", which is
                        // trimmed below.
                        int indexValue = line.IndexOf(analyticsKey, StringComparison.OrdinalIgnoreCase) + analyticsKey.Length;
                        optinValueInFile = line.Substring(indexValue);
                    }
                }
            }
            catch (Exception e)
            {
                // Not fatal, we will proceed with NO_SELECTION
                Log.TraceErr("Non fatal error. Error while reading OBROTRO optin file", e.Message);
            }

            if (string.IsNullOrEmpty(optinValueInFile.Trim()))
            {
                // Empty optin value in the file.
                return false;
            }

            // Matching is exact and case-sensitive after trimming; "diag" or any unknown token
            // returns false and leaves the preference unchanged.
            if (optinValueInFile.Trim() == "DIAG")
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Diagnostic;
            }
            else if (optinValueInFile.Trim() == "UNID" || optinValueInFile.Trim() == "ANON")
            {
                // ANON and UNID both map to Unidentified.
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.Unidentified;
            }
            else if (optinValueInFile.Trim() == "NONE")
            {
                InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.None;
            }
            else
            {
                // No matching optin level found
                return false;
            }

            // Found and read the ANALYTICS value from the options file successfully

            return true;
        }

        /// <summary>
        /// Configure the new License Server
        /// </summary>
        /// <param name="context">
        /// Context of the Setup (includes logging data)
        /// </param>
        /// <override>MsiComponent.Configure</override>
        /// <exception>Throws a MetaInstallerException if License Server configuration fails</exception>
        public override void Configure(InstallationContext context)
        {
            // If Configured is true, then configuration already done from UI, hence skip in quiet mode
            if (_isConfigured && InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Normal)
            {
                // In interactive mode the UI is expected to have already run configuration, unless
                // IsConfigured() cleared the flag.
                Log.TraceMsg("Configuration attempt from installation UI");
                return;
            }

            PkgEvent pkgEvent = Session.Controller.NewPkgEvent("MSICfgLS", "config", GetType().Name);
            pkgEvent.Succeeded = false;

            string licenseServerConfigPath = string.Empty;
            bool configureLicenseServer = true;
            int retCode = 0;

            RegistryKey configKey = GetConfigKey();
            if (null != configKey)
            {
                // PostConfigToolDir must be present; a null value makes Path.Combine throw before
                // the existence check is reached.
                licenseServerConfigPath = Path.Combine((string)configKey.GetValue("PostConfigToolDir"), "Licensing.Configuration.tool.exe");
            }

            if ((string.IsNullOrEmpty(licenseServerConfigPath)) || (!File.Exists(licenseServerConfigPath)))
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "failed path " + Path.GetFileName(licenseServerConfigPath), false);
                throw new MetaInstallerException(
                    "Could not find License Server configuration tool",
                    "LicenseServerComponent",
                    "Licensing.Configuration.tool.exe",
                    (int)MetaInstallerErrors.FileNotFound,
                    string.Empty);
            }

            // These ports must match the ones reported by the exit-code switch below: 27000, 7279,
            // 8082 and 8083.
            string licenseServerCommandLine = @"/LSPORT=27000 /VDPORT=7279 /MCPORT=8082 /WSLPORT=8083 /SARENEWALOPTIN=Manual";

            if(!_isConfigured)
            {
                _isConfigured = true;
            }

            if (InstallationEnvironment.UserPrefs.ChangeFirewall == false)
            {
                licenseServerCommandLine += " /NO_FIREWALL=1";
            }

            // Licenseserver configuration for upgrade
            if ((InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet) && (this._upgrading == true))
            {
                // On a quiet upgrade, an opt-in level already in the options file means CEIPOPTIN
                // is left out so that the existing setting is kept.
                if (false == GetConfig())
                {
                    if (InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.NoSelection)
                    {
                        // A quiet upgrade with no stored level and no user choice defaults to
                        // NONE.
                        InstallationEnvironment.UserPrefs.LicenseServerTelemetryData = LicenseServerTelemetryData.None;
                    }
                }
                else
                {
                    configureLicenseServer = false;
                }
            }

            // New install
            if (configureLicenseServer == true)
            {
                // NoSelection and None both send NONE; any other level is passed by its enum name,
                // so the enum names must be values the tool accepts.
                if ((InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.NoSelection) || (InstallationEnvironment.UserPrefs.LicenseServerTelemetryData == LicenseServerTelemetryData.None))
                {
                    licenseServerCommandLine += " /CEIPOPTIN=" + "NONE";
                }
                else
                {
                    licenseServerCommandLine += @" /CEIPOPTIN=" + InstallationEnvironment.UserPrefs.LicenseServerTelemetryData.ToString();
                }
            }

            retCode = CoreUtilities.RunProcessSync(licenseServerConfigPath, licenseServerCommandLine);
            pkgEvent.ReturnCode = retCode;
            int errorCode = 0;
            // Exit codes 8 to 11 each mean one port is busy and are mapped to that port number for
            // the error report.
            switch (retCode)
            {
                case 8:
                    errorCode = 27000;
                    break;
                case 9:
                    errorCode = 7279;
                    break;
                case 10:
                    errorCode = 8082;
                    break;
                case 11:
                    errorCode = 8083;
                    break;
                // Exit code 221 means the server was already configured, and it is treated as
                // success without setting context.AnalyticsEvent.
                case 221:
                    Log.TraceMsg("Ignoring error code : 0x{0:X8}, as the license server is already configured. Returning success", retCode);
                    NeedsConfiguring = false;
                    NeedsUpgrading = false;
                    pkgEvent.Succeeded = true;
                    Session.Controller.ClosePkgEvent(pkgEvent, retCode, "success", true);
                    return;
                default:
                    break;
            }

            if (0 != errorCode)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, retCode, "A TCP / IP port required by the License Server is already in use. Port " + errorCode.ToString(CultureInfo.InvariantCulture), false);
                throw new MetaInstallerException(
                    "A TCP/IP port required by the License Server is already in use",
                    "LicenseServerComponent",
                    errorCode.ToString(CultureInfo.InvariantCulture),
                    (int)MetaInstallerErrors.PortInUse,
                    string.Empty);
            }

            // Any remaining nonzero code, port codes excepted, is reported as a tool failure.
            if (0 != retCode)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, retCode, "failed", false);
                throw new MetaInstallerException(
                    "License Server configuration tool failed",
                    "LicenseServerComponent",
                    retCode.ToString(CultureInfo.InvariantCulture),
                    (int)MetaInstallerErrors.ToolFailed,
                    string.Empty);
            }

            context.AnalyticsEvent = pkgEvent;
            NeedsConfiguring = false;
            NeedsUpgrading = false;
            pkgEvent.Succeeded = true;
            Session.Controller.ClosePkgEvent(pkgEvent, retCode, "success", true);
        }

        /// <summary>
        /// Log any dependencies, no dependencies in our case
        /// </summary>
        /// <override>InstallableComponent.InitializeDependencies</override>
        protected override void InitializeDependencies() { }

        /// <summary>
        /// Determine whether we can install on this OS.
        /// </summary>
        /// <returns>
        /// True if this OS is supported for License Server install
        /// False if not
        /// </returns>
        /// <override>MsiComponent.CanInstallOnThisMachine</override>
        public override bool CanInstallOnThisMachine()
        {
            OS OSVersion = InstallationEnvironment.OSVersion;
            int ServicePackMajor = InstallationEnvironment.ServicePackMajor;

            // Server 2008, 2003 and Vista need service pack 2 or later (1 < ServicePackMajor), and
            // 2016 or later relies on the OS enum being ordered. Versions between 2008 R2 and 2016
            // are excluded.
            return (
                    ((OS.WindowsServer2008 == OSVersion) && (1 < ServicePackMajor))
                 || (OS.WindowsServer2008R2 == OSVersion)
                 || ((OS.WindowsServer2003 == OSVersion) && (1 < ServicePackMajor))
                 || (OS.WindowsServer2003R2 == OSVersion)
                 || ((OS.WindowsVista == OSVersion) && (1 < ServicePackMajor))
                 || (OS.WindowsServer2016 <= OSVersion))
                 && base.CanInstallOnThisMachine();
        }

        public override void Install(InstallationContext context)
        {
            base.Install(context);
        }

        /// <summary>
        /// Indicates that the component should be installed and
        /// an INSTALLDIR parameter should be included
        /// </summary>
        protected override bool UseInstallDir
        {
            get
            {
                return true;
            }
        }
        #endregion
        #region Cost

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                // These costs are relative durations, probably in seconds, used for progress
                // weighting.
                return 61.9901833333333;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 9.71695;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 21.693225;
            }
        }
        #endregion
    }
}
