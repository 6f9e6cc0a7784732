/*
 * Describes the DesktopStudio management console package. Its InitializeDependencies is where the
 * PowerShell SDK components from the neighbouring files join the install, together with .NET, SMO,
 * policy, storage and App-V components. It uses the same pair of older upgrade codes on every
 * bitness, skips the incompatible-product check and installs only on server or supported
 * workstation systems. For its in-use check, it reads the console's install location from the
 * registry and returns three module paths beneath it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.AccessControl;
using Obrotro.MetaInstaller.Prerequisites;
using System;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ManagementConsoleComponent : MsiComponent
    {
        /// <summary>
        /// These are the registry key and value name that GetInstallDirectory reads to find where
        /// the console is installed.
        /// </summary>
        private const string DesktopStudioInstallRegKey = @"SOFTWARE\Obrotro\DesktopStudio";
        private const string IndstallDirKeyName = "InstallLocation";

        protected override string UpgradeCode32
        {
            get
            {
                return "{39FB97E8-8CB4-4EFB-9E2D-B5F4E99D9369}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{31230E6C-71B9-422C-970F-87EDE1B70EDC}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"DesktopStudio\DesktopStudio_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"DesktopStudio\DesktopStudio_x64.msi";
            }
        }

        public ManagementConsoleComponent(InstallationManager manager) : base(manager)
        {
        }

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // The same two codes are returned on both bitnesses, unlike the SDK components
                // that pick their codes by IsX64. A new collection is built on every read.
                return new Collection<string> 
                { 
                    "{EE986812-2485-494D-B210-6F3768AD0A26}",  // Desktop studio bom (version less than 2.1)
                    "{F69EF596-80BF-49A5-B74B-8FA2D27A4C4E}" // Desktop studio component (version less than 2.2)
                };
            }
        }

        public override double InstallCost
        {
            get
            {
                return 3.5191666666666665;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.001;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 3.44092;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentManagementConsole;
            }
        }

        protected override void InitializeDependencies()
        {
            // Each dependency is resolved by type through the Manager and added in this order.
            // Several of these SDK classes are sealed internal components defined alongside this
            // one.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(PvsPowerShellSdkComponent)));
            // The 32-bit SMO component is always added; the 64-bit one only when IsX64 is true.
            Dependencies.Add(Manager.GetComponent(typeof(Smo32Component)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(Smo64Component)));
            }
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(PolicyComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ADIdentityServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AnalyticsServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppLibraryServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HighLevelPowerShellSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(HostingUnitServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(LicensingAdminPowerShellSnapIn)));
            Dependencies.Add(Manager.GetComponent(typeof(DelegatedAdminServiceSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(UPMSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(MonitoringServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppVComponent)));
            // TrustServiceSDKComponent is added for every application type except RalveVanCloud.
            if (MetaInstallerApplication.ApplicationType != MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
            }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        /// <summary>
        /// The base check runs first; the OS flags are consulted only if it passes.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }

        /// <summary>
        /// The value is not cached: every read queries the registry again, so building the three
        /// paths below costs three reads.
        /// </summary>
        private static string DesktopStudioInstalledPath
        {
            get { return GetInstallDirectory(DesktopStudioInstallRegKey, IndstallDirKeyName); }
        }

        private static string GetInstallDirectory(string key, string keyName)
        {
            // The as cast turns a missing value, or one of another type, into null, and ?? maps
            // that null to an empty string.
            return RegistryUtilities.GetRegValue(key, keyName) as string ?? string.Empty;
        }

        public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // If the install location is empty, Path.Combine returns the bare file name, for
            // example Desktops.UI.dll, which is a path relative to the current directory.
            return new List<string>
                       {
                           Path.Combine(DesktopStudioInstalledPath, @"Desktops.UI.dll"),
                           Path.Combine(DesktopStudioInstalledPath, @"DesktopGroups.UI.dll"),
                           Path.Combine(DesktopStudioInstalledPath, @"Obrotro.Console.CustomCommands.PowerShell.dll")
                       };
        }
    }
}
