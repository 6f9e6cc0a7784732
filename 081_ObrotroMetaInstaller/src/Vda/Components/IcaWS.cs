/*
 * Installs, upgrades, configures and removes the ICA MSI, running an ICA configuration tool in
 * different execution modes around the MSI steps. When a version is already installed, Install
 * dumps the configuration, removes the product, runs PreCleanUp, requests an immediate reboot and
 * sets IsHdxMsiUpgrade. A later Install with nothing installed cleans up, installs and, because of
 * that flag, runs Upgrade mode. Configure passes the firewall and UDP choices to the tool, then in
 * Install mode runs the remote assistance and VM optimizer tools. Server VDI mode is refused when
 * Remote Desktop Services is present.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Globalization;
using System.IO;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaWS : VdaMsiComponent
    {
        /// <summary>
        /// Both architectures use the same upgrade code, and IsVdaOlderThanVersion5 checks this
        /// code as well.
        /// </summary>
        protected override string UpgradeCode32 { get { return "{C5CA087F-BA72-41A1-A469-E137ECB54D2E}"; } }
        protected override string UpgradeCode64 { get { return "{C5CA087F-BA72-41A1-A469-E137ECB54D2E}"; } }
        protected override string MsiPath32 { get { return @"Virtual Desktop Components\WS\IcaWS_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Virtual Desktop Components\WS\IcaWS_x64.msi"; } }
        /// <summary>
        /// OldInstallLocation reads the previous install folder from this key and value name.
        /// </summary>
        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";
        private const string RegKeyName = "Location";
        /// <summary>
        /// Resolved against InstallationEnvironment.CDRoot and run with /configRA by
        /// ConfigureExternalVdaTools.
        /// </summary>
        private const string CfgRemoteMgmtAppPath = @"Virtual Desktop Components\ConfigRemoteMgmt.exe";
        private const string ArgRemoteAssistance = "/configRA";

        private const string VmOptimizerAppName = @"TargetOSOptimizer.exe";
        private const string ArgVmOptimizer = @"/q";
        /// <summary>
        /// ConfigureExternalVdaTools reads the folder holding TargetOSOptimizer.exe from here. A
        /// missing or empty value skips VM optimization.
        /// </summary>
        private const string RegKeyPvsAgent = @"Software\Obrotro\PvsAgent";
        private const string RegKeyOptimizeToolName = @"OPTIMIZETOOL";

        /// <summary>
        /// Computed once when the type initializes, from the machine-level windir variable plus
        /// \Temp. The upgrade branch of CalculateMsiParameters reads the dumped configuration from
        /// this path after the DumpConfiguration runs.
        /// </summary>
        private static readonly string AgentConfigurationFilePath = Path.Combine(Environment.GetEnvironmentVariable(@"windir", EnvironmentVariableTarget.Machine) + @"\Temp", @"AgentConfig.InstalledConfig.log");
        /// <summary>
        /// Cache for IsRdsHostInstalled. It stays null until the first check completes and is then
        /// reused for the rest of the process.
        /// </summary>
        private static bool? _isRdsHostInstalled;
        public override string Name
        {
            get{ return Resources.ComponentIcaWs;}
        }

        public override double InstallCost { get { return 87.6522; } }

        public override double ConfigureCost { get { return 116.041733333333; } }

        public override double UninstallCost { get { return 35.7751285714286; } }

        public IcaWS(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Each get builds a new one-element collection, so a caller that changes it does not
        /// affect the next caller.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Collection<string> { "{83155C33-D41D-449A-A720-689A0CA55746}"};
            }
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {

            // On upgrade, both tools dump the installed configuration to
            // AgentConfigurationFilePath so its values can be carried into UserPrefs.
            if (PerformingUpgrade)
            {
                //dump current config file info
                string cmdLine = "/ExecutionMode:DumpConfiguration ";
                ConfigUtilities.ExecuteIcaConfigurationTool(cmdLine, false);
                
                ConfigUtilities.ExecuteBrokerAgentConfigurationTool(cmdLine);
                
                ConfigurationData configData = ConfigurationData.ReadFromXmlFile(AgentConfigurationFilePath);
                // Controller names from the dump are used only when the user supplied none, and
                // the farm GUID is taken only when that first branch does not run. For example, if
                // the dump has names and a GUID and the user has no names, only the names are
                // copied. If the user already has names and the dump has a GUID, the GUID is
                // copied.
                if (!string.IsNullOrEmpty(configData.ControllerNames) && string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    InstallationEnvironment.UserPrefs.ControllerNames = configData.ControllerNames;
                }
                else if (!string.IsNullOrEmpty(configData.FarmGuid))
                {
                    InstallationEnvironment.UserPrefs.FarmGuid = configData.FarmGuid;
                }
            }

            if (InstallationEnvironment.UserPrefs.AllowClientHostedAppsUrl)
            {
                msiParams.Append(@"ALLOW_CLIENTHOSTEDAPPSURL", @"1");
            }

            // REMOTEPC=1 is appended only in RemotePC mode on a machine not marked as virtual. A
            // virtual machine in RemotePC mode gets no REMOTEPC property.
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.RemotePC)
            {
                if (!InstallationEnvironment.UserPrefs.IsVirtualMachine)
                {
                    msiParams.Append(@"REMOTEPC", @"1");
                }
            }
        }
        
        public override void Install(InstallationContext context)
        {
            // The fresh path runs CleanUp before the MSI install. Upgrade mode runs only when an
            // earlier pass set IsHdxMsiUpgrade, and clearing the flag makes that run happen once.
            if (!AVersionIsInstalled)
            {
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:CleanUp ", false);
                base.Install(context);
                if (InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:Upgrade ", false);
                    InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = false;
                }
            }
            else
            {
                // When a version is already installed, the configuration is dumped while the
                // product is still present, before Remove. The MSI install is left for a later
                // pass after the recorded immediate reboot.
                string cmdLine = "/ExecutionMode:DumpConfiguration ";
                ConfigUtilities.ExecuteIcaConfigurationTool(cmdLine, false);
                Remove(context);
                ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:PreCleanUp ", false);
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
            }
           
        }

        public override bool IsReconfigurable()
        {
            return true;
        }

        /// <summary>
        /// Program Files combined with Obrotro, where Program Files is the folder Environment
        /// reports for the running process.
        /// </summary>
        protected override string SpecialInstallDirectoryOverride
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Obrotro");
            }
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaWS.");

            // Builds one space-separated argument string. For example, with the firewall on and
            // both UDP options off it becomes "/ExecutionMode:configure /ENABLE_FIREWALL_PORT:TRUE
            // /ENABLE_REAL_TIME_TRANSPORT:FALSE /ENABLE_HDX_UDP_PORT:FALSE ".
            string cmdLine = "/ExecutionMode:configure ";
            if(InstallationEnvironment.UserPrefs.ChangeFirewall)
                cmdLine += "/ENABLE_FIREWALL_PORT:TRUE ";
            else
                cmdLine += "/ENABLE_FIREWALL_PORT:FALSE ";
            if(InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
                cmdLine += "/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            else
                cmdLine += "/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            
            //hdx realtime udp port configuration.
            if(InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
                cmdLine += "/ENABLE_HDX_UDP_PORT:TRUE ";
            else
                cmdLine += "/ENABLE_HDX_UDP_PORT:FALSE ";

            ConfigUtilities.ExecuteIcaConfigurationTool(cmdLine, true);

            // Install mode runs the external tools and throws if any of them returned a nonzero
            // exit code. Reconfigure mode records a lazy reboot instead, and other modes do
            // neither. base.Configure is reached only when nothing threw.
            if(InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                if (ConfigureExternalVdaTools())
                    throw new MetaInstallerException("VDA Configuration failed", false);

            }
            else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
            }

            base.Configure(context);
        }

        /// <summary>
        /// True on a VDA server OS unless the user chose server VDI mode.
        /// </summary>
        public static bool ServerVdaInstallation
        {
            get { return CoreUtilities.IsVdaServerOS && !InstallationEnvironment.UserPrefs.IsServerVdi; }
        }

        /// <summary>
        /// Refuses installation when an installed version under this upgrade code is below 5.0.0.0.
        /// With no version installed, the version check does not block.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && !IsVdaOlderThanVersion5;
        }

        /// <summary>
        /// Returns true when a tool exited with a nonzero code. A remote assistance failure does
        /// not stop the optimizer step, and exceptions are logged and rethrown.
        /// </summary>
        public static bool ConfigureExternalVdaTools()
        {
            bool result = false;
                
            try
            {
                if(InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                {
                    Log.TraceMsg("Starting Windows Remote Management Configurations...");

                    // Starts as null. In C#, concatenating a string onto null yields just that
                    // string, so the argument becomes /configRA.
                    string cmdLineArgs = null;

                    if(InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                    {
                        cmdLineArgs += ArgRemoteAssistance;
                    }

                    // Runs the tool from the install media root with a hidden window. A nonzero
                    // exit code sets the result, and the method continues.
                    if(CoreUtilities.RunProcessSync(Path.Combine(InstallationEnvironment.CDRoot, CfgRemoteMgmtAppPath),
                                                   cmdLineArgs, true, null, ProcessWindowStyle.Hidden) != 0)
                    {
                        Log.TraceErr(@"Error configuring Remote Assistance and/or WinRM, continuing setup");
                        result = true;
                    }
                }

                //pvs vm optimization
                if (InstallationEnvironment.UserPrefs.OptimizeVirtualMachine && !InstallationEnvironment.UserPrefs.NooptimizeVirtualMachine &&
                    InstallationEnvironment.Manager.GetComponent(typeof (MpsComponent)).AVersionIsInstalled &&
                    InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // Reached only in Install mode, when optimization is requested,
                    // NooptimizeVirtualMachine is not set, and MpsComponent reports an installed
                    // version.
                    Log.TraceMsg(@"Starting VM Optimization...");
                    string targetOsToolLocation = (string)RegistryUtilities.GetRegValue(RegKeyPvsAgent, RegKeyOptimizeToolName);
                    Log.TraceMsg("VM Tool InstallLocation {0}", targetOsToolLocation);
                    if (string.IsNullOrEmpty(targetOsToolLocation))
                    {
                        Log.TraceMsg("VM Optimization was skipped. The VM Optimizer Tool {0} was not found",VmOptimizerAppName);
                        // Returns early with whatever the remote assistance step set, so a missing
                        // optimizer is not counted as an error.
                        return result;
                    }
                    var toolFolderPath = Path.Combine(targetOsToolLocation, VmOptimizerAppName);
                    Log.TraceMsg("Full path to VM tool {0}", toolFolderPath);


                    if (CoreUtilities.RunProcessSync(toolFolderPath, ArgVmOptimizer, true, null, ProcessWindowStyle.Hidden) != 0)
                    {
                        Log.TraceErr(@"Error configuring VM Optimization, continuing setup.");
                        result = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr(@"VDA Configure() failed: {0}", e.ToString());
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads the ICA install location from the registry and removes every case-sensitive
        /// occurrence of \ICAService, so D:\Apps\ICAService becomes D:\Apps. Returns null when the
        /// value is missing or empty, or when reading it throws.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");

                    string installFolder = null;

                    string icaInstallPath = (string)RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);
                    if(!string.IsNullOrEmpty(icaInstallPath))
                    {
                        installFolder = icaInstallPath.Replace(@"\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", installFolder);
                    }

                    return installFolder;
                }
                catch (Exception e)
                {
                    Log.TraceMsg(@"OldInstallLocation: Search for old VDA install location failed with exception {0}", e.Message);
                    return null;
                }
            }
        }

        public static bool IsVdaOlderThanVersion5
        {
            get { return IsInstalledComponetVersionOlder("{C5CA087F-BA72-41A1-A469-E137ECB54D2E}", "5.0.0.0"); }
        }

        private static bool IsInstalledComponetVersionOlder(string icaUpgradeCode, String version)
        {
            MsiVersion icaInstalledVersion;
            return Msi.IsUpgradeCodeInstalled(icaUpgradeCode, MsiVersion.Min, MsiVersion.Max, out icaInstalledVersion) &&
                   icaInstalledVersion < MsiVersion.FromString(version);
        }

        /// <summary>
        /// Only a DISM-capable server OS at or above WindowsServer2012R2 queries the
        /// Remote-Desktop-Services feature, and every other case caches false. An exception is
        /// logged and rethrown without caching, so a later call tries again.
        /// </summary>
        private static bool IsRdsHostInstalled()
        {
            if (_isRdsHostInstalled != null)
            {
                return _isRdsHostInstalled.Value;
            }
            try
            {
                // Check if Windows Remote Desktop Service Roles are installed (Windows 2012 and later OSs)
                if(CoreUtilities.IsDismAvailable())
                {
                    if (InstallationEnvironment.IsServerOS && InstallationEnvironment.OSVersion >= OS.WindowsServer2012R2)
                    {
                        var rdshName = new List<string> {"Remote-Desktop-Services"};
                        _isRdsHostInstalled = CoreUtilities.DetectInstalledFeatures(rdshName);
                    }
                    else
                    {
                        _isRdsHostInstalled = false;
                    }
                }
                else
                {
                    _isRdsHostInstalled = false;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr(@"Error checking if Windows Remote Desktop Service Roles are installed. {0}", e.Message);
                throw;
            }
            return _isRdsHostInstalled.Value;
        }

        /// <summary>
        /// Before an upgrade, the listed services are stopped one at a time in this order.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // stop services
            CoreUtilities.StopService("BrokerAgent");
            CoreUtilities.StopService("Obrotro EUEM");
            CoreUtilities.StopService("Obrotro Encryption Service");
            CoreUtilities.StopService("ObrotroRDR");
            CoreUtilities.StopService("CtxAudioSrv");
            CoreUtilities.StopService("CtxBrowserSvc");
            CoreUtilities.StopService("CtxFlashSvc");
            CoreUtilities.StopService("CtxHdxWebSocketService");
            CoreUtilities.StopService("CtxMultiTouchSvc");
            CoreUtilities.StopService("CtxNsapSvc");
            CoreUtilities.StopService("CtxPortFwdSvc");
            CoreUtilities.StopService("PicaDvcControllerSvc");
            CoreUtilities.StopService("MRVCSvc");
            CoreUtilities.StopService("CtxSensVcSvc");
            CoreUtilities.StopService("cpsvc");
            CoreUtilities.StopService("CtxSCardCertPropSvc");
            CoreUtilities.StopService("CtxSCardRemovalPolicySvc");
            CoreUtilities.StopService("CtxSmartCardSvc");
            CoreUtilities.StopService("PorticaService");
        }

#region IInstallableComponent Members

        /// <summary>
        /// Always adds DotNet471Component and VC2017RuntimeComponent, and adds
        /// VC2017RuntimeComponent32 on x64.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
            // Server VDI mode throws a MetaInstallerException tagged InvalidPlatform when Remote
            // Desktop Services is installed. Otherwise it adds DesktopExperienceComponent below
            // Windows 10 and RemoteAssistanceComponent on every OS. IsRdsHostInstalled can also
            // rethrow here, so building the dependencies can fail.
            if (InstallationEnvironment.UserPrefs.IsServerVdi)
            {
                if (IsRdsHostInstalled())
                {
                    throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.WarningRDSHInstalled), "InvalidPlatform");

                }
                if(InstallationEnvironment.OSVersion < OS.Windows10)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));
                }
                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
        }


#endregion

        protected override bool UseInstallDir { get { return true; } }
    }
}
