/*
 * Installs, upgrades and configures the ICA service package, which ships only as a 64-bit MSI.
 * Install runs in two passes. When a version is already installed, it removes two older add-on
 * products and the current package, runs the ICA tool's cleanup steps, requests an immediate
 * reboot and sets UserPrefs.IsHdxMsiUpgrade. On the next pass it does a fresh install and, because
 * the flag is set, runs the tool's Upgrade mode and clears the flag. Configure runs the same tool
 * with switches derived from preferences.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaTS : VdaMsiComponent
    {
        /// <summary>
        /// Registry key and value that OldInstallLocation reads to find a previous install
        /// directory.
        /// </summary>
        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";
        private const string RegKeyName = "Location";

        /// <summary>
        /// The 32-bit upgrade code and package path are empty, so only the 64-bit package is
        /// defined for this component.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return ""; }
        }

        protected override string UpgradeCode64
        {
            get { return "{F5453F83-2C78-40F5-BA36-51B13602758F}"; }
        }

        protected override string MsiPath32
        {
            get { return ""; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TS\IcaTS_x64.msi"; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentIcaTs; }
        }

        public override double InstallCost
        {
            get { return 37.9907; }
        }

        public override double ConfigureCost
        {
            get { return 2.3632; }
        }

        public override double UninstallCost
        {
            get { return 516.3193; }
        }

        public IcaTS(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// A new collection is built on each read. The second code is the same one that
        /// RemoveObrotroHdxwmiProvider looks for.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                Collection<string> removeDuringInstallUpgradeCodes = new Collection<string>();
                removeDuringInstallUpgradeCodes.Add("{83155C33-D41D-449A-A720-689A0CA55746}");
                removeDuringInstallUpgradeCodes.Add("{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}");
                return removeDuringInstallUpgradeCodes;
            }
        }

        /// <summary>
        /// Adds ALLOW_CLIENTHOSTEDAPPSURL=1 only when the preference is set; otherwise the property
        /// is left out instead of being passed as 0.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            if (InstallationEnvironment.UserPrefs.AllowClientHostedAppsUrl)
            {
                msiParams.Append("ALLOW_CLIENTHOSTEDAPPSURL", "1");
            }
        }

        public override void Install(InstallationContext context)
        {
            // Fresh-install branch. It is also the branch taken on the pass after the other branch
            // has removed the installed version.
            if (!AVersionIsInstalled)
            {
                // The tool's CleanUp mode runs before base.Install, both on a first install and on
                // the second pass of an upgrade.
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:CleanUp ", false);

                // Perform a fresh install of porticaTs
                base.Install(context);

                // Complete the port ICA MSI Upgrade.
                if (InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    // Upgrade mode runs only after base.Install returns. The flag is cleared
                    // afterwards so later installs do not repeat it.
                    ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:Upgrade ", false);

                    InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = false;
                }
            }
            else
            {
                // Existing-version branch. The two add-on products are removed first, then the
                // configuration is dumped, then the main package is removed.
                RemoveObrotroHdxwmiProvider(context);

                RemoveObrotroHdxMediaStreamForFlash(context);

                // IcaConfigTool.exe /ExecutionMode:DumpConfiguration
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:DumpConfiguration ", false);

                Remove(context);
                // PreCleanUp runs after Remove. The immediate reboot and the flag set below make
                // the next Install pass take the fresh-install branch and finish with Upgrade
                // mode.
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:PreCleanUp ", false);
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
            }
        }

        public override bool IsReconfigurable()
        {
            return true;
        }

        protected override string SpecialInstallDirectoryOverride
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro"); }
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaTS.");
            // Each preference maps to an explicit TRUE or FALSE switch, so the tool always gets
            // all three, and the Authenticated Users switch is always TRUE. For example,
            // ChangeFirewall true with both UDP preferences false gives "/ExecutionMode:configure
            // /ENABLE_FIREWALL_PORT:TRUE /ENABLE_REAL_TIME_TRANSPORT:FALSE
            // /ENABLE_HDX_UDP_PORT:FALSE /AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE ".
            string strCommandLineParam = "/ExecutionMode:configure ";

            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                strCommandLineParam += "/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                strCommandLineParam += "/ENABLE_FIREWALL_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
            {
                strCommandLineParam += "/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            }
            else
            {
                strCommandLineParam += "/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
            {
                strCommandLineParam += "/ENABLE_HDX_UDP_PORT:TRUE ";
            }
            else
            {
                strCommandLineParam += "/ENABLE_HDX_UDP_PORT:FALSE ";
            }
            strCommandLineParam += "/AddAuthenticatedUsersToRemoteDesktopUserGroup:TRUE ";

            ConfigUtilities.ExecuteIcaConfigurationTool(strCommandLineParam, true);

            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                // A true result from ConfigureExternalVdaTools is treated as failure. The
                // exception it triggers stops Configure before base.Configure runs.
                bool result = IcaWS.ConfigureExternalVdaTools();

                if (result)
                {
                    throw new MetaInstaller.Exceptions.MetaInstallerException("VDA Configuration failed", false);
                }
            }

            // Trigger a reboot at the end of the VDA configuration in reconfiguration scenario
            else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                // The lazy reboot is requested only in Reconfigure mode; modes other than Install
                // and Reconfigure take neither branch.
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
            }
            
            base.Configure(context);
        }

        /// <summary>
        /// Static lookup of an earlier install root: "C:\Program Files\Obrotro\ICAService" becomes
        /// "C:\Program Files\Obrotro". Replace removes every occurrence of the substring, not just
        /// a trailing one. A missing or empty value returns null, and any exception, including a
        /// non-string value failing the cast, is logged and also returns null.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");
                    string retVal = null;
                    var tempResult = (string)RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);
                    if (!string.IsNullOrEmpty(tempResult))
                    {
                        retVal = tempResult.Replace(@"\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", retVal);
                    }
                    return retVal;
                }
                catch (Exception e)
                {
                    Log.TraceMsg("OldInstallLocation: Search for old VDA install location failed with exception {0}", e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Stops the broker agent and the listed service-side services in this fixed order before
        /// the package is upgraded. None of them is restarted here.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("BrokerAgent");
            CoreUtilities.StopService("Obrotro EUEM");
            CoreUtilities.StopService("Obrotro Encryption Service");
            CoreUtilities.StopService("ObrotroRedirector");
            CoreUtilities.StopService("CtxAudioSrv");
            CoreUtilities.StopService("CtxBrowserSvc");
            CoreUtilities.StopService("CtxHdxWebSocketService");
            CoreUtilities.StopService("CtxMultiTouchSvc");
            CoreUtilities.StopService("CtxNsapSvc");
            CoreUtilities.StopService("CtxPortFwdSvc");
            CoreUtilities.StopService("CtxSmartCardSvc");
            CoreUtilities.StopService("cpsvc");
            CoreUtilities.StopService("CtxSensVcSvc");
            CoreUtilities.StopService("MRVCSvc");
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            // The Windows role and feature components are added only when IsAppServerClientCapable
            // is false. The desktop experience component is needed only on OS versions below
            // Windows Server 2012.
            if (! CoreUtilities.IsAppServerClientCapable)
            {
                Dependencies.Add(Manager.GetComponent(typeof(RdsComponents)));
                Dependencies.Add(Manager.GetComponent(typeof(RdpComponents)));
                if (InstallationEnvironment.OSVersion < OS.WindowsServer2012)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));
                }
                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
            // Both runtime components are added regardless of architecture, unlike sibling
            // components that add the 32-bit runtime only on x64.
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
        }

        protected override bool UseInstallDir
        {
            get { return true; }
        }

        #region MSI backup methods...

        /// <summary>
        /// Removes the older WMI provider product only when EnumRelatedProducts returns non-null
        /// for its upgrade code; a null result leaves nothing to remove. iRet is passed in as 0 and
        /// is not read afterwards.
        /// </summary>
        private static void RemoveObrotroHdxwmiProvider(InstallationContext context)
        {
            // uninstall ObrotroHDXWMIProvider.msi if it is installed.
            string upgradeCode = "{DBAE9AAB-167E-4A78-A9A2-8EAF0B4AE67E}";
            string msiPath = @"Virtual Desktop Components\TS\ObrotroHDXWMIProvider-x64.msi";
            uint iRet = 0;
            object hProduct;

            hProduct = Msi.EnumRelatedProducts(upgradeCode, iRet);
            if (hProduct != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXWMIProvider-x64.msi) with upgrade code {0}", upgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, msiPath);
            }
        }

        /// <summary>
        /// Follows the same check-then-remove pattern for the older Flash media stream product,
        /// with its own upgrade code and package path.
        /// </summary>
        private static void RemoveObrotroHdxMediaStreamForFlash(InstallationContext context)
        {
            // uninstall ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi if it is installed.
            string upgradeCode = "{67A16C0A-F797-414D-AB8D-C0818C8DE51F}";
            string msiPath = @"Virtual Desktop Components\TS\ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi";
            uint iRet = 0;
            object hProduct;

            hProduct = Msi.EnumRelatedProducts(upgradeCode, iRet);
            if (hProduct != null)
            {
                Log.TraceMsg("Removing product (ObrotroHDXMediaStreamForFlash-ServerInstall-x64.msi) with upgrade code {0}", upgradeCode);
                Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, msiPath);
            }
        }

        #endregion
    }
}
