/*
 * Reads, reconciles and rewrites App-V client connection groups (isolation groups) on the local
 * machine. It does this by running App-V PowerShell cmdlets through the inherited RunScript and by
 * reading isolation group definitions stored as '|'-separated strings in the registry.
 * GetExistingConnectionGroupsOnMachine lists the prefixed connection groups, attaches each group's
 * packages from cmdlet output, then merges policy strings and start details from the registry
 * copy. SyncIsolationGroup compares one desired group with those found, removes stale versions,
 * writes a temporary connection group XML with a computed priority and adds it, appending the
 * created group to the caller's list. The Disable and Remove redundant methods act on VDA groups
 * whose names are missing from a registry list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Text;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Shares the RunScript instance with the PowerShellRunner base. Every instance method below
    /// issues its cmdlets through it, directly or through another method, while none of the static
    /// members use RunScript.
    /// </summary>
    public class IsolationGroupHelper : PowerShellRunner
    {
        private const string ConnectionGroupXmlFilename = "ConnectionGroup.xml";
        /// <summary>
        /// Used as an exact count, not an upper bound: IsIsolationGroupMetadataFormatCorrect
        /// accepts a metadata array only when its length equals this value, so arrays of 2 or 4
        /// entries are both rejected.
        /// </summary>
        public const int SupportedMaxMetadataCount = 3;

        /// <summary> Constructor for this class. </summary>
        /// <param name="runScript"> Instance of the powershell runscript. Required for running powershell commands through the class. </param>
        public IsolationGroupHelper(RunScript runScript)
            : base(runScript)
        {
            RunScript = runScript;
        }

        /// <summary> Queries the VDA for the existing connection groups using powershell cmdlets and returns it in a list </summary>
        /// <returns>List of existing Isolation Groups on the VDA</returns>
        public List<IsolationGroup> GetExistingConnectionGroupsOnMachine()
        {
            Logger.LogEntry("GetExistingConnectionGroupsOnMachine");
            try
            {
                var existingConnectionGroups = new List<IsolationGroup>();
                Collection<PSObject> existingConnectionGroupResults;
                try
                {
                    List<string> pipelineError;
                    // The Like filter with a trailing * keeps only groups whose Name starts with
                    // IsolationGroup.Prefix, so connection groups with other names are left out of
                    // the returned list.
                    string cmd = string.Format(CultureInfo.InvariantCulture, "Get-AppvClientConnectionGroup -all | where Name -Like \"{0}*\"", IsolationGroup.Prefix);
                    // Pipeline errors are collected but not inspected here; only the number of
                    // returned objects decides what follows.
                    existingConnectionGroupResults = RunScript.Invoke(cmd, out pipelineError);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Could not get existing connection groups - powershell failure", ex);
                    // The exception is rethrown after logging so the caller sees the PowerShell
                    // failure; the finally block still logs the exit.
                    throw;
                }
                if (existingConnectionGroupResults.Count > 0)
                {
                    // Each cmdlet result becomes an IsolationGroup built from its Name property
                    // only, with its other properties kept as OptionalMetadata, which
                    // GetMaxConnectionGroupPriority later reads for Priority.
                    existingConnectionGroups = existingConnectionGroupResults.Select(connectionGroup => new IsolationGroup(null, connectionGroup.Properties["Name"].Value.ToString()) { OptionalMetadata = GetConnectionGroupOptionalMetaData(connectionGroup) }).ToList();
                }
                else
                {
                    Logger.LogMessage("No Connection groups found on the VDA", "GetExistingConnectionGroupsOnMachine");
                }

                // Packages must be attached before the registry merge, because
                // AttachPoliciesFromRegistry copies start details onto packages it finds in each
                // group's Packages list; with an empty list every registry package would be logged
                // as missing.
                AttatchExistingIsolationGroupPackages(existingConnectionGroups);

                //Now fetch the policies from registry
                AttachPoliciesFromRegistry(existingConnectionGroups);

                existingConnectionGroups.ForEach(o =>
                                                  {
                                                      Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                                                          "Found Name={0}, GroupId={1}, VersionId={2}, packageCount={3}", o.Name, o.GroupId, o.VersionId, o.Packages.Count),
                                                          "GetExistingConnectionGroupsOnMachine");
                                                  });

                return existingConnectionGroups;
            }
            finally 
            {
                Logger.LogExit("GetExistingConnectionGroupsOnMachine");
            }
        }

        /// <summary>
        /// Merges registry data into groups read from the VDA. For each group without a policy
        /// string it finds the registry group of the same name and copies its RawPolicyString, then
        /// copies each registry package's ApplicationStartDetail onto the equal package in the VDA
        /// group. The registry is read once per call, before the loop.
        /// </summary>
        public static void AttachPoliciesFromRegistry(IEnumerable<IsolationGroup> to)
        {
            Logger.LogEntry("AttachPoliciesFromRegistry");
            try
            {

                var isoGroupsFromRegistry = GetIsolationGroupsFromRegistry();

                foreach (var existingIsolationGroup in to)
                {
                    // A group that already carries a policy string is only checked for the
                    // three-part metadata format and is left unchanged; nothing from the registry
                    // overwrites it.
                    if (!String.IsNullOrEmpty(existingIsolationGroup.RawPolicyString))
                    {
                        var correctFormat = SingleAdminHelper.GetIsolationGroupMetadata(existingIsolationGroup.RawPolicyString.Split('|'));
                        if (!IsIsolationGroupMetadataFormatCorrect(correctFormat))
                        {
                            Logger.LogError(SingleAdminHelper.AsError(String.Format(CultureInfo.InvariantCulture, "Incorrect meta data found for isoaltion group, '{0}' in registry!", existingIsolationGroup.Name)));
                        }
                        continue;
                    }

                    // Names are compared ordinally and case-sensitively. SingleOrDefault throws
                    // InvalidOperationException if two registry groups share a name, which aborts
                    // the whole merge.
                    var registeredIsolationGroup = isoGroupsFromRegistry.SingleOrDefault(reg => reg.Name.Equals(existingIsolationGroup.Name, StringComparison.Ordinal));

                    if (registeredIsolationGroup == null)
                    {
                        //Log a message, we will not be altering this connection group.
                        Logger.LogMessage(String.Format(CultureInfo.InvariantCulture, "Could not find existing VDA isolation group details, '{0}' in registry!", existingIsolationGroup.Name));
                        // The group keeps its empty policy string and its packages get no start
                        // details.
                        continue;
                    }

                    existingIsolationGroup.RawPolicyString = registeredIsolationGroup.RawPolicyString;

                    if (String.IsNullOrEmpty(existingIsolationGroup.RawPolicyString))
                    {
                        Logger.LogError(String.Format(CultureInfo.InvariantCulture, "Could not find policy details about VDA isolation group '{0}' in he registry!", existingIsolationGroup.Name));
                    }

                    foreach (var package in registeredIsolationGroup.Packages)
                    {
                        // Packages are matched with AppVApplication.Equals, and SingleOrDefault
                        // throws if the VDA group holds two equal packages. A registry package
                        // absent from the VDA group is logged and skipped, so only packages
                        // present on both sides receive start details.
                        var existingPackage = existingIsolationGroup.Packages.SingleOrDefault(p => p.Equals(package));

                        if (existingPackage == null)
                        {
                            //Log an error, we didn't actually find the corresponding package on the VDA isolation group!
                            Logger.LogError(String.Format(CultureInfo.InvariantCulture, "Could not find package details from registry for package, '{0}' on VDA isolation group '{1}' in he registry. Possibly is new and still needs to be added to connection group", package.ApplicationName, existingIsolationGroup.Name));
                            continue;
                        }

                        existingPackage.ApplicationStartDetail = package.ApplicationStartDetail;

                        if (String.IsNullOrEmpty(existingPackage.ApplicationStartDetail))
                        {
                            Logger.LogError(String.Format(CultureInfo.InvariantCulture, "Could not find package policy details from registry  for package, '{0}' on VDA isolation group '{1}' in he registry!", package.ApplicationName, existingIsolationGroup.Name));
                        }
                    }
                }
            }
            finally 
            {
                Logger.LogExit("AttachPoliciesFromRegistry");
            }
        }

        /// <summary>
        /// Runs one GetPackages() query per group, keyed by the group's quoted VdaName, and adds
        /// each returned package with its PackageId, VersionId, Name, Path and optional metadata. A
        /// PowerShell exception is logged and rethrown, which stops processing of the remaining
        /// groups.
        /// </summary>
        private void AttatchExistingIsolationGroupPackages(IEnumerable<IsolationGroup> existingIsolationGroups)
        {
            Logger.LogEntry("AttatchExistingIsolationGroupPackages");
            try
            {

                foreach (var isolationGroup in existingIsolationGroups)
                {
                    var getGroupPackageCmd = string.Format(CultureInfo.InvariantCulture, "(Get-AppvClientConnectionGroup -all -Name {0}).GetPackages()", ToPowerShellLiteral(isolationGroup.VdaName));
                    Collection<PSObject> getGroupPackageResults;
                    try
                    {
                        List<string> pipelineError;
                        getGroupPackageResults = RunScript.Invoke(getGroupPackageCmd, out pipelineError);
                    }
                    catch (Exception)
                    {
                        Logger.LogError(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "Could not get the connection group packages.({0})", isolationGroup.VdaName)));
                        throw;
                    }
                    // An empty result only logs and moves on, leaving that group with no packages
                    // added.
                    if (getGroupPackageResults.Count <= 0)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No connection group packages found.({0})", isolationGroup.VdaName));
                        continue;
                    }
                    foreach (var psObject in getGroupPackageResults)
                    {
                        var packageId = psObject.Properties["PackageId"].Value.ToString();
                        var versionId = psObject.Properties["VersionId"].Value.ToString();
                        var path = psObject.Properties["Path"].Value.ToString();
                        var name = psObject.Properties["Name"].Value.ToString();

                        isolationGroup.AddPackage(new AppVApplication(packageId, versionId, name, path) { OptionalMetadata = SingleAdminHelper.GetAppVPackageOptionalMetadata(psObject) });
                    }
                }
            }
            finally
            {
                Logger.LogExit("AttatchExistingIsolationGroupPackages");
            }
        }

        /// <summary>
        /// Copies a fixed set of 11 connection group properties into key/value pairs as strings, in
        /// the order of the keys array. A property whose getter throws GetValueInvocationException
        /// is logged and left out, so the list can be shorter than the key set.
        /// </summary>
        private static List<KeyValuePair<string, string>> GetConnectionGroupOptionalMetaData(PSObject connectionGroup)
        {
            var metadata = new List<KeyValuePair<string, string>>();
            var keys = new[] { "InUse", "Priority", "GroupId", "VersionId", "Name", "IsEnabledToUser", "UserPending", "IsEnabledGlobally", "GlobalPending", "InUseByCurrentUser", "PercentLoaded" };
            foreach (string key in keys)
            {
                try
                {
                    metadata.Add(new KeyValuePair<string, string>(key, connectionGroup.Properties[key].Value.ToString()));
                }
                catch (GetValueInvocationException gve)
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Error while trying to retrieve optional isolation group meta data: {0}", gve.Message), true, "GetConnectionGroupOptionalMetaData");
                }
            }

            return metadata;
        }

        /// <summary>Removes the connection group from the VDA.</summary>
        /// <param name="isolationGroup">IsolationGroup to be removed from the VDA</param>
        /// <returns>Boolean value to indicate success or failure</returns>
        private bool TryRemoveConnectionGroup(IsolationGroup isolationGroup) 
        {
            // The cmdlet call never throws out of this method: both pipeline errors and exceptions
            // become a false return after logging. RemoveIsolationGroups ignores the result, while
            // RemoveRedundantIsolationGroupsOnVda uses it to decide whether to drop the group from
            // its list.
            Logger.LogEntry("TryRemoveConnectionGroup");
            // GroupId and VersionId are quoted, so a null value becomes an empty literal ''
            // instead of a missing argument.
            string removeCommand = string.Format(CultureInfo.InvariantCulture, "Remove-AppvClientConnectionGroup -GroupId {0} -VersionId {1}", ToPowerShellLiteral(isolationGroup.GroupId), ToPowerShellLiteral(isolationGroup.VersionId));
            try
            {
                var pipelineError = new List<string>();
                RunScript.Invoke(removeCommand, out pipelineError);

                // Any non-empty error list counts as failure, whatever else the cmdlet did.
                if (pipelineError.Any())
                {
                    foreach (var errMsg in pipelineError)
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "Pipline error encountered: '{0}'", errMsg)));
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not remove connection group ({0})", isolationGroup.VdaName), true);
                    return false;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully removed connection group '{0}'", isolationGroup.Name));
                return true;
            }
            catch (Exception)
            {
                var details = new Dictionary<string, object>
                {
                    {"IsolationGroupName", isolationGroup.Name},
                    {"IsolationGroupVdaName", isolationGroup.VdaName},
                    {"GroupId", isolationGroup.GroupId}
                };

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not remove connection group '{0}'", isolationGroup.VdaName), true, details);
                return false;
            }
            finally
            {
                Logger.LogExit("TryRemoveConnectionGroup");
            }
        }

        /// <summary>
        /// Same pattern as TryRemoveConnectionGroup with the Disable cmdlet: pipeline errors or an
        /// exception give false, and only a run with no pipeline errors gives true. Unlike the
        /// other methods, it has no entry or exit logging.
        /// </summary>
        public bool TryDisableConnectionGroup(IsolationGroup isolationGroup) 
        {
            string disableCommand = string.Format(CultureInfo.InvariantCulture, "Disable-AppvClientConnectionGroup -GroupId {0} -VersionId {1}", ToPowerShellLiteral(isolationGroup.GroupId), ToPowerShellLiteral(isolationGroup.VersionId));
            try
            {
                var pipelineError = new List<string>();
                this.RunScript.Invoke(disableCommand, out pipelineError);

                if (pipelineError.Any())
                {
                    foreach (var errMsg in pipelineError)
                    {
                        Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "Pipline error encountered: '{0}'", errMsg)));
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not disable connection group ({0})", isolationGroup.VdaName), true);
                    return false;
                }
            }
            catch (Exception)
            {
                Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "Could not disable connection group '{0}'", isolationGroup.VdaName)));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds IsolationGroup objects from the registry blob strings of type IsolationGroup.
        /// Each string is split on '|', and the group is constructed from the whole string. The
        /// metadata derived from the parts must have exactly three entries, and every part after
        /// the first becomes an AppVApplication added to the group. Empty strings and malformed
        /// groups are skipped instead of failing the call.
        /// </summary>
        public static List<IsolationGroup> GetIsolationGroupsFromRegistry()
        {
            var registeredIsolationGroups = new List<IsolationGroup>();
            var isolationGroupStartDetails = PowershellHelper.GetRegistryBinaryObjectStrings(BlobType.IsolationGroup);

            foreach (string isolationGroupstartDetail in isolationGroupStartDetails)
            {
                if (string.IsNullOrEmpty(isolationGroupstartDetail))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The IsolationGroupStartDetails are empty"));
                    continue;
                }

                var isoRegistryParts = isolationGroupstartDetail.Split('|');
                var isoFullMetadata = SingleAdminHelper.GetIsolationGroupMetadata(isoRegistryParts);
                var isolationGroup = new IsolationGroup(isolationGroupstartDetail);

                if (!IsIsolationGroupMetadataFormatCorrect(isoFullMetadata))
                {
                    Logger.LogError(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "IsolationGroup details are malformed ({0}). Ignoring.", isolationGroupstartDetail)));
                    continue;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Isolation group in registry: Name={0}, Id={1}, packageCount={2}", isolationGroup.Name, isolationGroup.GroupId, isolationGroup.Packages.Count));

                // Index 0 is skipped and each later part is one application entry; for example, a
                // string split into parts [A, B, C] yields at most two packages, from B and C.
                for (int i = 1; i < isoRegistryParts.Length; i++)
                {
                    string applicationStartDetail = isoRegistryParts[i];
                    string appGuid = applicationStartDetail.Split(';')[0];
                    // A part with no ';' that is a GUID is a bare application reference and is
                    // replaced by its expanded start detail string; a part containing ';' is used
                    // as it is.
                    if (applicationStartDetail.Split(';').Length == 1 && SingleAdminHelper.IsGuid(appGuid))
                    {
                        // This is an App GUID
                        applicationStartDetail = SingleAdminHelper.ExpandAppGuidToApplicationStartDetails(appGuid);
                    }

                    // Covers an expansion that found nothing (null) and parts of zero or one
                    // character. Such entries are skipped, and the group is still added without
                    // them.
                    if (applicationStartDetail == null || applicationStartDetail.Length <= 1)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "**Could not find ASD for guid: {0}", appGuid));
                        continue;
                    }

                    // MakeAppVApplication receives the ';'-separated fields, and the full entry is
                    // kept as ApplicationStartDetail so AttachPoliciesFromRegistry can later copy
                    // it onto the matching VDA package.
                    var appVApplication = SingleAdminHelper.MakeAppVApplication(applicationStartDetail.Split(';'));
                    appVApplication.ApplicationStartDetail = applicationStartDetail;
                    isolationGroup.AddPackage(appVApplication);

                    var details = new Dictionary<string, object>
                                      {
                                          { "ApplicationName", appVApplication.ApplicationName },
                                          { "PackageGuid", appVApplication.PackageGuid },
                                          { "VersionGuid", appVApplication.VersionGuid },
                                          { "SourcePath", appVApplication.SourcePath },
                                      };

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "{0}: The ApplicationStartDetails in group are: Name={1}, PackageId={2}, Versionid={3}, SourcePath={4}", isolationGroup.Name, appVApplication.ApplicationName, appVApplication.PackageGuid, appVApplication.VersionGuid, appVApplication.SourcePath), true, details);
                }

                registeredIsolationGroups.Add(isolationGroup);
            }

            return registeredIsolationGroups;
        }

        private static bool IsIsolationGroupMetadataFormatCorrect(string[] isoFullMetadata)
        {
            return isoFullMetadata.Length == SupportedMaxMetadataCount;
        }

        /// <summary>
        /// Brings the VDA in line with one desired group. Existing groups with the same VdaName
        /// (ignoring case) are compared with it and redundant versions are removed. When no match
        /// exists or the packages differ, and the desired group has at least two packages, a new
        /// connection group is added; on success it is appended to existingConnectionGroups with
        /// the ids the VDA returned.
        /// </summary>
        public void SyncIsolationGroup(IsolationGroup newIsolationGroup, AppVApplication primaryAppVApplication, ref List<IsolationGroup> existingConnectionGroups)
        {
            Logger.LogEntry("SyncIsolationGroup");
            try
            {
                var matchingConnectionGroups = existingConnectionGroups.Where(ig => newIsolationGroup.VdaName.Equals(ig.VdaName, StringComparison.OrdinalIgnoreCase)).ToList();
                if (matchingConnectionGroups.Any())
                {
                    // Check if latest package we fetched is not same as the one we have. If so update.
                    var highestVersion = matchingConnectionGroups.Aggregate((curMax, x) => new Guid(x.VersionId).CompareTo(new Guid(curMax.VersionId)) > 0 ? x : curMax);

                    // SequenceEqual is order-sensitive and uses AppVApplication.Equals, so the
                    // same packages listed in a different order count as a change and lead to
                    // recreation.
                    if (newIsolationGroup.Packages.SequenceEqual(highestVersion.Packages))
                    {
                        // When contents match, only the extra versions are removed and the highest
                        // one stays; with a single match the removal list is empty.
                        var isolationGroupsToRemove = matchingConnectionGroups.Where(o => o != highestVersion).ToList();
                        RemoveIsolationGroups(isolationGroupsToRemove);
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "No need to update connection group - ({0}).", PrintIsolationGroupDebugInfo(newIsolationGroup)));
                        return;
                    }

                    // When contents differ, every matching group, highestVersion included, is
                    // removed before the replacement is built.
                    RemoveIsolationGroups(matchingConnectionGroups);

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Highest existing connection group on VDA which will be superceded = '{0}'", PrintIsolationGroupDebugInfo(highestVersion)));
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "New connection group to be created on VDA as its packages differ = '{0}'", PrintIsolationGroupDebugInfo(newIsolationGroup)));
                }

                // This check runs after the removals above, so a desired group of zero or one
                // package ends with its previous connection groups removed and none added.
                if (newIsolationGroup.Packages.Count() < 2)
                {
                    Logger.LogMessage("New Connection group is not being created on the VDA because it contains only 1 package.");
                    return;
                }

                //Existing connection groups that share a package with the new one get a higher priority than the new group.
                var isolationGroupsUsingCommonPackage = existingConnectionGroups.Where(ecg => ecg.Packages.Any(p => newIsolationGroup.Packages.Contains(p))).ToList();

                // Priority 0 is used when no existing group shares a package. For example, sharing
                // groups with Priority 0 and 2 make GetMaxConnectionGroupPriority return 2, so the
                // new group gets 3.
                int groupPriority = 0;

                if (isolationGroupsUsingCommonPackage.Any())
                {
                    groupPriority = GetMaxConnectionGroupPriority(isolationGroupsUsingCommonPackage) + 1;
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found existing connection groups with package {0} ({1}) in it. Lowering new connection group ({2}) priority", primaryAppVApplication.PackageGuid, primaryAppVApplication.ApplicationName, newIsolationGroup.VdaName));
                }

                // The XML carries the desired group's GroupId and a fresh VersionId; the cmdlet
                // reads it from the temporary path, which is passed as a quoted literal.
                var xmlPath = CreateConnectionGroupXml(newIsolationGroup, groupPriority);
                string command = string.Format(CultureInfo.InvariantCulture, "Add-AppvClientConnectionGroup -Path {0}", ToPowerShellLiteral(xmlPath));
                // CreateConnectionGroup writes the created GroupId, VersionId and metadata back
                // into newIsolationGroup, so the list receives the VDA's values. When it returns
                // false, nothing is added.
                if (CreateConnectionGroup(command, ref newIsolationGroup))
                {
                    existingConnectionGroups.Add(newIsolationGroup);
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Updated connection group count to {0}", existingConnectionGroups.Count));
                    File.Delete(xmlPath);
                }
            }
            finally
            {
                Logger.LogExit("SyncIsolationGroup");
            }
        }

        /// <summary>
        /// Formats a group and its packages into one log line; the doubled braces in the format
        /// strings produce literal braces.
        /// </summary>
        private static string PrintIsolationGroupDebugInfo(IsolationGroup isolationGroup)
        {
            var packageInfo = new List<string>();
            isolationGroup.Packages.ForEach(application => packageInfo.Add(string.Format(
                CultureInfo.InvariantCulture,
                "{{ApplicationName='{0}', PackageGuid= '{1}', VersionGuid='{2}', SourcePath='{3}'}},",
                application.ApplicationName, application.PackageGuid, application.VersionGuid, application.SourcePath)));

            return string.Format(CultureInfo.InvariantCulture, "Isolation Group {{Name='{0}', VdaName='{1}', GroupId='{2}', VersionId='{3}', Packages='{4}'}}", isolationGroup.Name, isolationGroup.VdaName, isolationGroup.GroupId, isolationGroup.VersionId, string.Join(",", packageInfo.ToArray()));
        }

        /// <summary>
        /// Calls TryRemoveConnectionGroup for each group and ignores its result, so one failed
        /// removal does not stop the rest, and the input list is not changed.
        /// </summary>
        private void RemoveIsolationGroups(List<IsolationGroup> isolationGroups)
        {
            Logger.LogEntry("RemoveIsolationGroups");
            try
            {
                foreach (var iso in isolationGroups)
                {
                    TryRemoveConnectionGroup(iso);
                }
            }
            finally
            {
                Logger.LogExit("RemoveIsolationGroups");
            }
        }

        /// <summary>
        /// Returns the largest Priority value found in the groups' metadata, starting from 0. A
        /// group with no metadata, no Priority entry or a non-integer value is skipped, which is
        /// the same as counting it as 0; for example, priorities "1", "x" and a group without
        /// metadata give 1.
        /// </summary>
        private static int GetMaxConnectionGroupPriority(IEnumerable<IsolationGroup> existsInOtherConnectionGroups)
        {
            Logger.LogEntry("GetMaxConnectionGroupPriority");
            try
            {

                var groupPriority = 0;

                foreach (var group in existsInOtherConnectionGroups)
                {
                    if (group.OptionalMetadata == null)
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not determine priority for the connection group '{0}' because it has no meta data associated with it. Assumming it has the highest priority({1})", group.VdaName, 0));
                        continue;
                    }

                    // SingleOrDefault throws if a group has two Priority keys. When none exists,
                    // the default pair has a null Value, which TryParse rejects.
                    var priorityEntry = group.OptionalMetadata.SingleOrDefault(meta => meta.Key.Equals("Priority"));


                    int priority;
                    if (!Int32.TryParse(priorityEntry.Value, out priority))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Could not determine priority for the connection group '{0}' because could not represent its priority as an integer. Assumming it has the highest priority({1})", group.VdaName, 0));
                        continue;
                    }

                    if (priority > groupPriority) 
                    {
                        groupPriority = priority;
                    }
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Determined new connection group priority is {0}", groupPriority));
                return groupPriority;
            }
            finally 
            {
                Logger.LogExit("GetMaxConnectionGroupPriority");
            }
        }

        /// <summary>
        /// Success is judged only by whether the cmdlet returned an object, and the pipeline error
        /// list is not read. Exceptions from Invoke propagate to the caller, unlike in the disable
        /// and remove methods.
        /// </summary>
        public bool TryEnableConnectionGroup(string groupId, string versionId)
        {
            string command = string.Format(CultureInfo.CurrentCulture, "Enable-AppvClientConnectionGroup -GroupId {0} -VersionId {1}", ToPowerShellLiteral(groupId), ToPowerShellLiteral(versionId));
            var connectionGroups = this.RunScript.Invoke(command, out var pipelineError);

            if (connectionGroups.Count > 0)
            {
                // The first returned object's Name is used only for the log message.
                var name = connectionGroups[0].Properties["Name"].Value.ToString();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Connection Group, '{0}' was successfully enabled (GroupId='{1}' VersionId='{2}')", name, groupId, versionId));
                return true;
            }

            var details = new Dictionary<string, object>
            {
                { "GroupId", groupId },
                { "VersionId", versionId },
            };

            Logger.LogMessage(SingleAdminHelper.AsError("The Connection Group could not be enabled"), true, details);
            return false;
        }

        /// <summary>Uses the xml saved by and uploads the connection group to the VDA. Updates the isolation group passed with groupId and versionId of the created connection group. </summary>
        /// <param name="query">powershell command to create the isolation group</param>
        /// <param name="newIsolationGroup">isolationGroup to be emebedded in the xml</param>
        /// <returns>Boolean to indicate success or failure</returns>
        private bool CreateConnectionGroup(string query, ref IsolationGroup newIsolationGroup)
        {
            // Pipeline errors are logged but do not decide the result; a returned object means
            // success. On an exception, or when nothing is returned, GroupId and VersionId of
            // newIsolationGroup are set to null, and the exception is rethrown.
            Logger.LogEntry("CreateConnectionGroup");
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Creating Connection group '{0}'", newIsolationGroup.Name));

                Collection<PSObject> connectionGroups;
                List<string> pipelineError;

                try
                {
                    pipelineError = new List<string>();
                    connectionGroups = RunScript.Invoke(query, out pipelineError);
                    pipelineError.ForEach(e => Logger.LogMessage(SingleAdminHelper.AsError(e)));
                }
                catch (Exception ex)
                {
                    var details = new Dictionary<string, object>
                                      {
                                          { "IsolationGroupName", newIsolationGroup.Name },
                                          { "IsolationGroupId", newIsolationGroup.GroupId },
                                          { "VdaName", newIsolationGroup.VdaName }
                                      };

                    Logger.LogMessage(SingleAdminHelper.AsError(string.Format(CultureInfo.InvariantCulture, "Exception Caught while calling RunScript-AddAppvClientConnectionGroup /n ex.Message-{0} ex.TARGETSITE-{1}", ex.Message, ex.TargetSite)), true, details);

                    // Clearing both ids before rethrowing leaves the caller's group without ids
                    // for a connection group that was not created.
                    newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                    throw;
                }

                if (connectionGroups.Count > 0)
                {
                    // Only the first returned object is read, and its GroupId, VersionId and
                    // metadata replace the values the group carried before the call.
                    newIsolationGroup.GroupId = connectionGroups[0].Properties["GroupId"].Value.ToString();
                    newIsolationGroup.VersionId = connectionGroups[0].Properties["VersionId"].Value.ToString();
                    newIsolationGroup.OptionalMetadata = GetConnectionGroupOptionalMetaData(connectionGroups[0]);

                    var details = new Dictionary<string, object>
                                      {
                                          { "IsolationGroupName", newIsolationGroup.Name },
                                          { "IsolationGroupId", newIsolationGroup.GroupId },
                                          { "VdaName", newIsolationGroup.VdaName }
                                      };

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Successfully created connection group '{0}' (IDs {1}:{2})", newIsolationGroup.Name, newIsolationGroup.GroupId, newIsolationGroup.VersionId), true, details);
                    return true;
                }

                newIsolationGroup.GroupId = newIsolationGroup.VersionId = null;
                return false;
            }
            finally 
            {
                Logger.LogExit("CreateConnectionGroup");
            }
        }

        /// <summary>Creates a xml file in local temp directory containing the connection group configuration. The file is eventually uploaded to VDA using powershell  command Add-AppvClientConnectionGroup. </summary>
        /// <param name="isolationGroup"></param>
        /// <param name="priority"> Priority level of the connection group. 0 is highest. Configuration defining CGs with this same package has to be considered while deciding this</param>
        /// <returns>path of the temporary xml file</returns>
        private static string CreateConnectionGroupXml(IsolationGroup isolationGroup, int priority)
        {
            Logger.LogEntry("CreateConnectionGroupXml");
            try
            {
                // Each PackageGuid must occur once in the group: the Single lookups below throw
                // InvalidOperationException when two packages share a PackageGuid.
                var packageGuids = isolationGroup.Packages.Select(package => package.PackageGuid).ToList();
                var versionGuids = isolationGroup.Packages.Select(package => package.VersionGuid).ToList();

                var data = string.Empty;
                var optional = "false";
                var wildcarVersion = false;

                for (var idx = 0; idx < packageGuids.Count; ++idx)
                {
                    data += String.Format(CultureInfo.CurrentCulture, "<!-- Application name: {0} -->", isolationGroup.Packages.Single(package => package.PackageGuid == packageGuids[idx]).ApplicationName);
                    data += String.Format(CultureInfo.CurrentCulture, "<!-- Original source path : {0} -->", isolationGroup.Packages.Single(package => package.PackageGuid == packageGuids[idx]).SourcePath);
                    // wildcarVersion is false, so every package element pins its own VersionGuid
                    // instead of *, and IsOptional is "false" for each package.
                    data += String.Format(CultureInfo.CurrentCulture, "<appv:Package PackageId=\"{0}\" VersionId=\"{1}\" IsOptional=\"{2}\" />", packageGuids[idx], wildcarVersion ? "*" : versionGuids[idx], optional);
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Package Id is {0}, Version Id is {1}", packageGuids[idx], versionGuids[idx]));
                }

                var groupId = isolationGroup.GroupId;
                // A new sequential id is generated on every call, so each add creates a new
                // version under the group's existing GroupId.
                var newConnectionVersionId = NativeMethods.NewSequentialId();
                // The display name comes from VdaName, XML-escaped so characters such as & or "
                // cannot break the attribute; "Unnamed" is used only when Name is empty.
                var displayName = String.IsNullOrEmpty(isolationGroup.Name) ? "Unnamed" : System.Security.SecurityElement.Escape(isolationGroup.VdaName);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Connection Group Id is {0}, Connection Group Version Id is {1}", groupId, newConnectionVersionId));

                // The format slots are out of order: {2} is the package elements placed inside
                // appv:Packages, {3} the display name and {4} the priority.
                var connectionGroupXml = string.Format(CultureInfo.InvariantCulture, "<?xml version=\"1.0\" encoding=\"UTF-8\"?> <appv:AppConnectionGroup xmlns=\"http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup\" xmlns:appv=\"http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup\" AppConnectionGroupId=\"{0}\" VersionId=\"{1}\" Priority=\"{4}\" DisplayName=\"{3}\"> <appv:Packages>{2}</appv:Packages></appv:AppConnectionGroup>", groupId, newConnectionVersionId, data, displayName, priority.ToString(CultureInfo.CurrentCulture));

                // GetTempFileName creates an empty file with a unique name; it is deleted and
                // recreated below so the XML is written to a fresh file at that path.
                string outPath = Path.GetTempFileName();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Using connection group output path: '{0}'", outPath));

                // create the xml doc and write it for the command
                if (File.Exists(outPath)) { File.Delete(outPath); }

                using (var fs = File.Create(outPath))
                {
                    // The XML text is written as UTF-8 bytes, the encoding named in its own
                    // declaration.
                    byte[] xmlData = new UTF8Encoding(true).GetBytes(connectionGroupXml);
                    fs.Write(xmlData, 0, xmlData.Length);
                }

                return outPath;
            }
            finally
            {
                Logger.LogExit("CreateConnectionGroupXml");
            }
        }

        /// <summary>
        /// Check if while syncing an isolation group with the ones cached(in the registry), this application was already present
        /// in an existing Isolation group
        /// </summary>
        /// <param name="identifier"> Can be the startDetail or package name of the application</param>
        /// <param name="existingIsolationGroups">Note that if this list is not passed in the endpoint will try to read the required
        /// list from the registry.</param>
        /// <returns></returns>
        public static bool IsApplicationInIsolationGroups(string identifier, List<IsolationGroup> existingIsolationGroups = null)
        {
            // A null or empty list makes the method read the registry; otherwise only the given
            // groups are searched. The match is an ordinal, case-sensitive substring test against
            // each RawPolicyString, so the identifier may hit any part of a policy string.
            existingIsolationGroups = existingIsolationGroups ?? new List<IsolationGroup>();
            return (existingIsolationGroups.Count > 0 ? existingIsolationGroups : GetIsolationGroupsFromRegistry()).Select(ig => ig.RawPolicyString).Any(p => p.Contains(identifier));
        }

        public static bool IsApplicationInIsolationGroups(string packageGuid, string versionGuid, List<IsolationGroup> existingIsolationGroups = null)
        {
            // Searches the packages of all registry groups for one whose PackageGuid and
            // VersionGuid both match, ignoring case under the current culture; any such package
            // gives true.
            existingIsolationGroups = existingIsolationGroups ?? new List<IsolationGroup>();
            var groupPackages = GetIsolationGroupsFromRegistry().SelectMany(ig => ig.Packages);
            return (groupPackages.FirstOrDefault(p => p.PackageGuid.Equals(packageGuid, StringComparison.CurrentCultureIgnoreCase) && p.VersionGuid.Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase)) != null);
        }

        /// <summary>
        /// Disable all isolation groups on the VDA that are not in the provided registry list
        /// </summary>
        /// <param name="existingIsolationGroupsOnVda"></param>
        /// <param name="isolationGroupsInRegistry"></param>
        public void DisableRedundantIsolationGroupsOnVda(List<IsolationGroup> existingIsolationGroupsOnVda, List<IsolationGroup> isolationGroupsInRegistry)
        {
            // Groups are matched by exact Name. Each VDA group without a registry counterpart is
            // disabled, failures are only logged inside TryDisableConnectionGroup, and the list
            // itself is left unchanged.
            foreach (var existing in existingIsolationGroupsOnVda)
            {
                if (!isolationGroupsInRegistry.Exists(eigir => eigir.Name == existing.Name))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Attempting to disable connection group '{0}'...", existing.Name));
                    TryDisableConnectionGroup(existing);
                }
            }
        }
        /// <summary>
        /// Removes VDA groups whose Name is absent from the registry list and drops each from
        /// existingConnectionGroupsOnVda only when removal succeeded, so afterwards the list still
        /// holds every group whose removal failed.
        /// </summary>
        public void RemoveRedundantIsolationGroupsOnVda(List<IsolationGroup> existingConnectionGroupsOnVda, List<IsolationGroup> isolationGroupsInRegistry)
        {
            // Make sure we don't break the loop by deleting the isolation group from the collection that we're iterating on.
            var clone = existingConnectionGroupsOnVda.ToArray();

            for (var index = 0; index < clone.Length; index++)
            {
                var existingConnectionGroup = clone[index];

                if (isolationGroupsInRegistry.Exists(ig => ig.Name == existingConnectionGroup.Name))
                    continue;

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Attempting to remove connection group '{0}'...", existingConnectionGroup.Name));

                if (TryRemoveConnectionGroup(existingConnectionGroup))
                {
                    existingConnectionGroupsOnVda.Remove(existingConnectionGroup);
                }
            }
        }

        /// <summary>
        /// Wraps a value in single quotes so PowerShell treats it as a literal string with no
        /// variable or subexpression expansion, and escapes the content so embedded quotes cannot
        /// end the literal. For example, a'b becomes 'a''b', and null becomes ''.
        /// </summary>
        private static string ToPowerShellLiteral(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }
    }
}
