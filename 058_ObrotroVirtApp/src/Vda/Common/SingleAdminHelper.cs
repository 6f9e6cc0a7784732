/*
 * Runs App-V client cmdlets and handles the semicolon-separated "application start detail" strings
 * that record published App-V applications. RemovePackage and VirtualProcesses send PowerShell
 * text through the RunScript passed to the base class and log every outcome rather than throwing.
 * The static helpers build, split and search start detail strings by the token order in
 * ApplicationStartDetailsFormatPosition (id, source path, package GUID, version GUID, name). They
 * also report whether a package is still referenced, either by a start detail or by an isolation
 * group. The class holds no mutable state of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Obrotro.VirtApp.Studio.PowerShellManager;
using PowerShellManager = Obrotro.VirtApp.Studio.PowerShellManager;
using VirtualProcess = Obrotro.PZ.PowerShellManager.VirtualProcess;

namespace Obrotro.VirtApp.Vda.Common {
    public class SingleAdminHelper : PowerShellRunner {

        /// <summary>
        /// Separates the five tokens of an application start detail, for example
        /// "app1;\\srv\pkg.appv;pkgGuid;verGuid;Word". It also separates the fields inside the
        /// isolation group metadata part.
        /// </summary>
        public const char ApplicationStartDetailsPolicyElementSeparator = ';';

        /// <summary>
        /// Separates the parts of an isolation group policy string. Index 0 holds the metadata, and
        /// the application start details begin at index 1.
        /// </summary>
        public const char IsolationGroupPolicyElementSeparator = '|';


        /// <summary>
        /// Package folder used to copy MSI files on the server temporarily.
        /// </summary>
        public const string TempPackageFolderName = "ObrotroAppVPkgCache";

        /// <summary>
        /// Names of the machine-level environment variables that GetTempPath checks, in that order.
        /// </summary>
        public const string TempFolderNameTemp = "TEMP";

        public const string TempFolderShortName = "TMP";

        /// <summary>
        /// RunScript is the only dependency. It executes script text and reports pipeline errors
        /// through an out list.
        /// </summary>
        public SingleAdminHelper(RunScript runScript) : base(runScript) { }

        /// <summary>
        /// This method removes the package from the appv virtual file system.
        /// </summary>
        /// <param name="package"></param>
        /// <returns></returns>
        public bool RemovePackage(AppVApplication package) {
            // Starting with an empty list means the catch block still has a list to print if
            // Invoke throws before it sets the out value.
            var pipelineErrorsEncountered = new List<string>();
            // Both GUIDs are quoted, so only the exact package and version pair is removed, not
            // other versions of the same package.
            var powerShellScript = string.Format(CultureInfo.CurrentCulture, "Remove-AppvClientPackage -Packageid \"{0}\" -VersionId \"{1}\"", package.PackageGuid, package.VersionGuid);
            // This same context dictionary goes to the success, failure and exception log entries
            // so they can be correlated.
            var additionalDataAppVLogger = new Dictionary<string, object>{{"ApplicationName", package.ApplicationName}, {"PackageGuid", package.PackageGuid}, {"SourcePath", package.SourcePath}};
            try {
                RunScript.Invoke(powerShellScript, out pipelineErrorsEncountered);
                // Non-terminating pipeline errors do not throw, so they are checked here and
                // treated as a failed removal.
                if (pipelineErrorsEncountered.Any()) {
                    PowerShellManager.Logger.LogMessage(AsError(string.Format(CultureInfo.InvariantCulture, "Failed to remove package '{0}'", package.ApplicationName)), true, additionalDataAppVLogger, "RemovePackage");
                    PrintPipeLineErrors(pipelineErrorsEncountered, package);
                    return false;
                }
                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully removed package, '{0}' from app-v virtual file system ", package.ApplicationName), true, additionalDataAppVLogger, "RemovePackage");
            } catch (Exception ex) {
                // Exceptions are logged and turned into false, so callers only ever see the
                // boolean result.
                PowerShellManager.Logger.LogError(AsError(string.Format(CultureInfo.InvariantCulture, "Failed to remove package '{0}'", package.ApplicationName)), ex, null, additionalDataAppVLogger);
                PrintPipeLineErrors(pipelineErrorsEncountered, package);
                return false;
            }
            // Reached only when the invoke completes without pipeline errors. An exception or
            // pipeline errors yield false.
            return true;
        }
        /// <summary>
        /// Helper function used to print errors returned by pipeline when executing a powershell script.
        /// </summary>
        /// <param name="pipelineErrorsEncountered"></param>
        /// <param name="package"></param>
        private static void PrintPipeLineErrors(IEnumerable<string> pipelineErrorsEncountered, AppVApplication package) {
            // Logs one entry per error, each prefixed with the package name, so that errors from
            // several packages stay distinguishable.
            foreach (var error in pipelineErrorsEncountered) {
                PowerShellManager.Logger.LogError((AsError(string.Format(CultureInfo.InvariantCulture, "Error for package '{0}' - {1}", package.ApplicationName, error))),
                    method: "PrintPipeLineErrors");
            }
        }
        /// <summary>
        /// Helper method to check if process is running.
        /// </summary>
        /// <param name="processWithExtension"></param>
        /// <returns></returns>
        public static bool IsProcessRunning(string processWithExtension) {
            // Strips the extension because GetProcessesByName expects a bare name, so
            // "notepad.exe" searches for "notepad". It checks every process on the local machine,
            // not just the current session.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processWithExtension)).Length > 0;
        }
        /// <summary>
        /// Get all the optional metadata from the package.
        /// </summary>
        /// <param name="rawPackage"></param>
        /// <returns></returns>
        public static List<KeyValuePair<string, string>> GetAppVPackageOptionalMetadata(PSObject rawPackage) {
            // Each of the five properties must exist on the object with a non-null value,
            // otherwise the ToString call throws. All values are turned into strings, so booleans
            // appear as "True" or "False".
            return new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("Version", (rawPackage.Properties["Version"].Value).ToString()),
                new KeyValuePair<string, string>("IsPublishedToUser", (rawPackage.Properties["IsPublishedToUser"].Value).ToString()),
                new KeyValuePair<string, string>("UserPending", (rawPackage.Properties["UserPending"].Value).ToString()),
                new KeyValuePair<string, string>("InUse", (rawPackage.Properties["InUse"].Value).ToString()),
                new KeyValuePair<string, string>("InUseByCurrentUser", (rawPackage.Properties["InUseByCurrentUser"].Value).ToString())
            };
        }
        /// <summary>
        /// Metadata only. Second part is the application start details
        /// </summary>
        /// <param name="isoParts"></param>
        public static string[] GetIsolationGroupMetadata(string[] isoParts) {
            // Expects isoParts to be a policy string already split on '|'. Only element 0 is split
            // again, this time on ';', to get the metadata fields.
            return isoParts[(int)IsolationGroupPolicyFormatPosition.Metadata].Split(ApplicationStartDetailsPolicyElementSeparator);
        }
        /// <summary>
        /// This function determines if a string is a GUID (32 hex values with/without hyopens and with/without brackets)
        /// </summary>
        /// <param name="appGuid"></param>
        /// <returns></returns>
        public static bool IsGuid(string appGuid) {
            // Requires the hyphenated 8-4-4-4-12 hex layout. Each brace is optional on its own,
            // and the anchors reject any surrounding text.
            var regEx = new Regex("^(\\{){0,1}[0-9a-fA-F]{8}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{4}\\-[0-9a-fA-F]{12}(\\}){0,1}$", RegexOptions.Compiled);
            return regEx.IsMatch(appGuid);
        }
        /// <summary>
        /// Determines the application start details for the given appguid given in the isolationgroup
        /// </summary>
        /// <param name="applicationGuidInIsolationGroup"></param>
        public static string ExpandAppGuidToApplicationStartDetails(string applicationGuidInIsolationGroup) {
            // Reads every start detail string stored in the ApplicationStartDetails registry blob.
            var applicationStartDetails = PowershellHelper.GetRegistryBinaryObjectStrings(BlobType.ApplicationStartDetails).ToArray();
            string appStartDetails = null;
            foreach (var startDetail in applicationStartDetails) {
                // A quick case-insensitive prefix check finds a likely entry. The exact
                // first-token comparison is then done by GetSpecificApplicationStartDetails.
                if (string.IsNullOrEmpty(startDetail) || !startDetail.StartsWith(applicationGuidInIsolationGroup, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // The whole list is passed in, not just the matching entry. If the prefix matched
                // but no first token equals the GUID exactly, the result is an empty string. The
                // result is null only when no entry even starts with the GUID.
                appStartDetails = GetSpecificApplicationStartDetails(applicationGuidInIsolationGroup, applicationStartDetails);
                break;
            }
            return appStartDetails;
        }
        /// <summary>
        /// Determines the application start details for the given appguid from a list of application start details.
        /// </summary>
        /// <param name="applicationGuid"></param>
        /// <param name="applicationStartDetails"></param>
        /// <returns></returns>
        public static string GetSpecificApplicationStartDetails(string applicationGuid, IEnumerable<string> applicationStartDetails) {
            var appStartDetail = string.Empty;
            foreach (var startDetail in applicationStartDetails) {
                // For "g1;path;pg;vg;name", token 0 is "g1". It is compared case-insensitively
                // with applicationGuid, and the first full string that matches wins.
                var startDetailParts = startDetail.Split(ApplicationStartDetailsPolicyElementSeparator);
                if (!string.Equals(applicationGuid, startDetailParts[(int) ApplicationStartDetailsFormatPosition.ApplicationGuid],
                    StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                appStartDetail = startDetail;
                break;
            }
            // An empty string, not null, means that no entry matched.
            return appStartDetail;
        }

        /// <summary>
        /// Returns a string with the error specified in it
        /// </summary>
        /// <param name="message">message to be included when an error string is to be formed</param>
        public static string AsError(string message) {
            // For example, "disk full" becomes "**ERROR: disk full".
            return string.Format(CultureInfo.InvariantCulture, "**ERROR: {0}", message);
        }
        /// <summary>
        /// Returns the environment variable corresponding to the
        /// temp folder.
        /// </summary>
        public static string GetTempPath
        {
            get
            {
                string tempPath;
                // Reads only machine-scope variables, so a per-user TEMP override is ignored here.
                var vars = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
                if (vars.Contains(TempFolderNameTemp))
                {
                    tempPath = (vars[TempFolderNameTemp] as string);
                }
                else if (vars.Contains(TempFolderShortName))
                {
                    tempPath = (vars[TempFolderShortName] as string);
                }
                else
                {
                    // When neither machine variable exists, this falls back to the process's own
                    // temp path.
                    tempPath = Path.GetTempPath();
                }

                return tempPath;
            }
        }

        /// <summary>
        /// Helper function that makes application start detail.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="sourcePath"></param>
        /// <param name="packageGuid"></param>
        /// <param name="versionGuid"></param>
        /// <param name="applicationName"></param>
        /// <returns></returns>
        public static string MakeApplicationStartDetail(string applicationId, string sourcePath, string packageGuid, string versionGuid, string applicationName) {
            // The token order must match ApplicationStartDetailsFormatPosition, because the
            // MakeAppVApplication overloads read the tokens back by those positions.
            return String.Join(ApplicationStartDetailsPolicyElementSeparator.ToString(),
                applicationId,
                sourcePath,
                packageGuid,
                versionGuid,
                applicationName);
        }
        /// <summary>
        /// Creates an AppVApplication model object from an application start details string.
        /// </summary>
        /// <param name="applicationStartDetailValue"></param>
        /// <returns></returns>
        public static AppVApplication MakeAppVApplication(string applicationStartDetailValue) {
            // The string must split into at least five tokens, otherwise the position indexing
            // below throws. The applicationName value comes from the token at the ApplicationId
            // position, which is the last one.
            var asdParts = applicationStartDetailValue.Split(ApplicationStartDetailsPolicyElementSeparator);
            var sourcePath = asdParts[(int) ApplicationStartDetailsFormatPosition.SourcePath];
            var packageGuid = asdParts[(int) ApplicationStartDetailsFormatPosition.PackageGuid];
            var versionGuid = asdParts[(int) ApplicationStartDetailsFormatPosition.VersionGuid];
            var applicationName = asdParts[(int) ApplicationStartDetailsFormatPosition.ApplicationId];
            // Re-joining the split parts gives back the input string, which is stored as the
            // application's start detail.
            return new AppVApplication(packageGuid, versionGuid, applicationName, sourcePath) {ApplicationStartDetail = String.Join(ApplicationStartDetailsPolicyElementSeparator.ToString(), asdParts)};
        }
        /// <summary>
        /// Creates an AppVApplication model object from a startdetail tokens.
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static AppVApplication MakeAppVApplication(string[] values) {
            // Exactly five tokens are required. The error is logged before it is thrown, so the
            // failure shows up even if a caller swallows the exception.
            if (values.Length != 5) {
                var argEx = new ArgumentException("Invalid format of values when creating appvapplication model object", nameof(values));
                PowerShellManager.Logger.LogError(argEx.Message, argEx, "MakeAppVApplication");
                throw argEx;
            }

            var sourcePath = values[(int)ApplicationStartDetailsFormatPosition.SourcePath];
            var packageGuid = values[(int)ApplicationStartDetailsFormatPosition.PackageGuid];
            var versionGuid = values[(int)ApplicationStartDetailsFormatPosition.VersionGuid];
            var applicationId = values[(int) ApplicationStartDetailsFormatPosition.ApplicationId];

            // Token 0 (the application GUID/ID) is not passed to the constructor. It survives only
            // inside the re-joined ApplicationStartDetail.
            return new AppVApplication(packageGuid, versionGuid, applicationId, sourcePath) { ApplicationStartDetail = string.Join(ApplicationStartDetailsPolicyElementSeparator.ToString(), values) };
        }
        /// <summary>
        /// Helper function to indicate whether an application is used by xenapp/xd (due to being in an isolation group or an application start details entry)
        /// </summary>
        /// <param name="applicationStartDetails"></param>
        /// <param name="package"></param>
        /// <param name="existingIsolationGroups"></param>
        /// <returns></returns>
        public static bool IsPackageBeingUsedByXD(Collection<string> applicationStartDetails, AppVApplication package, Collection<IsolationGroup> existingIsolationGroups) {
            var hasApplicationStartDetails = applicationStartDetails.Any();
            var packageInApplicationStartDetails = false;
            // The isolation group check always runs, even when no start details exist.
            var packageInIsolationGroups = IsolationGroupHelper.IsApplicationInIsolationGroups(package.PackageGuid, package.VersionGuid, existingIsolationGroups.ToList());
            //check application start details
            if (hasApplicationStartDetails) {
                // A start detail matches only when both the package GUID and the version GUID
                // equal the package's values, ignoring case. Each entry is parsed with the string
                // overload of MakeAppVApplication, so an entry with fewer than five tokens throws
                // here.
                packageInApplicationStartDetails = applicationStartDetails.FirstOrDefault(asd => {
                    var existingIso = MakeAppVApplication(asd);
                    return existingIso.PackageGuid.Equals(package.PackageGuid, StringComparison.CurrentCultureIgnoreCase) && existingIso.VersionGuid.Equals(package.VersionGuid, StringComparison.CurrentCultureIgnoreCase);
                }) != null;
            }
            // The package counts as in use if either source references it.
            return packageInApplicationStartDetails | packageInIsolationGroups;
        }
        /// <summary>
        /// Gets all the current virtual processes associated with the current user.
        /// </summary>
        public Collection<VirtualProcess> VirtualProcesses
        {
            get
            {
                PowerShellManager.Logger.LogEntry();
                var virtualProcesses = new Collection<VirtualProcess>();
                try
                {
                    List<string> pipelineErrorsEncountered;
                    // The select flattens each process's appvpackagedata into the returned
                    // objects, so the properties read below come from that nested data.
                    var results = RunScript.Invoke("Get-AppvVirtualProcess | select -expandproperty appvpackagedata", out pipelineErrorsEncountered);
                    // Pipeline errors are only logged. Any results that came back are still turned
                    // into VirtualProcess objects.
                    if (pipelineErrorsEncountered.Any())
                    {
                        PowerShellManager.Logger.LogMessage(AsError(string.Format(CultureInfo.InvariantCulture, "The following errors were encountered whilst calling {0}", "Get-AppvVirtualProcess | select -expandproperty appvpackagedata")), "VirtualProcesses");
                        foreach (var pipelineError in pipelineErrorsEncountered)
                        {
                            PowerShellManager.Logger.LogMessage(AsError(pipelineError), "VirtualProcesses");
                        }
                    }

                    foreach (var virtualProc in results)
                    {
                        var vp = new VirtualProcess();

                        // Property names are matched by substring, so any property whose name
                        // contains "ProcessId" makes this branch run. The value itself is then
                        // read through the exact name.
                        if (virtualProc.Properties.Any(p => p.Name.Contains("ProcessId")))
                        {
                            int intProcId;
                            var strProcId = virtualProc.Properties["ProcessId"].Value.ToString();
                            if (int.TryParse(strProcId, out intProcId))
                            {
                                vp.ProcessId = intProcId;
                            }
                            else
                            {
                                PowerShellManager.Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Unable to convert processId to int from string('{0}')", strProcId),
                                    "VirtualProcesses");
                                // A process id that does not parse is stored as null instead of
                                // dropping the process.
                                vp.ProcessId = null;
                            }
                        }

                        if (virtualProc.Properties.Any(p => p.Name.Contains("PackageName"))) vp.PackageName = virtualProc.Properties["PackageName"].Value.ToString();
                        if (virtualProc.Properties.Any(p => p.Name.Contains("ProcessName"))) vp.ProcessName = virtualProc.Properties["ProcessName"].Value.ToString();
                        if (virtualProc.Properties.Any(p => p.Name.Contains("UserSid"))) vp.UserSid = virtualProc.Properties["UserSid"].Value.ToString();
                        // Guid parsing throws on malformed text, and so does ToString on a null
                        // value. Either exception goes to the catch below, and the processes added
                        // before it are still returned.
                        if (virtualProc.Properties.Any(p => p.Name.Contains("PackageVersionId"))) vp.PackageVersionId = new Guid(virtualProc.Properties["PackageVersionId"].Value.ToString());
                        if (virtualProc.Properties.Any(p => p.Name.Contains("PackageId"))) vp.PackageId = new Guid(virtualProc.Properties["PackageId"].Value.ToString());

                        virtualProcesses.Add(vp);
                    }
                }
                catch (Exception ex)
                {
                    // Enumeration errors are logged and not rethrown, so callers get either a
                    // partial or an empty collection.
                    PowerShellManager.Logger.LogError("Unable to enumerate virtual processes", ex, "VirtualProcesses");
                }
                finally
                {
                    // LogExit runs in the finally block, so it always pairs with the LogEntry
                    // above, whatever path the getter takes.
                    PowerShellManager.Logger.LogExit();
                }

                return virtualProcesses;
            }
        }
    }
}
