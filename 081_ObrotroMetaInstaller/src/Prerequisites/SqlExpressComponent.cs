namespace Obrotro.MetaInstaller.Prerequisites
{
    #region Using

    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Exceptions;
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Text;
    using System.ServiceProcess;
    using System.Management;
    using System.Data;
    using System.Linq;

    #endregion

    /// <summary>
    /// Class for installing the SQL Server Express 2008 R2 SP1 prerequisite.
    /// </summary>
    public sealed class SqlExpressComponent : InstallableComponent
    {
        #region Fields

        // Command line parameters passed to the SQL Server Express installer.
        private const string installationParameters = "/INSTANCEID=SqlExpress /INSTANCENAME=SQLExpress /ACTION=INSTALL /FEATURES=SQL /HIDECONSOLE /INDICATEPROGRESS /ERRORREPORTING=False /SQLSVCSTARTUPTYPE=Automatic /ENABLERANU=True /SQLSVCACCOUNT=\"NT Authority\\Network Service\" /SQLSYSADMINACCOUNTS=BUILTIN\\Administrators /TCPENABLED=1 /BROWSERSVCSTARTUPTYPE=Automatic /IACCEPTSQLSERVERLICENSETERMS=True /UPDATESOURCE=\".\\Patches\" /UPDATEENABLED=True";

        // Location of the installation executable for SQL Server Express 2008 R2 SP1.
        private static string InstallerPath
        {
            // The path is relative and is resolved through CoreUtilities.GetPrereqFullPath in
            // Install, which treats an empty result as the package being absent.
            get 
            { 
                return @"Support\SQLExpress\setup.exe";
            }
        }

        // Used to save the state of whether SQL Express is already installed.
        private bool? _alreadyInstalled;
        
        //These keywords are present in the log messages gotten from SQL Express installer. These keywords match the names of the actions
        //executed by SQL Express installer process. We are making a list of such actions, which will be used to calculate the percentage
        // completion. We have ommitted actions which will not be executed in case of XD.

        private readonly List<string> ActionsForProgress = new List<string>
        {
            "ReadProductXML",
            "LoadExtensions",
            "SetGlobalPackageFlags",
            "LoadPackageDatastoreObjects",
            "InitializeInputSettingStore",
            "InitializeRoleService",
            "ProcessChainerCommandLineArguments",
            "ProcessMediaChainerConfigFileArguments",
            "ProcessChainerConfigFileArguments",
            "ProcessSlipstreamParameters",
            "SetRoleAndUIModeForExpressMedia",
            "ValidateChainerSetting",
            "ProcessFeatureCommandLineArguments",
            "ProcessMediaFeatureConfigFileArguments",
            "ProcessFeatureConfigFileArguments",
            "StartSqmSession",
            "ValidateSettingsAgainstScenario",
            "ExecuteBootstrapAfterExtensionsLoaded",
            "RunDiscoveryAction",
            "DiscoverClusterData",
            "RunStandaloneRules",
            "RunRulesUI",
            "GatherUserSettings",
            "Progress",
            "Close",
            "ReadProductXML",
            "LoadExtensions",
            "SetGlobalPackageFlags",
            "LoadPackageDatastoreObjects",
            "InitializeInputSettingStore",
            "InitializeRoleService",
            "ProcessChainerCommandLineArguments",
            "ProcessMediaChainerConfigFileArguments",
            "ProcessChainerConfigFileArguments",
            "ProcessSlipstreamParameters",
            "SetRoleAndUIModeForExpressMedia",
            "ValidateChainerSetting",
            "ProcessFeatureCommandLineArguments",
            "ProcessMediaFeatureConfigFileArguments",
            "ProcessFeatureConfigFileArguments",
            "StartSqmSession",
            "ValidateSettingsAgainstScenario",
            "ExecuteBootstrapAfterExtensionsLoaded",
            "SetComponentUpdateScenarioFlags",
            "InitializeMsiExtension",
            "ExecuteInitWorkflow",
            "InstallWizard",
            "GatherUserSettings",
            "RegisterRetryHandler",
            "ExecuteStartUiWorkflow",
            "NotifyProgressCountDisplay",
            "ClearCalculatedState",
            "SetFeatureInstallStateAction",
            "SetPatchInstallStateAction",
            "ExpandUserVisibleFeatureAction",
            "GenerateOrderedDependancyFeatureListAction",
            "AddInstallModificationModifiersAction",
            "SetFeatureScenarioAction",
            "SaveFeatureStateAction",
            "ExecuteCalculateScenarioWorkflow",
            "Progress",
            "InitializeProgressStatus",
            "ExecuteProgressUiWorkflow",
            "AddPackageInstallerEnginesAction",
            "SchedulePackageInstallActionsAction",
            "ExecuteScheduleActionsWorkflow",
            "PreMsiTimingConfigAction",
            "InitializeMsiAction",
            "Install_WatsonX86_Cpu32_Action",
            "Install_SqlSupport_Cpu32_Action",
            "MsiTimingAction",
            "FinalizeMsiAction",
            "FixSqlRegistryKey",
            "PostMsiTimingConfigAction",
            "ExecuteStandardTimingsWorkflow",
            "FinalizeProgressStatus",
            "RebootMessageAction",
            "CloseUI",
            "ExecuteCloseWorkflow",
            "PassPidBackFromComponentUpdate",
            "ReadProductXML",
            "LoadExtensions",
            "SetGlobalPackageFlags",
            "LoadPackageDatastoreObjects",
            "InitializeInputSettingStore",
            "InitializeRoleService",
            "ProcessChainerCommandLineArguments",
            "ProcessMediaChainerConfigFileArguments",
            "ProcessChainerConfigFileArguments",
            "ProcessSlipstreamParameters",
            "SetRoleAndUIModeForExpressMedia",
            "ValidateChainerSetting",
            "ProcessFeatureCommandLineArguments",
            "ProcessMediaFeatureConfigFileArguments",
            "ProcessFeatureConfigFileArguments",
            "StartSqmSession",
            "ValidateSettingsAgainstScenario",
            "ExecuteBootstrapAfterExtensionsLoaded",
            "SetInstallScenarioFlags",
            "SetStandardTopLevelScenarioFlags",
            "InitializeMsiExtension",
            "InitializeConfigAction",
            "RunDiscoveryAction",
            "ExecuteInitWorkflow",
            "ExecuteInitWorkflow",
            "SetFeaturesForRole",
            "SetInstanceNameAndInstanceId",
            "ExecuteInstanceNameInitWorkflow",
            "ExpandInstallFeatures",
            "RunScenarioGlobalRules",
            "DiscoverClusterData",
            "ExecuteGlobalRulesWorkflow",
            "SetRoleDefaultSettings",
            "ExecuteDefaultRoleSettingsWorkflow",
            "InstallWizard",
            "GatherUserSettings",
            "RegisterRetryHandler",
            "ExecuteStartUiWorkflow",
            "ClearCalculatedState",
            "SetFeatureInstallStateAction",
            "SetPatchInstallStateAction",
            "SetFeatureConfigStateAction",
            "ExpandUserVisibleFeatureAction",
            "ExpandConfigUserVisibleFeatureAction",
            "GenerateFeatureRequestForSlipstreamAction",
            "GenerateConfigFeatureRequestForSlipstreamAction",
            "GenerateOrderedDependancyFeatureListAction",
            "SetMultiInstanceTransformAction",
            "AddInstallModificationModifiersAction",
            "SetFeatureScenarioAction",
            "SetFeatureConfigScenarioAction",
            "SaveFeatureStateAction",
            "AdjustFeaturesAfterCalculation",
            "ExecuteCalculateScenarioWorkflow",
            "ProduceStatusLogs",
            "FinalCalculateSettings",
            "ValidateRequiredSettingsForScenario",
            "ValidateFeatureSettings",
            "RunFeatureSpecificRules",
            "ExecuteFeatureRulesWorkflow",
            "ProduceStatusLogs",
            "FinalCalculateSettings",
            "ValidateRequiredSettingsForScenario",
            "ValidateFeatureSettings",
            "RunFeatureSpecificConfigRules",
            "ExecuteFeatureConfigRulesWorkflow",
            "Progress",
            "InitializeProgressStatus",
            "ExecuteProgressUiWorkflow",
            "AddPackageInstallerEnginesAction",
            "SchedulePackageInstallActionsAction",
            "ScheduleUpgradePackageInstallActionsAction",
            "ScheduleConfigAction",
            "NotifyProgressCountDisplay",
            "ExecuteScheduleActionsWorkflow",
            "SLP_Writer_Dumper_install_getdefaultconfig_Cpu32",
            "SLP_Browser_Dumper_install_getdefaultconfig_Cpu32",
            "SQLInstanceID_install_validation_Cpu32",
            "SLP_SQL_Dumper_install_getdefaultconfig_Cpu32",
            "SQLDumper_install_getdefaultconfig_Cpu32",
            "AgentConfigAction_install_GetDefaultConfig_Cpu32",
            "SQLInstanceID_install_validation2_Cpu32",
            "SniServerConfigAction_Install_atValidation_Cpu32",
            "AgentConfigAction_install_Validation_Cpu32",
            "ValidationTimingConfigAction",
            "SaveConfigurationFile",
            "UpdateLicenseFile",
            "SqlBrowserConfigAction_install_ShutdownNonInstance_Cpu32",
            "PreMsiTimingConfigAction",
            "CachePatchPackage",
            "InitializeMsiAction",
            "Install_sqlncli_Cpu32_Action",
            "Install_SqlWriter_Cpu32_Action",
            "Install_SqlSqmShared_Cpu32_Action",
            "Install_SqlSupport_KatmaiRTM_Cpu32_Action",
            "Install_sql_common_core_Cpu32_Action",
            "Install_sql_engine_core_shared_Cpu32_Action",
            "Install_sql_common_core_loc_Cpu32_1033_Action",
            "Install_sql_engine_core_shared_loc_Cpu32_1033_Action",
            "Install_SqlBrowser_Cpu32_Action",
            "Install_RsFx_Cpu32_Action",
            "Install_sql_engine_core_inst_Cpu32_Action",
            "Install_sql_engine_core_inst_loc_Cpu32_1033_Action",
            "MsiTimingAction",
            "FinalizeMsiAction",
            "FixSqlRegistryKey",
            "SLP_Writer_Dumper_install_postmsi_Cpu32",
            "CommonSkuConfig_install_ConfigNonRC_Cpu32",
            "Slp_Config_Install_Core_WMI_Provider_Cpu32",
            "Slp_Config_Install_SQLEngine_ADHlpr_Cpu32",
            "SlpPowershellEngineConfigAction_install_postmsi_Engine_Cpu32",
            "SqlPowershellConfigAction_install_postmsi_Engine_Cpu32",
            "Slp_Config_Install_Loc_WMI_Provider_Cpu32_1033",
            "SLP_Browser_Dumper_install_postmsi_Cpu32",
            "SqlBrowserConfigAction_install_ConfigNonRC_Cpu32",
            "SQLInstanceID_install_postmsi_Cpu32",
            "SqlSkuConfig_install_ConfigNonRC_Cpu32",
            "CalculateCompleteImageShortcutRemovalAction",
            "Sql_CompleteImage_PrepareImage_Shortcut_Deletion_CalculateCompleteImageShortcutRemoval_Cpu32",
            "Sql_CompleteImage_PrepareImage_Shortcut_Deletion_DeleteCompleteImageShortcut_Cpu32",
            "cluster_group_cluster_config_Cpu32",
            "cluster_failover_cluster_name_cluster_config_Cpu32",
            "cluster_disk_cluster_config_Cpu32",
            "cluster_ip_address_cluster_config_Cpu32",
            "SqlEngineCreateGroupConfigAction_install_confignonrc_Cpu32",
            "SqlBrowserStopServiceConfigEngAction_install_ConfigNonRC_Cpu32",
            "SniServerConfigAction_Install_atConfigNonRC_Cpu32",
            "SqlBrowserConfigEngAction_install_ConfigNonRC_Cpu32",
            "SqlEngineDowngradeDLLConfigAction_install_confignonrc_Cpu32",
            "SqlEngineConfigAction_install_confignonrc_Cpu32",
            "SLP_SQL_Dumper_install_postmsi_Cpu32",
            "SQLDumper_install_postmsi_Cpu32",
            "SQLServerSCP_install_Cpu32",
            "CalculateAgentStaticSettingsAction",
            "AgentInstall_AgentInitializeSettings_Cpu32",
            "CalculateAgentPostMSISettingsAction",
            "AgentInstall_AgentInitializeRuntimeSettings_Cpu32",
            "StoreEnableDetermineAgentSecurityFlag",
            "StoreSupportAndEnableAclServiceSIDFlag",
            "UnsetEnableAclServiceSIDFlag",
            "AgentCalculateClusterRepairSecurity",
            "AgentInstall_AgentCalculateInstallNonRC_Cpu32",
            "SetAgentIsSharedDriveAvailable",
            "SetAgentCreateService",
            "SetAgentServiceStartMode",
            "CreateAgentService",
            "SetAgentLocalGroupServiceSIDEnabledSecurityAction",
            "CreateUserGroup",
            "AddUserToGroup",
            "WriteAgentSIDInLocalRegistry",
            "GetDefaultRegistryValuesAction",
            "WriteRegistryAction",
            "AgentRegistryAction",
            "GetEnginePrincipalFromRegistry",
            "SetWmiRootNamespaceAgentPermissions",
            "SetWmiInstanceNamespaceAgentPermissions",
            "SetAtxcorePermissions",
            "SetSqagtresPermissions",
            "SetResourceLoaderPermissions",
            "SetDbmailEventLogKeyPermissions",
            "SetAgentInstanceKeyPermissions",
            "AddAgentUserRights",
            "CopyPerfCounterDllToSystemDir",
            "RegisterCounters",
            "CreateWorkingFolder",
            "SetAgentWorkingFolderPermission",
            "SetAgentSetupLogFolderPermission",
            "AgentShareDriveInstallNonRC",
            "ExecuteAgentConfiguration",
            "AgentInstall_AgentInstallNonRC_Cpu32",
            "ReplConfigAction_install_postmsi_Cpu32",
            "SlpLegacyDiscovery_install_ConfigRC_Cpu32",
            "SqlEngineDBStartConfigAction_install_configrc_Cpu32",
            "AgentScriptConfiguration_install_rc_Cpu32",
            "RS_RunInstallScriptsAction_Cpu32",
            "SqlEngineDBStopConfigAction_install_configrc_Cpu32",
            "SqlBrowserConfigAction_install_Startup_Cpu32",
            "SqlBrowserConfigEngAction_install_Startup_Cpu32",
            "SqlEngineConfigAction_install_startup_Cpu32",
            "StartAgentServiceAction",
            "AgentInstall_AgentInstallStartup_Cpu32",
            "PostMsiTimingConfigAction",
            "ExecuteStandardTimingsWorkflow",
            "DowntimeTimingConfigAction",
            "StartupTimingConfigAction",
            "PreUninstallTimingConfigAction",
            "UninstallTimingConfigAction",
            "UpgradeMsiTimingAction",
            "cluster_group_cluster_finalconfig_Cpu32",
            "FinalizeTimingConfigAction",
            "CreateARPRegKeyAction",
            "RunRefreshDiscoveryAction",
            "NotifyProgressComplete",
            "ExecuteExtendedTimingsWorkflow",
            "ProduceStatusLogs",
            "FinalizeProgressStatus",
            "RebootMessageAction",
            "CloseUI",
            "ExecuteCloseWorkflow",
            "ExecuteCompleteWorkflow"
        };
        #endregion

        #region Constructor

        /// <summary>
        /// Takes no action of its own; all shared state is set up by the base component from the
        /// manager.
        /// </summary>
        public SqlExpressComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region Properties

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentSqlExpress;
            }
        }

        /// <summary>
        /// Always true, so the SQL engine is handled as a prerequisite rather than a selectable
        /// product component.
        /// </summary>
        public override bool IsPrerequisite
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// The figure is a relative weight in the overall time estimate, not seconds; the comments
        /// below explain how it was reached.
        /// </summary>
        public override double InstallCost
        {
            get
            {
                // Installation of SQL Express is quite long. The size is extremely variable, with some machines taking under an hour, and others taking ~2 hours.
                // As the estimate was too low, I gave it a moderate value.installcost / (installcost + configcost + uninstallcost) = 0.90 
                // Our running estimate will adjust itself to the correct value very quickly.
                // DR113261 (single test) - Install time was 5362.448 seconds, not including common actions
                // DR113206 (10,000 test) - Install had 250 observations with an average of 73.1075 seconds over the whole 10,000
                // DR113476 (multiple permutations) - Install had 18016 observations and weighted average of 3100.60 (3100.60*0.90)=2790.54
                // In merging we closed the gap between the common/install values since this overestimates the time spent on low frequency install only components.
                return 227.78076;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                // These may need tweaking once we get some experience with SQL Express in XD
                return 0.0088;
            }
        }

        public override double UninstallCost
        {
            get
            {
                // We cannot remove SQL Express
                return 0.0;
            }
        }

        /// <summary>
        /// Any detected SQL Server counts as a version here, so Install skips even when the
        /// detected edition is not Express.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get 
            { 
                // Check if the user is previously installed this redistributable. We can skip installation for ones that we already installed.
                return AlreadyInstalled;
            }
        }

        /// <summary>
        /// The WMI probe is slow, so its result is cached until Install clears it; it is queried
        /// again on the next read.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                if (_alreadyInstalled == null)
                {
                    _alreadyInstalled = IsSqlServerInstalled();
                }

                return _alreadyInstalled.Value;
            }
        }

        #endregion

        #region Methods

        public override void Install(InstallationContext context)
        {
            // Every return and throw below closes this event first, so a new exit path must also
            // call ClosePkgEvent.
            PkgEvent pkgEvent = Session.Controller.NewPkgEvent ("PRQcomEx", "instal-pkex", GetType ().Name);
            // If we have already installed SQL Express or the user does not want to install SQL then skip.
            if (this.AVersionIsInstalled || !InstallationEnvironment.UserPrefs.InstallSqlServer)
            {
                Session.Controller.ClosePkgEvent(pkgEvent, "preinstalled", true);
                return;
            }

            // Get the path of the installation package
            string installerPath = CoreUtilities.GetPrereqFullPath(InstallerPath);
            // An empty path means the setup files are absent; failing here gives a clearer error
            // than starting a process that cannot launch.
            if (string.IsNullOrEmpty(installerPath))
            {
                // Error out if not found
                Session.Controller.ClosePkgEvent (pkgEvent, "failed path", false);
                throw new MetaInstallerException(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Properties.Resources.PathNotFound,
                        InstallerPath),
                    "SourcePathNotFound");
            }

            // The whole setup folder is copied, not just setup.exe, because setup also reads the
            // Patches folder beside it through /UPDATESOURCE.
            var workingPath = Path.GetDirectoryName(installerPath);
            var tempDir = string.Empty;
            // If you are running MetaInstaller from the network, the GetTempFilePath() call returns UNC path however
            // SQL Prereq installation(setup.exe) from a UNC path throws lot of errors which leads to setup.exe failure and the reported error is really
            // not helpful to figure out the real issue. Hence, needs to be copied to a local path and then launched. Given that ARP for SQL installations
            // are not shown in Windows, we need not worry about product uninstall
            if (IsDotNet4Installed() && CoreUtilities.IsMetainstallerRunningFromNetwork())
            {
                // A fixed folder name means a copy left by an earlier failed run is found and
                // replaced, not added to.
                tempDir = Path.Combine(Path.GetTempPath(), "RalveVan SQL Installation");
                try
                {
                    // Delete if there is an existing temp folder created by us
                    if (Directory.Exists(tempDir))
                    {
                        // Deleting first stops files from an older copy mixing with the new one; a
                        // locked file throws and lands in the catch below.
                        Directory.Delete(tempDir, true);
                    }
                    CoreUtilities.CopyDirectory(workingPath, tempDir, false);
                }
                catch (Exception exp)
                {
                    var message = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Properties.Resources.ComponentSqlExpressInstallCopyFail,
                        exp.Message,
                        workingPath,
                        tempDir);
                    Log.TraceErr(message);
                    Session.Controller.ClosePkgEvent (pkgEvent, "failed copy", false);
                    // A failed copy stops the install instead of falling back to the network path
                    // that setup cannot run from.
                    throw new MetaInstallerException(message, this, "Problem copying SQL Server to temporary directory");
                }

                // Get the new local full path of the installable
                installerPath = Path.Combine(
                        tempDir,
                        Path.GetFileName(installerPath));
                Log.TraceMsg("Copied SQL Server redistributable to {0}", tempDir);
            }

            var sqlInstallationParams = new StringBuilder();
            sqlInstallationParams.Append(installationParameters);

            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                // /QS shows progress without asking questions and /Q shows nothing; exactly one is
                // appended to the fixed parameters.
                sqlInstallationParams.Append(" /QS");
            }
            else
            {
                sqlInstallationParams.Append(" /Q");
            }
            
            var silentInstallationParams = sqlInstallationParams.ToString();

            Log.TraceMsg("About to install {0} with parameters: {1}", Properties.Resources.ComponentSqlExpress, silentInstallationParams);

            int installResult;

            // Kick off silent installation, and wait for completion.
            try
            {
                // The index after the last matched action; searching only from here keeps progress
                // from going backwards when an action name repeats in the list.
                int previousProgress = 0;
                // SQL Express installer spits upto 3 different log files. But these log files are highly unreliable as the content comes out of 
                // the order. Also, they change the format of the message which makes it challenging to parse at real time.
                // We will use stdout of SQL Express installer to capture the progress. stdout comes in the order. Moreover, the format of the message
                // remains constant as well. The format is as follows - 
                // "Completed Action: <action_name>, Time remaining: {26} minute(s)
                // We are matching '<action_name>'  in each message to decide the percentage compeltion.
                CoreUtilities.OutputCallback OutputReceived = inStr =>
                {
                    // Regex match to check if the message is in the desired format.
                    var reg = System.Text.RegularExpressions.Regex.Match(inStr, @"Completed Action: (?<action>\w+),");

                    // Group corresponsing to the action word.
                    var action = reg.Groups["action"];

                    // An action name was found in the message.
                    if (action.Success)
                    {
                        // Search for the matching action in the ActionsForProgress list.
                        // Search is started from the last index where this matched.
                        int index = ActionsForProgress.FindIndex(previousProgress, str => str == action.Value);

                        // Total number of actions
                        int count = ActionsForProgress.Count;

                        // The action may not be found.
                        // This will important if in future SQL Express installer changes these actions.
                        if (index != -1)
                        {
                            // The next search starts after this action.
                            previousProgress = index + 1;

                            // Percentage calculation.
                            Progress = (index + 1) * 100 / count;
                        }
                    }
                };
                // The callback runs for each line of setup output, and the call returns setup's
                // exit code.
                installResult = CoreUtilities.RunProcessSync(
                    installerPath,
                    silentInstallationParams,
                    OutputReceived);
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to execute SQL Express installer, installation failed. {0}", ex.Message);
                // Rethrown unchanged after logging, so the caller sees the original exception and
                // the finally block still runs.
                Session.Controller.ClosePkgEvent(pkgEvent, ex.GetHashCode(), "exception:" + ex.Message);
                throw;
            }
            finally
            {
                // Reset since install probably caused it to change
                this._alreadyInstalled = null;
                // tempDir stays empty unless the network copy was made, so local runs never delete
                // anything here.
                if (!string.IsNullOrEmpty(tempDir))
                {
                    try
                    {
                        // A locked file, for example one still held by setup, makes this throw, so
                        // removal is retried later instead of failing a finished install.
                        Directory.Delete(tempDir, true);
                    }
                    catch (Exception)
                    {
                        // Delete the directory later if any issues with accessing the directory
                        CoreUtilities.RemoveDirectoryRecursiveDelayed(tempDir);
                    }
                }
            }

            Session.Controller.ClosePkgEvent (pkgEvent, installResult);
            // Zero is success; any code other than zero or 3010 ends in the exception below.
            if (installResult == 0)
            {
                return;
            }

            // We may have received a reboot error code, this is still fine.
            if (installResult == Constants.SUCCESS_REBOOT_REQUIRED || (installResult & 0xFFFF) == Constants.SUCCESS_REBOOT_REQUIRED)
            {
                // 3010 means success pending reboot; the low 16 bits are also checked in case it
                // is wrapped in a larger code, such as 0x00010BC2 whose low word is 3010.
                context.RecordRebootEvent(
                    RebootLevel.ImmediateReboot,
                    Properties.Resources.ComponentSqlExpress);
                return;
            }

            var packageName = Path.GetFileName(installerPath);
            throw new MetaInstallerException(
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Properties.Resources.ComponentInstallFailed,
                    packageName,
                    installResult),
                packageName,
                silentInstallationParams,
                installResult,
                "Install");
        }

        /// <summary>
        /// Intentionally does nothing, so the engine stays on the machine when the product is
        /// removed; UninstallCost is 0 to match.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            return; // DR97795 Don't uninstall SQL.
        }

        protected override void InitializeDependencies()
        {
            // None
        }

        private static bool IsSqlServerInstalled()
        {
            // Each WMI namespace belongs to one SQL Server release, and the value is only used for
            // the log message.
            var classes = new Dictionary<string, string>
                {
                    { @"root\Microsoft\SqlServer\ComputerManagement", "SQL Server 2005" },
                    { @"root\Microsoft\SqlServer\ComputerManagement10", "SQL Server 2008" },
                    { @"root\Microsoft\SqlServer\ComputerManagement11", "SQL Server 2012" },
                    { @"root\Microsoft\SqlServer\ComputerManagement12", "SQL Server 2014" },
                    { @"root\Microsoft\SqlServer\ComputerManagement13", "SQL Server 2016" },
                    { @"root\Microsoft\SqlServer\ComputerManagement14", "SQL Server 2017" }
                };

            foreach (var wmiClass in classes.Keys)
            {
                try
                {
                    // SQLServiceType 1 selects the database engine service, and SKUNAME gives its
                    // edition, which is logged below.
                    using (var service = new ManagementObjectSearcher(wmiClass, "SELECT * FROM SqlServiceAdvancedProperty WHERE SQLServiceType = '1' AND PropertyName = 'SKUNAME'"))
                    {
                        using (var results = service.Get())
                        {
                            // The first namespace holding an engine instance ends the search with
                            // true; later namespaces are not queried.
                            if (results.Count > 0)
                            {
                                Log.TraceMsg(classes[wmiClass] + " installed.");
                                string serversfound = "";
                                foreach (ManagementObject obj in results.Cast<ManagementObject>())
                                {
                                    try
                                    {
                                        serversfound += obj["PropertyStrValue"].ToString() + ",";
                                    }
                                    finally
                                    {
                                        // Each object is disposed even when PropertyStrValue is
                                        // missing and ToString throws.
                                        obj.Dispose();
                                    }
                                }
                                Log.TraceMsg("Found SQL Servers: {0}", serversfound);
                                return true;
                            }
                        }
                    }
                }
                catch (ManagementException)
                {
                    // No instances found. Continue to detect
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // No instances found. Continue to detect
                }
                catch (DuplicateNameException ex)
                {
                    // This is a rare exception seen in weird cases of WMI. Log a message and move on.
                    Log.TraceException(ex);
                }
            }

            // False also results when every namespace query failed, so a broken WMI looks the same
            // as no SQL Server.
            return false;
        }

        private static bool IsDotNet4Installed()
        {
            // The network copy depends on this check, so without .NET 4.7.1 the installer runs
            // straight from the share.
            return InstallationEnvironment.Manager.GetComponent<Obrotro.MetaInstaller.Prerequisites.DotNet471Component>().AlreadyInstalled;
        }

        #endregion
    }
}
