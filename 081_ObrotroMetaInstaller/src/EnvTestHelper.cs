using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Management.Automation;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.XPath;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Every member is static, so cached paths, the controller version, the controller list and the
    /// mutated id whitelist live for the whole process and carry over from one test run to the
    /// next.
    /// </summary>
    public static class EnvTestHelper
    {
        /// <summary>
        /// Whitelist of test ids kept by GetAllEnvironmentTests; RunAllEnvironmentTests refuses to
        /// start tests when the number of returned definitions differs from this list's count. The
        /// 51 base ids are extended by GetControllerSrcVersion according to the broker file's minor
        /// version: minor 6 gives 55, minor 8 gives 60, minor 11 or more gives 68. The list must
        /// therefore be widened before definitions are fetched.
        /// </summary>
        private static List<string> PreliminarySiteTestIds = new List<string>()
        {
            "AdIdentity_PeersConnectivity",
            "Broker_PeersConnectivity",
            "Host_PeersConnectivity",
            "Monitor_PeersConnectivity",

            "Broker_CoreServiceConnectivity",
            "Monitor_CheckBrokerConnection",

            "AdIdentity_CheckBootstrapState",
            "Broker_CheckBootstrapState",
            "ConfigurationLogging_CheckBootstrapState",
            "Configuration_CheckBootstrapState",
            "DelegatedAdmin_CheckBootstrapState",
            "EnvTest_CheckBootstrapState",
            "Host_CheckBootstrapState",
            "MachineCreation_CheckBootstrapState",
            "Monitor_CheckBootstrapState",
            "Storefront_CheckBootstrapState",

            "AdIdentity_ValidateStoredCsServiceInstances",
            "Broker_ValidateStoredCsServiceInstances",
            "Configuration_ValidateStoredCsServiceInstances",
            "ConfigurationLogging_ValidateStoredCsServiceInstances",
            "DelegatedAdmin_ValidateStoredCsServiceInstances",
            "EnvTest_ValidateStoredCsServiceInstances",
            "Host_ValidateStoredCsServiceInstances",
            "MachineCreation_ValidateStoredCsServiceInstances",
            "Monitor_ValidateStoredCsServiceInstances",
            "Storefront_ValidateStoredCsServiceInstances",

            "AdIdentity_RegisteredWithConfigurationService",
            "Broker_RegisteredWithConfigurationService",
            "Configuration_RegisteredWithConfigurationService",
            "ConfigurationLogging_RegisteredWithConfigurationService",
            "DelegatedAdmin_RegisteredWithConfigurationService",
            "EnvTest_RegisteredWithConfigurationService",
            "Host_RegisteredWithConfigurationService",
            "MachineCreation_RegisteredWithConfigurationService",
            "Monitor_RegisteredWithConfigurationService",
            "Storefront_RegisteredWithConfigurationService",

            "AdIdentity_SchemaNotModified",
            "Broker_SchemaNotModified",
            "Configuration_SchemaNotModified",
            "ConfigurationLogging_SchemaNotModified",
            "DelegatedAdmin_SchemaNotModified",
            "EnvTest_SchemaNotModified",
            "Host_SchemaNotModified",
            "MachineCreation_SchemaNotModified",
            "Monitor_SchemaNotModified",
            "Storefront_SchemaNotModified",

            "ADIdentity_IdentityPool_ValidateOU",
            "ADIdentity_IdentityPool_ValidatePoolForProvisioning",

            "ConfigurationLogging_LoggingDbConnection",
            "ConfigurationLogging_MachineSidResolution",
            "ConfigurationLogging_UserSidResolution"
        };

        /// <summary>
        /// DNS names of the site's controllers, filled only when UpdateControllerInfo gets at least
        /// one controller back. ProcessResults compares these names with component targets to find
        /// controllers that never ran a test. The list stays empty, or keeps its previous content,
        /// when every lookup attempt fails.
        /// </summary>
        private static List<string> Controllers = new List<string>();
        /// <summary>
        /// Install folder read once from HKLM and cached; the trailing backslash is trimmed so the
        /// DLL file name can be appended with exactly one separator.
        /// </summary>
        private static string _envTestInstallPath;

        private static string _configInstallPath;

        /// <summary>
        /// Full paths of the two PowerShell snap-in DLLs that CreateEnvTestScript and
        /// CreateConfigTestScript put into Import-Module. They are null until GetEnvTestModulePath
        /// and GetConfigTestModulePath have run, so those calls must come before any script is
        /// built.
        /// </summary>
        private static string _envTestModulePath;
        private static string _configModulePath;

        /// <summary>
        /// Executable path taken from the ConfigTool registry value; it is used only to read the
        /// file version that becomes the controller version.
        /// </summary>
        private static string _brokerService;


        /// <summary>
        /// Reset to an empty string by both UpdateControllerInfo and GetSiteId, but only GetSiteId
        /// assigns a real value.
        /// </summary>
        private static string _siteGuid;
        /// <summary>
        /// Cached file version of the broker executable. A non-empty value makes
        /// GetControllerSrcVersion return it at once, which also keeps the id whitelist from being
        /// extended twice. Failures reset it to an empty string so the next call tries again.
        /// </summary>
        private static string _controllerVersion;
        /// <summary>
        /// Number of objects Get-BrokerController returned on the last attempt that produced
        /// output. CheckTaskAndUpdate and ProcessResults compare it with the component count of
        /// ServiceInstance tests.
        /// </summary>
        private static int _controllerCount;

        /// <summary>
        /// Outcome counters: ProcessResults overwrites the last four on each processing run, and
        /// RunAllEnvironmentTests sets the total to the number of definitions it runs.
        /// </summary>
        private static int _totalTestCount;
        private static int _failedTestCount;
        private static int _successTestCount;
        private static int _notRunTestCount;
        private static int _warnTestCount;

        /// <summary>
        /// Task status strings compared with the Status property read on each poll. Only Finished
        /// and Cancelled end the polling loop, so a task that reports Cancelling keeps being
        /// polled.
        /// </summary>
        private const string TaskStatusCancelled = "Cancelled";
        private const string TaskStatusCancelling = "Cancelling";
        private const string TaskStatusFinished = "Finished";

        /// <summary>
        /// Plain public wrappers around the static fields, so callers can read the counts produced
        /// by ProcessResults and RunAllEnvironmentTests after a run.
        /// </summary>
        public static int TotalTestCount
        {
            get { return _totalTestCount; }
            set { _totalTestCount = value; }
        }

        public static int FailedTestCount
        {
            get { return _failedTestCount; }
            set { _failedTestCount = value; }
        }

        public static int SuccessTestCount
        {
            get { return _successTestCount; }
            set { _successTestCount = value; }
        }

        public static int NotRunTestCount
        {
            get { return _notRunTestCount; }
            set { _notRunTestCount = value; }
        }

        public static int WarnTestCount
        {
            get { return _warnTestCount; }
            set { _warnTestCount = value; }
        }

        /// <summary>
        /// Exposes the same field GetSiteId fills; it holds an empty string when no site was found.
        /// </summary>
        public static string SiteGuid
        {
            get { return _siteGuid; }
            set { _siteGuid = value; }
        }

        public static string ControllerVersion
        {
            get { return _controllerVersion; }
            set { _controllerVersion = value; }
        }

        /// <summary>
        /// Read through this property by CheckTaskAndUpdate and ProcessResults; it stays 0 when no
        /// controller data was obtained, and then the ServiceInstance completeness checks never
        /// trigger.
        /// </summary>
        public static int ControllerCount
        {
            get { return _controllerCount; }
            set { _controllerCount = value; }
        }

        /// <summary>
        /// Resolves the EnvTest snap-in DLL path. The registry is read only while the folder is not
        /// cached, but the full path is rebuilt and checked on disk on every call. A missing
        /// registry key or a missing DLL raises ItemNotFoundException, which RunAllEnvironmentTests
        /// logs and rethrows before any service is started.
        /// </summary>
        public static void GetEnvTestModulePath()
        {
            if (_envTestInstallPath == null)
            {
                using (var rkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\EnvTest\Snapin\v1"))
                {
                    if (rkey != null)
                    {
                        _envTestInstallPath = ((string)rkey.GetValue("InstallLocation")).TrimEnd('\\');
                    }
                    else
                    {
                        throw new ItemNotFoundException("Install path for Env Test not found in the registry.");
                    }
                }
            }

            // Example: an InstallLocation of C:\Tools\ is trimmed to C:\Tools, and the DLL name is
            // then appended after a single backslash.
            _envTestModulePath = _envTestInstallPath + "\\Obrotro.EnvTest.PowerShellSnapIn.dll";
            if (!File.Exists(_envTestModulePath))
            {
                throw new ItemNotFoundException(String.Format(CultureInfo.InvariantCulture, "Tests cannot be executed as PowerShell Module {0} not found.", _envTestModulePath));
            }
        }

        /// <summary>
        /// Fills Controllers and the controller count from Get-BrokerController. The retry counter
        /// starts at 0 and is incremented before each attempt, and the loop continues while no
        /// controllers were found and the counter is at most 5. That gives up to six attempts, each
        /// preceded by a one-second sleep. Every exception is logged and swallowed, so the method
        /// never throws; on total failure the count keeps the value from the last attempt that
        /// returned objects, or 0.
        /// </summary>
        public static void UpdateControllerInfo()
        {
            _controllerCount = 0;
            var maxRetryCount = 0;
            var haveControllers = false;
            _siteGuid = "";
            do
            {
                maxRetryCount = maxRetryCount + 1;
                Thread.Sleep(1000);

                using (PoshRuntime psHost = new PoshRuntime())
                {
                    try
                    {
                        // Each attempt uses a new PoshRuntime, so the broker admin snap-in is
                        // loaded in the same script before the cmdlet is called.
                        var psObjects = psHost.ExecuteScript("Get-PSSnapin -Registered Obrotro.Broker.Admin.V2  | Add-PSSnapin; Get-BrokerController");
                        if (psObjects != null)
                        {
                            // The count is taken from the raw result before the property check. An
                            // empty result therefore gives 0 and leaves haveControllers false,
                            // which triggers another attempt.
                            _controllerCount = psObjects.Count;

                            List<PSMemberInfoCollection<PSPropertyInfo>> psMemberInfos = psObjects?.Select(x => x.Properties)?.ToList();
                            if (psMemberInfos != null && psMemberInfos.Count != 0)
                            {
                                // Each controller's DNSName value is converted with ToString. An
                                // object without that property makes the indexer yield null, so
                                // reading Value throws, and the general catch turns this into
                                // another retry.
                                Controllers = psMemberInfos.Select(x => x?["DNSName"]).ToList().Select(y => y.Value).Select(c => c.ToString()).ToList();
                                haveControllers = true;
                                Log.TraceMsg("{0} contollers found in the site", Controllers.Count);
                            }
                        }
                    }
                    catch (CmdletInvocationException cie)
                    {
                        Log.TraceMsg("Failed to obtain controller count info. CmdletInvocationException Exception : {0}", cie.Message);
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        Log.TraceMsg("Failed to obtain controller count info because user is not authorized to query or run site tests. UnauthorizedAccessException Exception : {0}", uae.Message);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Failed to obtain controller count info due to an unexpected error. Considering this as permission denied error. Exception : {0}", e.Message);
                    }
                }
            } while (!haveControllers && maxRetryCount <= 5);

            // Writes the same value back through the property; after six failed attempts it is 0.
            ControllerCount = _controllerCount;
        }

        /// <summary>
        /// Reads the site GUID through Get-ConfigSite, using the same retry shape as
        /// UpdateControllerInfo: up to six attempts, each one second apart, stopping at the first
        /// non-empty GUID. Errors are only logged, so the result is an empty string when every
        /// attempt fails. The script imports the configuration module, so GetConfigTestModulePath
        /// must have run first.
        /// </summary>
        public static string GetSiteId()
        {
            int maxRetryCount = 0;
            _siteGuid = "";
            do
            {
                maxRetryCount = maxRetryCount + 1;
                Thread.Sleep(1000);
                using (PoshRuntime psHost = new PoshRuntime())
                {
                    try
                    {
                        var psObjects = psHost.ExecuteScript(CreateConfigTestScript("Get-ConfigSite"));
                        var psMemberInfos = psObjects?.Select(x => x.Properties)?.ToList();
                        if (psMemberInfos != null && psMemberInfos.Count != 0)
                        {
                            // Only the first returned site object is used. If it has no SiteGuid
                            // property, FirstOrDefault yields null and ToString throws; the
                            // general catch logs this and the loop retries.
                            _siteGuid = psMemberInfos[0].Where(x => x.Name == "SiteGuid").Select(y => y.Value).FirstOrDefault().ToString();
                        }
                    }
                    catch (CmdletInvocationException cie)
                    {
                        Log.TraceMsg("Failed to obtain site info CmdletInvocationException Exception : {0}", cie.Message);
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. UnauthorizedAccessException Exception : {0}", uae.Message);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Failed to obtain site info due to an unexpected error. Considering this as permission denied error. Exception : {0}", e.Message);
                    }
                }
            } while (String.IsNullOrEmpty(_siteGuid) && maxRetryCount <= 5);

            return _siteGuid;
        }

        /// <summary>
        /// Derives the controller version from the file version of the broker executable named in
        /// the registry, then extends the id whitelist to match that version. Every exception,
        /// including the ItemNotFoundException thrown for a missing key or file, is caught and
        /// logged and leaves the version empty. The method therefore returns an empty string
        /// instead of throwing, and a later call retries.
        /// </summary>
        public static string GetControllerSrcVersion()
        {
            // This guard makes the whitelist changes below happen at most once per successful read
            // of the version.
            if (String.IsNullOrEmpty(_controllerVersion))
            { 
                using (PoshRuntime psHost = new PoshRuntime())
                {
                    try
                    { 
                        using (Microsoft.Win32.RegistryKey rkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Broker\Service"))
                        {
                            if (rkey != null)
                            {
                                _brokerService = (string)rkey.GetValue("ConfigTool");
                            }
                            else
                            {
                                throw new ItemNotFoundException("Broker Service executable path not found in the registry.");
                            }
                        }

                        if (!File.Exists(_brokerService))
                        {
                            throw new ItemNotFoundException(String.Format(CultureInfo.InvariantCulture, "BrokerService.exe not found at path {0}.", _brokerService));
                        }

                        FileVersionInfo brokerSvcInfo = FileVersionInfo.GetVersionInfo(_brokerService);
                        _controllerVersion = brokerSvcInfo.FileVersion;

                        // The thresholds are cumulative and compare only the minor part of the
                        // file version. Example: minor 7 adds the four Analytics ids (55 in total)
                        // and then applies the renaming below, but skips the AppLibrary and
                        // Orchestration/Trust additions. Minor 11 adds all of them, for 68 ids.
                        if (brokerSvcInfo.FileMinorPart >= 6)
                        {
                            PreliminarySiteTestIds.AddRange(new List<string>() {
                                "Analytics_CheckBootstrapState",
                                "Analytics_ValidateStoredCsServiceInstances",
                                "Analytics_RegisteredWithConfigurationService",
                                "Analytics_SchemaNotModified"
                            });
                        }

                        if (brokerSvcInfo.FileMinorPart >= 7)
                        {
                            // The replacements are case-sensitive, so entries already spelled
                            // ADIdentity are left unchanged. They run after the Analytics
                            // additions and before the AppLibrary ones; neither substring occurs
                            // in those later ids. Reassigning the field replaces the list object,
                            // and later AddRange calls modify the new list.
                            PreliminarySiteTestIds = PreliminarySiteTestIds //first array found has _AdIdentity_ whereas real TestId is _ADIdentity_
                                .Select(s => s.Replace("AdIdentity", "ADIdentity"))
                                .Select(t => t.Replace("DbConnection", "DBConnection"))
                                .ToList();
                        }
                        if (brokerSvcInfo.FileMinorPart >= 8)
                        {
                            PreliminarySiteTestIds.AddRange(new List<string>() {
                                "AppLibrary_PeersConnectivity",
                                "AppLibrary_CheckBootstrapState",
                                "AppLibrary_ValidateStoredCsServiceInstances",
                                "AppLibrary_RegisteredWithConfigurationService",
                                "AppLibrary_SchemaNotModified"
                            });
                        }

                        if ( brokerSvcInfo.FileMinorPart >= 11 )
                        {
                            PreliminarySiteTestIds.AddRange(new List<string >()
                            {
                                "Orchestration_CheckBootstrapState",
                                "Trust_CheckBootstrapState",
                                "Orchestration_ValidateStoredCsServiceInstances",
                                "Trust_ValidateStoredCsServiceInstances",
                                "Orchestration_RegisteredWithConfigurationService",
                                "Trust_RegisteredWithConfigurationService",
                                "Orchestration_SchemaNotModified",
                                "Trust_SchemaNotModified"
                            });
                        }
                    }
                    catch (CmdletInvocationException cie)
                    {
                        _controllerVersion = "";
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. Exception: {0}", cie.Message);
                    }
                    catch (UnauthorizedAccessException uae)
                    {
                        _controllerVersion = "";
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. Exception {0}", uae.Message);
                    }
                    catch(Exception e)
                    {
                        _controllerVersion = "";
                        Log.TraceErr("Failed to obtain site infodue to an unexpected error. Considering this as permission denied error. Exception : {0}", e.Message);
                    }
                }
            }
        
            return _controllerVersion;
        }

        /// <summary>
        /// Builds a two-line script that imports the EnvTest module and then runs the command.
        /// Example: a module path of C:\Tools\m.dll and the command Get-EnvTestServiceStatus give
        /// "Import-Module -Name 'C:\Tools\m.dll'", a newline, then the command. The path is wrapped
        /// in single quotes without escaping.
        /// </summary>
        private static string CreateEnvTestScript(string command)
        {
            return string.Format(CultureInfo.InvariantCulture, "Import-Module -Name '{0}'\n{1}", _envTestModulePath, command);
        }

        /// <summary>
        /// Same resolution as GetEnvTestModulePath, but for the configuration snap-in: the folder
        /// is cached after the first registry read, the DLL path is checked on every call, and
        /// ItemNotFoundException is thrown when the key or the file is missing.
        /// </summary>
        public static void GetConfigTestModulePath()
        {
            if (_configInstallPath == null)
            {
                using (var rkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Configuration\Snapin\v2"))
                {
                    if (rkey != null)
                    {
                        _configInstallPath = ((string)rkey.GetValue("InstallLocation")).TrimEnd('\\');
                    }
                    else
                    {
                        throw new ItemNotFoundException("Install path for Configuration Service not found in the registry.");
                    }
                }
            }

            _configModulePath = _configInstallPath + "\\Obrotro.Configuration.PowerShellSnapIn.dll";
            if (!File.Exists(_configModulePath))
            {
                throw new ItemNotFoundException(String.Format(CultureInfo.InvariantCulture, "Tests cannot be executed as PowerShell Module {0} not found.", _configModulePath));
            }
        }

        /// <summary>
        /// Configuration-module counterpart of CreateEnvTestScript; GetSiteId, GetSiteUpgradeStatus
        /// and ConfigureSiteSADate build their scripts through it.
        /// </summary>
        private static string CreateConfigTestScript(string command)
        {
            return string.Format(CultureInfo.InvariantCulture, "Import-Module -Name '{0}'\n{1}", _configModulePath, command);
        }


        /// <summary>
        /// Returns CoreUtilities' answer for the EnvTest service, called with 15 as its second
        /// argument; RunAllEnvironmentTests runs tests only when this and GetEnvTestServiceStatus
        /// both return true.
        /// </summary>
        public static bool IsEnvTestServiceRunning()
        {
            return CoreUtilities.IsServiceRunning( "ObrotroEnvTest", 15);
        }

        public static void StartDelegatedAdminService()
        {
            CoreUtilities.StartService("ObrotroDelegatedAdmin");
        }

        public static void StartEnvTestService()
        {
            CoreUtilities.StartService("ObrotroEnvTest");
        }

        public static void StartConfigService()
        {
            CoreUtilities.StartService("ObrotroConfigurationService");
        }

        public static void StopEnvTestService()
        {
            CoreUtilities.StopService("ObrotroEnvTest");
        }

        /// <summary>
        /// Asks the EnvTest module for the service status. It returns true only when the first
        /// returned object's text equals OK, ignoring case. The authentication check runs only
        /// after that, so an OK answer returns true even when such errors were recorded. Otherwise
        /// a non-terminating error whose id contains UserAuthenticationForbidden raises
        /// MetaInstallerException, and every other outcome returns false.
        /// </summary>
        public static bool GetEnvTestServiceStatus()
        {
            using (PoshRuntime psHost = new PoshRuntime())
            {
                var psServiceObjects = psHost.ExecuteScript(CreateEnvTestScript("Get-EnvTestServiceStatus"));
                if (psServiceObjects != null && psServiceObjects.Count != 0)
                {
                    if (string.Compare(psServiceObjects[0].ToString(), "OK", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return true;
                    }
                }

                if (psHost.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    throw new MetaInstallerException("User authentication error to run site tests", false);
                }
            }
            return false;
        }

        /// <summary>
        /// Fetches every test definition from the EnvTest service and keeps only those whose TestId
        /// is in the whitelist; List.Contains compares case-sensitively. An authentication error
        /// throws before any filtering. The method returns an empty list, never null, when nothing
        /// matches, so RunAllEnvironmentTests can read Count without a null check.
        /// </summary>
        public static IList<TestDefinition> GetAllEnvironmentTests()
        {
            using (PoshRuntime psHost = new PoshRuntime())
            {
                // The leading semicolon only adds an empty statement after the import line; the
                // command that runs is Get-EnvTestDefinition.
                var psObjects = psHost.ExecuteScript(CreateEnvTestScript(";" + "Get-EnvTestDefinition"));
                if (psHost.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    throw new MetaInstallerException("User authentication error to run site tests", false);
                }
                // TestId is read without null checks here, so a returned object lacking that
                // property throws at this filter, while the copy below tolerates missing
                // properties.
                var psMemberInfos = psObjects?.Select(x => x.Properties)?.Where(i => PreliminarySiteTestIds.Contains(i["TestId"].Value.ToString()))?.ToList();

                //Intialise all environmental test objects 
                if (psMemberInfos != null && psMemberInfos.Count != 0)
                {
                    List<TestDefinition> definitions = new List<TestDefinition>(); ;

                    psMemberInfos.ForEach(
                        x =>
                        {
                            // Any missing property or null value becomes an empty string, so each
                            // TestDefinition field is non-null.
                            var item = new TestDefinition()
                            {
                                TestId = x?["TestId"]?.Value?.ToString() ?? string.Empty,
                                DisplayName = x?["DisplayName"]?.Value?.ToString() ?? string.Empty,
                                Description = x?["Description"]?.Value?.ToString() ?? string.Empty,
                                InteractionModel = x?["InteractionModel"]?.Value?.ToString() ?? string.Empty,
                                TargetObjectType = x?["TargetObjectType"]?.Value?.ToString() ?? string.Empty,
                                TestScope = x?["TestScope"]?.Value?.ToString() ?? string.Empty
                            };

                            // TestSuiteIds is cast to a string array; when it is absent or empty,
                            // the definition's suite list is left as created.
                            string[] suiteIds = (string[])x?["TestSuiteIds"]?.Value;
                            var suiteIdsList = suiteIds?.ToList();
                            if (suiteIdsList != null && suiteIdsList.Any())
                            {
                                item.TestSuitIds.AddRange(suiteIdsList);
                            }
                            definitions.Add(item);
                        }
                    );
                    return definitions;
                }
            }
            return new List<TestDefinition>();
        }

        /// <summary>
        /// Decides whether tests should run at all. The default is NotUpgraded. All three services
        /// are started and must report running, otherwise ServiceNotRunning is returned before any
        /// PowerShell call. The site is Upgraded only when the first site's MetaDataMap holds the
        /// key derived from the SA date with the value true, ignoring case; ConfigureSiteSADate
        /// writes exactly that key. Each failure is mapped to a status rather than thrown.
        /// </summary>
        public static SiteUpgradeStatus GetSiteUpgradeStatus()
        {
            SiteUpgradeStatus siteUpgradeStatus = SiteUpgradeStatus.NotUpgraded;
            bool isSiteUpgraded = false;

            ////Make sure if CS, OS and testing services are up and running before running the environmental tests.
            CoreUtilities.StartService("ObrotroDelegatedAdmin");
            CoreUtilities.StartService("ObrotroConfigurationService");
            CoreUtilities.StartService("ObrotroEnvTest");
            if (!CoreUtilities.IsServiceRunning("ObrotroConfigurationService", 15) || !CoreUtilities.IsServiceRunning("ObrotroEnvTest",15) || !CoreUtilities.IsServiceRunning("ObrotroDelegatedAdmin",15))
            {
                return SiteUpgradeStatus.ServiceNotRunning;
            }

            using (PoshRuntime psHost = new PoshRuntime())
            {
                try
                {
                     var psObjects = psHost.ExecuteScript(CreateConfigTestScript("Get-ConfigSite"));
                    if (psHost.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    {
                        throw new UnauthorizedAccessException("User is not permitted to check site configuration.");
                    }
                    var psMemberInfos = psObjects?.Select(x => x.Properties)?.ToList();
                    if (psMemberInfos != null && psMemberInfos.Count != 0)
                    {
                        // The metadata value must be a Dictionary of strings; any other type
                        // raises InvalidCastException, which the general catch below turns into
                        // PermissionDenied.
                        Dictionary<string, string> metadataMap = (Dictionary<string, string>)psMemberInfos
                            .Select(x => x?["MetaDataMap"]?.Value)
                            .FirstOrDefault();

                        if (metadataMap != null && metadataMap.Any())
                        {
                            var checkStatus = string.Empty;
                            // Dots in the SA date are replaced by dashes to form the key, for
                            // example a.b.c becomes a-b-c; ConfigureSiteSADate builds its key the
                            // same way, so the two stay in step.
                            var siteAttribute = InstallationEnvironment.LicenseServerData.SADate.Replace('.', '-');
                            if (metadataMap.TryGetValue(siteAttribute, out checkStatus))
                            {
                                isSiteUpgraded = string.Equals(checkStatus, "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }

                    if (isSiteUpgraded)
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.Upgraded;
                    }
                }
                catch (CmdletInvocationException cie)
                {
                    Log.TraceMsg("Failed to obtain site upgrade status. Exception {0}", cie.Message);
                    if (cie.Message.Contains("The operation could not be completed as the database has not been configured for the Obrotro Configuration Service service."))
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.ServiceInstanceIssue;
                    }
                    else if (cie.Message.Contains("None of the service instances retrieved from the configuration service match the requested client profile"))
                    {
                        SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                        Log.TraceErr("Execution of Get-ConfigSite cmdlet gave exception possibly due to Obrotro service instance registrations not in correct state");
                        Log.TraceErr(
                            "The Site tests require service instance registration states of Obrotro services to be in working condition. Issues were detected due to which tests were not executed.");
                        Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                    }
                    else if (cie.Message.Contains("Object reference not set to an instance of an object"))
                    {
                        // PSGC is unable to find any registered ConfigEnvTest service running. This would be bcz separately installed VdaBase for Server instance 
                        // is left post uninstall of rest of the core components.There may be a left over of PSGC to find that service.
                        // And it throws at that time.
                        SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                        Log.TraceErr("Execution of Get-ConfigSite cmdlet gave exception and no results. ");
                        Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                    }
                    else
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    Log.TraceMsg("Failed to obtain site upgrade status because user is not authorized to query or run site tests.. Exception {0}", uae.Message);
                    siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                }
                catch (Exception e)
                {
                    Log.TraceException(e);
                    Log.TraceErr("Failed to obtain site upgrade status due to an unexpected error. Considering this as permission denied error.");
                    siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                }
            }
            Log.TraceMsg("Site Upgrade Status = {0}", siteUpgradeStatus.ToString());
            return siteUpgradeStatus;
        }

        /// <summary>
        /// Marks the site as upgraded for the current SA date by setting the metadata key that
        /// GetSiteUpgradeStatus reads to true, so later runs skip the tests. Single quotes in the
        /// key are doubled for the PowerShell literal. Any exception, including the authentication
        /// error raised here, is logged and turned into false. Other non-terminating errors are not
        /// inspected and still give true.
        /// </summary>
        public static bool ConfigureSiteSADate()
        {
            try
            {
                CoreUtilities.StartService("ObrotroConfigurationService");
                using (PoshRuntime psHost = new PoshRuntime())
                {
                    var sadate = InstallationEnvironment.LicenseServerData.SADate.Replace('.', '-');
                    psHost.ExecuteScript(CreateConfigTestScript(@"Set-ConfigSiteMetadata -Name '" + sadate.Replace("'", "''") + @"' -Value 'true'"));

                    if (psHost.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    {
                        throw new UnauthorizedAccessException("User is not permitted to change site configuration.");
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to update SA date in the site configuration metadata due to an exception.");
                Log.TraceException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Performs one poll of the asynchronous task and rebuilds every TestResult from scratch.
        /// Null is returned when the cancellation callback fires before the script, after it, or
        /// after the task fields are read; RunAllEnvironmentTests treats null as the signal to
        /// stop. Result, component and detail objects are read by property name through reflection,
        /// and missing properties become empty strings. Each result's status is then derived from
        /// its components and warning details.
        /// </summary>
        private static TestTask CheckTaskAndUpdate(string taskId, IsCanceledCallback canceledCallback)
        {
            var testTask = new TestTask();
            var testResults = new List<TestResult>();
            var status = "";
            var completedTests = 0;

            using (PoshRuntime psHost = new PoshRuntime())
            {
                // A null callback counts as not cancelled, so polling without a callback never
                // stops early.
                bool isCancelled = canceledCallback?.Invoke() ?? false;
                if (isCancelled)
                {
                    return null;
                }
                // Single quotes in the task id are doubled; a null id yields -TaskId with an empty
                // literal.
                var psObjects = psHost.ExecuteScript(CreateEnvTestScript("Get-EnvTestTask -TaskId '" + taskId?.Replace("'", "''") + "'"));
                if (psHost.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    throw new UnauthorizedAccessException("User is not permitted to change site configuration.");
                }

                
                isCancelled = canceledCallback?.Invoke() ?? false;
                if (isCancelled)
                {
                    return null;
                }

                var psMemberInfos = psObjects?.Select(x => x.Properties)?.ToList();
                if (psMemberInfos != null && psMemberInfos.Count != 0)
                {
                    // Only the first returned object's TestResults, Status and CompletedTests are
                    // used.
                    var resultObject = psMemberInfos.Select(x => x?["TestResults"])?.ToList().Select(i => i?.Value).FirstOrDefault();
                    object[] resultObjArray = (object[])resultObject;
                    status = (string)psMemberInfos.Select(x => x?["Status"])?.ToList().Select(i => i?.Value).FirstOrDefault();
                    // CompletedTests is converted to a string and parsed with the current culture;
                    // a missing value becomes the string 0 and so the count 0.
                    completedTests = int.Parse(psMemberInfos.Select(x => x?["CompletedTests"])?.ToList().Select(i => i?.Value?.ToString()).FirstOrDefault() ?? "0", CultureInfo.CurrentCulture);

                    isCancelled = canceledCallback?.Invoke() ?? false;
                    if (isCancelled)
                    {
                        return null;
                    }
                    // When the task has no results yet, its status and count are still copied, so
                    // the caller can see Finished for a task with no results.
                    if (resultObjArray != null && resultObjArray.Any())
                    {
                        resultObjArray.ToList().ForEach(
                            x =>
                            {
                                List<PropertyInfo> propertyInfos = x == null ? null : x.GetType().GetProperties().ToList();

                                // A cancellation detected here skips this and every later result
                                // object but does not return null. The task comes back with the
                                // results gathered so far, and the caller's next poll returns null
                                // at the first check.
                                isCancelled = canceledCallback?.Invoke() ?? false;

                                if (!isCancelled && propertyInfos != null )
                                {
                                    var item = new TestResult()
                                    {
                                        TestId = propertyInfos.FirstOrDefault(p => p.Name == "TestId")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TargetObject = propertyInfos.FirstOrDefault(p => p.Name == "TargetObject")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TestComponentStatus = propertyInfos.FirstOrDefault(p => p.Name == "TestComponentStatus")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TestStartTime = propertyInfos.FirstOrDefault(p => p.Name == "TestStartTime")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TestEndTime = propertyInfos.FirstOrDefault(p => p.Name == "TestEndTime")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TestScope = propertyInfos.FirstOrDefault(p => p.Name == "TestScope")?.GetValue(x)?.ToString() ?? string.Empty,
                                        TestServiceTarget = propertyInfos.FirstOrDefault(p => p.Name == "TestServiceTarget")?.GetValue(x)?.ToString() ?? string.Empty
                                    };

                                    bool testsexecuted = true;
                                    object[] testComponents = (object[])propertyInfos
                                        .FirstOrDefault(p => p.Name == "TestComponents")?.GetValue(x);

                                    // A ServiceInstance test should have one component per
                                    // controller. Example: with ControllerCount 3 and components
                                    // from only 2 controllers, the test is forced to
                                    // CompleteFailed. A count of 0 never triggers this.
                                    if (item.TestScope == "ServiceInstance" && (testComponents?.Count() ?? 0) < EnvTestHelper.ControllerCount)
                                    {
                                        testsexecuted = false;
                                    }

                                    if (!testsexecuted)
                                    {
                                        item.TestComponentStatus = "CompleteFailed";
                                    }

                                    if (testComponents != null && testComponents.Any())
                                    {
                                        foreach (object test in testComponents)
                                        {
                                            if (test != null)
                                            {
                                                List<PropertyInfo> testprops = test.GetType().GetProperties().ToList();
                                                TestComponent testComponent = new TestComponent() {
                                                    TestId = testprops.FirstOrDefault(p => p.Name == "TestId")?.GetValue(test)?.ToString() ?? string.Empty,
                                                    TestComponentStartTime = testprops.FirstOrDefault(p => p.Name == "TestComponentStartTime")?.GetValue(test)?.ToString() ?? string.Empty,
                                                    TestComponentEndTime = testprops.FirstOrDefault(p => p.Name == "TestComponentEndTime")?.GetValue(test)?.ToString() ?? string.Empty,
                                                    TestComponentEndpoint = testprops.FirstOrDefault(p => p.Name == "TestComponentEndpoint")?.GetValue(test)?.ToString() ?? string.Empty,
                                                    TestComponentStatus = testprops.FirstOrDefault(p => p.Name == "TestComponentStatus")?.GetValue(test)?.ToString() ?? string.Empty,
                                                    TestComponentTarget = testprops.FirstOrDefault(p => p.Name == "TestComponentTarget")?.GetValue(test)?.ToString() ?? string.Empty

                                                };
                                                // Each component's ResultDetails entries are copied
                                                // into its result list; null entries are skipped.
                                                object[] resultDetailsArray = (object[])testprops.FirstOrDefault(p => p.Name == "ResultDetails")?.GetValue(test);
                                                if (resultDetailsArray != null && resultDetailsArray.Any())
                                                {
                                                    foreach (object testresult in resultDetailsArray)
                                                    {

                                                        if (testresult != null)
                                                        {
                                                            List<PropertyInfo> testresultprops = testresult.GetType().GetProperties().ToList();

                                                            testComponent.TestComponentResults.Add(new TestComponentResult()
                                                            {
                                                                Severity = testresultprops.FirstOrDefault(p => p.Name == "Severity")?.GetValue(testresult)?.ToString() ?? string.Empty,
                                                                Action = testresultprops.FirstOrDefault(p => p.Name == "Action")?.GetValue(testresult)?.ToString() ?? string.Empty,
                                                                Explanation = testresultprops.FirstOrDefault(p => p.Name == "Explanation")?.GetValue(testresult)?.ToString() ?? string.Empty,
                                                                ServiceSource = testresultprops.FirstOrDefault(p => p.Name == "ServiceSource")?.GetValue(testresult)?.ToString() ?? string.Empty,
                                                                IssueId = testresultprops.FirstOrDefault(p => p.Name == "IssueId")?.GetValue(testresult)?.ToString() ?? string.Empty,
                                                            });
                                                        }
                                                    }
                                                }

                                                item.TestComponents.Add(testComponent);
                                            }
                                        }
                                    }

                                    // CompletePassed, NotRun and Pending map directly. Any other
                                    // text, including CompleteFailed or an empty status, becomes
                                    // Pending if at least one component is still Pending, and
                                    // Failed otherwise.
                                    switch (item.TestComponentStatus)
                                    {
                                        case "CompletePassed":
                                            item.ResultStatus = TestResultStatus.Successful;
                                            break;
                                        case "NotRun":
                                            item.ResultStatus = TestResultStatus.NotRun;
                                            break;
                                        case "Pending":
                                            item.ResultStatus = TestResultStatus.Pending;
                                            break;
                                        default:
                                            if (item.TestComponents.Count(p => p.TestComponentStatus == "Pending") >= 1)
                                            {
                                                item.ResultStatus = TestResultStatus.Pending;
                                            }
                                            else
                                            {
                                                item.ResultStatus = TestResultStatus.Failed;
                                            }
                                            break;
                                    }

                                    Func<TestComponentResult, bool> predicate = (TestComponentResult d) => d.Severity == "Warning";

                                    // A Successful result is downgraded to Warnings as soon as any
                                    // detail of any component has Warning severity. Results with
                                    // other statuses go through the AnyAndAll helper, applied to
                                    // components and to their details with the same predicate.
                                    if (item.ResultStatus == TestResultStatus.Successful
                                        ? item.TestComponents.Any(c => c.TestComponentResults != null && c.TestComponentResults.Any(predicate))
                                        : item.TestComponents.AnyAndAll(c => c.TestComponentResults != null && c.TestComponentResults.AnyAndAll(predicate)))
                                    {
                                        item.ResultStatus = TestResultStatus.Warnings;
                                    }

                                    // test can be reported as passed by the service, but the controller may not have run the test. In this case
                                    // we should count this as a test failure if all the test results are just warnings (not errors)
                                    if (item.ResultStatus != TestResultStatus.Failed)
                                    {
                                        // Any CompleteFailed component forces Failed, even on a
                                        // result just set to Warnings or Successful.
                                        if (item.TestComponents.Count(p => p.TestComponentStatus == "CompleteFailed") > 0)
                                        {
                                            item.ResultStatus = TestResultStatus.Failed;
                                        }

                                        // This runs only for results that were not Failed after
                                        // the switch, so Failed now means the step above found a
                                        // CompleteFailed component. If every detail of every
                                        // component is a warning, the result becomes Warnings
                                        // again. Example: one CompleteFailed component with only
                                        // warning details, or with no details at all, ends as
                                        // Warnings.
                                        if (item.ResultStatus == TestResultStatus.Failed
                                            ? item.TestComponents.All(c => c.TestComponentResults != null && c.TestComponentResults.All(predicate))
                                            : false)
                                        {
                                            item.ResultStatus = TestResultStatus.Warnings;
                                            //mark all the components as warnings - for use with failure helper page/analytics
                                            foreach (TestComponent testcomp in item.TestComponents)
                                            {
                                                testcomp.TestComponentStatus = "Warning";
                                            }
                                        }
                                    }
                                    testResults.Add(item);
                                }
                                // These assignments sit inside the per-object lambda, so they are
                                // repeated for every result object, skipped ones included.
                                testTask.Status = status;
                                testTask.CompletedTests = completedTests;
                                testTask.TestResults.ClearAndAddRange(testResults);
                            }
                        );
                    }
                    else
                    {
                        testTask.Status = status;
                        testTask.CompletedTests = completedTests;
                    }
                }
                else
                {
                    // Status is not assigned in this branch, so the caller's Finished/Cancelled
                    // check fails and it polls again.
                    Log.TraceMsg("Environment Tests not found as failed to obtain result from the output.");
                }

                return testTask;
            }
        }


        /// <summary>
        /// Post-processes finished results once per SiteUpgradeController.IsProcessingDone cycle;
        /// the flag is set first, so a second call does nothing. The counts and id lists are
        /// computed before the two rewrite loops, so the metrics and the public counters reflect
        /// statuses before any result is forced to Failed below.
        /// </summary>
        public static void ProcessResults(Dictionary<TestDefinition, List<TestResult>> allResults)
        {
            if(!SiteUpgradeController.IsProcessingDone)
            {
                SiteUpgradeController.IsProcessingDone = true;

                if (allResults != null && allResults.Any())
                {

                    // Passes are counted per definition, while failures, warnings and not-run
                    // entries are counted per result. Example: a definition with two Successful
                    // results adds 1 to passCount, and one with two Failed results adds 2 to the
                    // failed count.
                    var passCount = allResults.Values.Count(x => x.Any(y => y.ResultStatus == TestResultStatus.Successful));
                    var failedTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.Failed)).Select(z => z.TestId).ToList();
                    // The ids are joined with commas, for example a,b,c, and the list is null when
                    // empty, since Aggregate on an empty sequence would throw.
                    var failedList = (failedTestIds.Count > 0) ? failedTestIds.Aggregate((x, y) => x + "," + y) : null;

                    var warnTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.Warnings)).Select(z => z.TestId).ToList();
                    var warnList = (warnTestIds.Count > 0) ? warnTestIds.Aggregate((x, y) => x + "," + y) : null;

                    var notRunTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.NotRun)).Select(z => z.TestId).ToList();
                    var notRunList = (notRunTestIds.Count > 0) ? notRunTestIds.Aggregate((x, y) => x + "," + y) : null;

                    SuccessTestCount = passCount;
                    FailedTestCount = failedTestIds.Count;
                    NotRunTestCount = notRunTestIds.Count;
                    WarnTestCount = warnTestIds.Count;

                    Log.TraceMsg("Test Run: {0}, Tests Succeeded: {1}, Tests Failed: {2}, Warnings: {3}, Tests Not Run: {4}",
                        allResults.Count, passCount, failedTestIds.Count, warnTestIds.Count, notRunTestIds.Count);
                    Log.TraceMsg("Failed: {0}, Warnings: {1}, NotRun: {2}", failedList, warnList, notRunList);

                    // HACK alert - there are components of tests that fail (CompleteFailed), but the test is still passed.
                    // Example: each member server in the site may run some test that is checking security dlls. If there is a
                    // mismatch in the server, then that server fails the test even though every other server passed. As a result
                    // we need to mark these tests as failed and not passed. We do not want to change the core environmental test
                    // service as it breaks scenarios like this; we just want the Meta Installer to be compliant with that scenario, 
                    // so therefor we are ifixing the status of those tests if they were passed, but found failures. This will then
                    // alows the user to see why the tests really failed.
                    foreach (var failedTest in allResults.Values.SelectMany(n => n.Where(y => y.TestComponents.Any(t => t.TestComponentStatus == "CompleteFailed"))).Select(z => z).ToList())
                    {
                        foreach (var testcomp in failedTest.TestComponents)
                        {
                            foreach (var tcr in testcomp.TestComponentResults)
                            {
                                // Known issue ids get HTML anchor text pointing to a support
                                // article appended to the existing Action; other ids keep their
                                // Action unchanged.
                                if (tcr.IssueId == "BootstrapStateDbNull")
                                {
                                    tcr.Action = tcr.Action + @" See <a href=""https://support.vendor.example/article/CTX140319?SiteUpgradeTests"">CTX140319</a> for details. When the issues are resolved, restart the Site tests.";
                                }
                                else if (tcr.IssueId == "BootstrapStateSiteIsolated" || tcr.IssueId == "UnregisteredServiceInstance" || tcr.IssueId == "ExtraRegisteredServiceInstance" ||
                                         tcr.IssueId == "MismatchedConfigurationServiceServiceInstance" || tcr.IssueId == "MissingConfigurationServiceServiceInstance" || 
                                         tcr.IssueId == "MismatchedServiceInstance")
                                {
                                    tcr.Action = tcr.Action + @" See <a href=""https://support.vendor.example/article/CTX216685?SiteUpgradeTests"">CTX216685</a> for details. " +
                                                 @"When the issues are resolved, restart the Site tests.";
                                }
                                else if(tcr.IssueId == "IssueId_EnvTestBrokerClientNotRunning")
                                {
                                    tcr.Action = tcr.Action + @"See <a href=""https://support.vendor.example/article/CTX216685?SiteUpgradeTests"">CTX216685</a> for details. " +
                                                @"When the issues are resolved, restart the Site tests.";
                                }
                                // SchemaNotModified tests fail when the database connection has issues, so the explanation and action are replaced.
                                if (failedTest.TestId.Contains("_SchemaNotModified"))
                                {
                                    tcr.Explanation = "Schema info could not be obtained due to issues with the database connection";
                                    tcr.Action = @" See <a href=""https://support.vendor.example/article/CTX140319?SiteUpgradeTests"">CTX140319</a> for details. " +
                                                @"When the issues are resolved, restart the Site tests.";
                                }
                            }
                        }

                        // Forcing Failed here happens after the counts were taken, so the counts
                        // and id lists passed to SiteUpgradeController are not changed by it.
                        failedTest.ResultStatus = TestResultStatus.Failed;
                    }

                    //These tests were marked as passed, but controller tests failed. 
                    // this is controller side tests problem, so scenario is that the service (for example Configuration) passes, but the controller's don't eun those tests. 
                    // so add a failed component for each controller that did not run the test.
                    foreach (var failedTest in allResults.Values.SelectMany(n => n.Where(y => y.TestComponentStatus == "CompleteFailed")).Select(z => z).ToList())
                    {
                        List<TestComponent> testcomplist = new List<TestComponent>();

                        foreach (var testcomp in failedTest.TestComponents)
                        {
                            // The condition does not depend on testcomp, so the block runs once
                            // for each existing component. Example: with Controllers A, B and C
                            // and a single component targeting A, one pass adds placeholders for B
                            // and C.
                            if (failedTest.TestScope == "ServiceInstance" && failedTest.TestComponents.Count() < EnvTestHelper.ControllerCount)
                            {
                                //So identify out which controller's the tests were not run on. 
                                var completeError = "Test could not be run on the controller.";
                                var actionerror = @"See <a href=""https://support.vendor.example/article/CTX216685?SiteUpgradeTests"">CTX216685</a> for details. " + @"When the issues are resolved, restart the Site tests.";

                                // Controllers are matched by exact, case-sensitive comparison of
                                // the DNS name with TestComponentTarget; an empty Controllers list
                                // yields no placeholders.
                                var controllersNotRun = Controllers.Where(p => !failedTest.TestComponents.Any(p2 => p2.TestComponentTarget == p)).ToList();
                                {
                                    foreach (var controller in controllersNotRun)
                                    {
                                        Log.TraceMsg("Tests {0} cloud not be run on the controller {1}",failedTest.TestId, controller);
                                        // The placeholder copies the existing component's id,
                                        // times, endpoint and status by reflection, uses the
                                        // missing controller as its target and gets one Error
                                        // detail.
                                        List<PropertyInfo> propertyInfos = testcomp.GetType().GetProperties().ToList();
                                        var item = new TestComponent()
                                        {
                                            TestId = propertyInfos.FirstOrDefault(p => p.Name == "TestId")?.GetValue(testcomp)?.ToString() ?? string.Empty,
                                            TestComponentStartTime = propertyInfos.FirstOrDefault(p => p.Name == "TestComponentStartTime")?.GetValue(testcomp)?.ToString() ?? string.Empty,
                                            TestComponentEndTime = propertyInfos.FirstOrDefault(p => p.Name == "TestComponentEndTime")?.GetValue(testcomp)?.ToString() ?? string.Empty,
                                            TestComponentEndpoint = propertyInfos.FirstOrDefault(p => p.Name == "TestComponentEndpoint")?.GetValue(testcomp)?.ToString() ?? string.Empty,
                                            TestComponentStatus = propertyInfos.FirstOrDefault(p => p.Name == "TestComponentStatus")?.GetValue(testcomp)?.ToString() ?? string.Empty,
                                            TestComponentTarget = controller
                                        };
                                        item.TestComponentResults.Add(new TestComponentResult()
                                        {
                                            Severity = "Error",
                                            Action = actionerror,
                                            Explanation = completeError,
                                            ServiceSource = "",
                                            IssueId = ""
                                        });
                                        testcomplist.Add(item);
                                        
                                    }
                                }
                            }
                        }

                        //add all the fake components that this controller did not complete on....
                        failedTest.TestComponents.AddRange(testcomplist);
                    }


                    // The metrics and lists come from the counts taken before the rewrites;
                    // allResults.Count is the number of definitions, not of individual results.
                    SiteUpgradeController.SetTestResultMetrics(allResults.Count, passCount, failedTestIds.Count, warnTestIds.Count, notRunTestIds.Count);
                    SiteUpgradeController.SetTestResults(failedList, notRunList, warnList);
                }
                else
                {
                    // A null or empty dictionary reports zero for every metric.
                    SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                    Log.TraceMsg("No Test results to process");
                }
            }
        }

        /// <summary>
        /// Logs every result whose status is not Successful (Failed, Warnings, NotRun or Pending)
        /// with each component's details, numbering details from 1 within each component. There is
        /// no null check, so a null dictionary throws.
        /// </summary>
        public static void PrintFailureDetails(Dictionary<TestDefinition, List<TestResult>> allResults)
        {
            Log.TraceMsg("Printing Failure Details:");
            var failedList = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus != TestResultStatus.Successful)).Select(z => z).ToList();
            foreach (var failedTest in failedList)
            {

                Log.TraceMsg("Environment Test '{0}' completed with Test Result Status => [{1}] ", failedTest.TestId, failedTest.TestComponentStatus);

                if (failedTest.ResultStatus != TestResultStatus.Successful)
                {
                    failedTest.TestComponents.ForEach(x =>
                        {
                            var resultCount = 0;
                            x.TestComponentResults.ForEach(y =>
                            {
                                Log.TraceMsg("Test Component Target: '{0}', Result: {1}", x.TestComponentTarget, ++resultCount);
                                Log.TraceMsg("Severity: {0}, Service Source: {1}, Issue Id: {2}", y.Severity, y.ServiceSource, y.IssueId);
                                Log.TraceMsg("Explanation: {0}", y.Explanation);
                                Log.TraceMsg("Action: {0}", y.Action);
                            });
                        }
                    );
                }
            }
        }
        
        /// <summary>
        /// Runs the full sequence and returns results keyed by each TestDefinition instance. The
        /// dictionary is empty when the site is already upgraded, the run is cancelled, or the
        /// EnvTest service status is not OK. PermissionDenied, ServiceNotRunning and a whitelist
        /// mismatch throw. Every exception is logged and rethrown, and a CmdletInvocationException
        /// also sets an ignore reason on SiteUpgradeController when its message matches.
        /// </summary>
        public static Dictionary<TestDefinition, List<TestResult>> RunAllEnvironmentTests(Action<EnvTestProgressModel> updateProgress = null, IsCanceledCallback canceledCallback = null)
        {

            // key :  definition : value: List of <Test Result>
            Dictionary<TestDefinition, List<TestResult>> completeResults = new Dictionary<TestDefinition, List<TestResult>>();
            try
            {
                // Both module paths must be resolved first, since every later script, starting
                // with GetSiteId, imports one of these modules.
                GetEnvTestModulePath();
                GetConfigTestModulePath();

                SiteUpgradeController.Init();

                StartDelegatedAdminService();
                // The return values are not used here; GetSiteUpgradeStatus repeats these checks
                // and maps a stopped service to ServiceNotRunning.
                CoreUtilities.IsServiceRunning("ObrotroDelegatedAdmin", 15);

                StartConfigService();
                CoreUtilities.IsServiceRunning("ObrotroConfigurationService", 15);

                StartEnvTestService();
                CoreUtilities.IsServiceRunning("ObrotroEnvTest", 15);

                // GetSiteId can return an empty string, which is passed on unchanged.
                SiteUpgradeController.SetSiteGuid(GetSiteId());
                // This must run before GetAllEnvironmentTests, because it widens the whitelist
                // that filters the definitions and sets the expected count checked below.
                SiteUpgradeController.SetControllerVersion(GetControllerSrcVersion());

                // The controller count and names must be known before polling, as
                // CheckTaskAndUpdate and ProcessResults compare ServiceInstance components against
                // them.
                UpdateControllerInfo();

                // Checks the Site upgrade status
                var siteStatus = GetSiteUpgradeStatus();
                if (siteStatus == SiteUpgradeStatus.Upgraded)
                {
                    Log.TraceMsg("Atleast one of the DDCs on this site is already upgraded. So, site tests are skipped.");
                    return completeResults;
                }
                if (siteStatus == SiteUpgradeStatus.PermissionDenied)
                {
                    Log.TraceMsg("The user does not have enough permissions to check site status or run site tests.");
                    throw new UnauthorizedAccessException("User does not have permission to run site tests");
                }
                if (siteStatus == SiteUpgradeStatus.ServiceNotRunning)
                {
                    Log.TraceMsg("ObrotroConfigService or ObrotroEnvTest or ObrotroDelegatedAdmin Service not running. Kindly start the services and retry again.");
                    throw new InvalidOperationException("ObrotroConfigService or ObrotroEnvTest or ObrotroDelegatedAdmin Service not running. Kindly start the services and retry again.");
                }

                Log.TraceMsg("Site is not upgraded yet. Meta-installer will try to run environment tests now.");

                // GetEnvTestServiceStatus can throw MetaInstallerException on an authentication
                // error, which the general catch below logs and rethrows.
                if (IsEnvTestServiceRunning() && GetEnvTestServiceStatus())
                {
                    //Using the Site Preliminary Tests. The EnvTestService might return all the tests for more recent versions of the Brokerservice.
                    var envTests = GetAllEnvironmentTests() as List<TestDefinition>;
                    // Every whitelisted id must come back from the service. Example: with 60
                    // whitelisted ids and only 59 definitions returned, the missing id is logged,
                    // the ignore reason is set and InvalidOperationException is thrown; the
                    // general catch logs and rethrows it.
                    if (envTests.Count != PreliminarySiteTestIds.Count)
                    {
                        foreach (var item in PreliminarySiteTestIds.Where(p => !envTests.Any(p2 => p2.TestId == p)).ToList())
                        {
                            Log.TraceMsg("Service Instance issue: Missing Test {0}", item);
                        }
                        Log.TraceErr("The Site tests require that several Obrotro services be registered and running properly, and that the Site " +
                                     "database connection strings are configured correctly. Issues were detected, so the tests were not run.");
                        Log.TraceErr("See https://support.vendor.example/article/CTX216685?SiteUpgradeTests for details. " +
                                     "When the issues are resolved, restart the Site tests..");
                        SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                        throw new InvalidOperationException("Issues discovered while checking Service State and Instance Registrations.");
                    }

                    if (envTests != null & envTests.Any())
                    {
                        TotalTestCount = envTests.Count;
                        EnvTestProgressModel envTestProgressModel = new EnvTestProgressModel {TestsAvailable = envTests.Count};
                        if (updateProgress != null)
                        {
                            updateProgress(envTestProgressModel);
                        }

                        using (PoshRuntime psHost = new PoshRuntime())
                        {
                            var cmdlets = "";
                            var newCmdlet = "$envTestTask = @(";

                            // Builds one variable per test and an array of those variables piped
                            // into Start-EnvTestTask. Example with ids A and B:
                            // $testDef0=New-EnvTestDiscoveryTargetDefinition -TestId
                            // A;$testDef1=New-EnvTestDiscoveryTargetDefinition -TestId B; then
                            // $envTestTask = @($testDef0,$testDef1 ) | Start-EnvTestTask
                            // -RunAsynchronously; $envTestTask. Test ids are inserted unquoted.
                            for (int i = 0; i < envTests.Count; i++)
                            {
                                cmdlets = cmdlets + @"$testDef" + i.ToString(CultureInfo.CurrentCulture) + @"=New-EnvTestDiscoveryTargetDefinition -TestId " + envTests[i].TestId + @";";
                                newCmdlet = newCmdlet + @"$testDef" + i.ToString(CultureInfo.CurrentCulture) + @",";
                            }

                            // This removes the trailing comma; at least one test exists in this
                            // branch, so there is always one to remove.
                            newCmdlet = newCmdlet.Substring(0, newCmdlet.Length - 1);
                            newCmdlet += @" ) | Start-EnvTestTask -RunAsynchronously; $envTestTask";

                            var psObjects = psHost.ExecuteScript(CreateEnvTestScript(cmdlets + ";" + newCmdlet));
                            var psMemberInfos = psObjects?.Select(x => x.Properties)?.ToList();

                            if (psMemberInfos != null && psMemberInfos.Count != 0)
                            {
                                // The task id is the TaskId property of the first returned object;
                                // if that property is missing, ToString on null throws and the
                                // outer catch logs and rethrows.
                                var taskId = psObjects.First().Properties.Where(x => x.Name == "TaskId").Select(i => i.Value).FirstOrDefault().ToString();
                                Log.TraceMsg($"Site test task {taskId} created");
                                var checkTest = false;
                                var testTask = new TestTask();
                                try
                                {
                                    // The task is polled with no delay between polls until it
                                    // reports Finished or Cancelled. Any exception ends the loop,
                                    // is logged and is rethrown.
                                    while (!checkTest)
                                    {
                                        testTask = CheckTaskAndUpdate(taskId, canceledCallback);
                                        if (testTask == null)
                                        {
                                            // Cancellation returns the still-empty dictionary,
                                            // discarding any partial results from earlier polls.
                                            return completeResults;
                                        }

                                        if (updateProgress != null)
                                        {
                                            // The progress counts come from the latest poll only,
                                            // so they can fall as well as rise when a result
                                            // moves, for example, from Pending to Failed.
                                            envTestProgressModel.TestsCompleted = testTask.CompletedTests.Value;
                                            envTestProgressModel.TestsSucceeded = testTask.TestResults.Select(i => i.ResultStatus).Count(x => x == TestResultStatus.Successful);
                                            envTestProgressModel.TestsFailed = testTask.TestResults.Select(i => i.ResultStatus).Count(x => x == TestResultStatus.Failed);
                                            envTestProgressModel.TestsNotRun = testTask.TestResults.Select(i => i.ResultStatus).Count(x => x == TestResultStatus.NotRun);
                                            envTestProgressModel.TestsWithWarnings = testTask.TestResults.Select(i => i.ResultStatus).Count(x => x == TestResultStatus.Warnings);
                                            updateProgress(envTestProgressModel);
                                        }

                                        if (testTask.Status == TaskStatusFinished || testTask.Status == TaskStatusCancelled)
                                        {
                                            checkTest = true;
                                        }
                                    }
                                }
                                catch(Exception e)
                                {
                                    Log.TraceException(e);
                                    throw;
                                }

                                // Results are grouped by matching TestId; a definition with no
                                // matching result gets an empty list instead of being left out.
                                foreach (var testDef in envTests)
                                {
                                    completeResults.Add(testDef, testTask.TestResults.Where(x => x.TestId == testDef.TestId).Select(y => y).ToList());
                                }
                            }
                        }
                        if (completeResults.Values.Any(r => r.Any(x => x.ResultStatus == TestResultStatus.Failed)))
                        {
                            Log.TraceErr("One or more Environment Test(s) failed.");
                        }
                        else
                        {
                            Log.TraceMsg("None of the Environment Tests failed. Site is in good health.");
                        }
                    }
                }
                else
                {
                    Log.TraceErr("Could not run environment tests because the service status is not OK.");
                }
            }
            catch (CmdletInvocationException cmEx)
            {
                if (cmEx.Message.Contains("None of the service instances retrieved from the configuration service match the requested client profile"))
                {
                    SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                    Log.TraceErr("Execution of Get-EnvTestDefinition cmdlet gave exception possibly due to Obrotro service instance registrations not in correct state");
                    Log.TraceErr(
                        "The Site tests require service instance registration states of Obrotro services to be in working condition. Issues were detected due to which tests were not executed.");
                    Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                }
                else if (cmEx.Message.Contains("Object reference not set to an instance of an object"))
                {
                    // PSGC is unable to find any registered ConfigEnvTest service running. This would be bcz separately installed VdaBase for Server instance 
                    // is left post uninstall of rest of the core components.There may be a left over of PSGC to find that service.
                    // And it throws at that time.
                    SiteUpgradeController.SetIgnoreReason("NoEnvTests");
                    Log.TraceErr("Execution of Get-EnvTestDefinition cmdlet gave exception and no results. ");
                    Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                }
                else
                {
                    Log.TraceMsg("CmdletInvocationException: Failed to run site tests.");
                }

                Log.TraceException(cmEx);
                throw;
            }
            catch (UnauthorizedAccessException uae)
            {
                Log.TraceMsg("UnauthorizedAccessException: Failed to run site tests because the user does not have enough privileges to run them.");
                Log.TraceException(uae);
                throw;
            }
            catch (Exception e)
            {
                Log.TraceErr(String.Format(CultureInfo.InvariantCulture, @"One or more tests failed to run due to an unknown exception: {0}, Source: {1}", e.Message, e.Source));
                Log.TraceException(e);
                throw;
            }
            // Reached after a completed or cancelled task, when no definitions came back, or when
            // the EnvTest service status was not OK; the last two cases give an empty dictionary.
            return completeResults;
        }
    }
}
