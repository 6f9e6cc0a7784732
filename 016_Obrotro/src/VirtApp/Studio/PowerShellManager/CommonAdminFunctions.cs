/*
 * Drives the App-V client through PowerShell scripts run on one shared runspace. It registers and
 * removes publishing servers, adds or re-adds packages with a dynamic deployment configuration,
 * syncs connection (isolation) groups, and removes packages no longer listed in the registry start
 * details. Scripts are built as text, with free-form values wrapped by QuoteForPowerShell, and run
 * through RunScript; helper objects get a delegate that reads the runspace field when it is
 * called. Cleanup keeps a fixed order: unpublish for each user profile, then remove the package,
 * then re-add it or delete the cached file, and the Try methods report failure with false so
 * callers can fall back.
 */
namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;
    using System.Security.Principal;
    using System.Text;
    using System.Text.RegularExpressions;

    using Obrotro.Service;
    using Obrotro.VirtApp.Vda.Common;
    using Microsoft.Win32;

    /// <summary>
    /// This class will run command on the Powershell engine when the AppV service is running.
    /// </summary>
    public class CommonAdminFunctions
    {
        /// <summary>
        /// Runspace used by every instance method; each lambda handed to a helper reads this field
        /// when invoked, and it is passed by ref into RunScript, so anything assigned there
        /// replaces what later calls use.
        /// </summary>
        private Runspace _mRunspace;

        /// <summary>
        /// Path for Powershell Client Module
        /// </summary>
        public const string ClientImportModulePath = @"C:\Program Files\Microsoft Application Virtualization\Client\AppvClient\AppvClient.psd1";

        /// <summary>
        /// This class will take Runspace as input parameter
        /// </summary>
        /// <param name="runspace">This parameter contains a reference of Runspace</param>
        public CommonAdminFunctions(ref Runspace runspace)
        {
            // The field receives a copy of the caller's reference; assigning the field later does
            // not change the caller's variable.
            this._mRunspace = runspace;
        }

        /// <summary>
        /// This function is configuring AppV Publishing Server with AppVService .
        /// </summary>
        /// <param name="publishingServer">It has informaion about PublishingServer</param>
        public void AddPublishingServer(string publishingServer)
        {
            // Expected input is an http(s) URL optionally followed by ';' and exactly eight
            // integers, for example the URL then ;1;0;1;0;1;1;1;0. A URL with no ';' adds the
            // server with default refresh settings.
            Logger.LogEntry("AddPublishingServer");
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The PublishingServerURL passed is {0}", publishingServer), "AddPublishingServer");

                string url;
                string[] settings = null;

                // Splits at the first ';': text before it is the URL, the rest is split again on
                // ';'. A trailing "url;" gives settings of one empty string, which fails the count
                // check below.
                if (publishingServer.IndexOf(';') != -1)
                {
                    url = publishingServer.Substring(0, publishingServer.IndexOf(';'));
                    settings = publishingServer.Substring(publishingServer.IndexOf(';') + 1).Split(';');
                }
                else
                {
                    url = publishingServer;
                }

                Uri publishingServerUri = null;

                // Relative or malformed text fails TryCreate, while schemes such as ftp or file
                // parse and are rejected by the scheme check that follows.
                if (!Uri.TryCreate(url, UriKind.Absolute, out publishingServerUri))
                {
                    throw new ArgumentException("The publishingServer path must be a valid http(s) address", "publishingServer");
                }

                if ((publishingServerUri.Scheme != Uri.UriSchemeHttp) && (publishingServerUri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ArgumentException("The publishingServer path must be a valid http(s) address", "publishingServer");
                }

                if (settings != null)
                {
                    // Empty entries still count toward eight, so "url;1;;1;0;1;1;1;0" passes this
                    // check but then fails the integer parse.
                    if (settings.Length != 8)
                    {
                        throw new ArgumentException("Exactly 8 publishing server settings values must be supplied", "publishingServer");
                    }

                    foreach (var setString in settings)
                    {
                        int setInteger;

                        // The parsed number is discarded and the original text is appended later,
                        // so a value int.TryParse accepts with a sign or surrounding spaces, such
                        // as "+1", goes into the script as written.
                        if (!int.TryParse(setString, out setInteger))
                        {
                            throw new ArgumentException("The publishingServer settings must be a valid list of integer values", "publishingServer");
                        }
                    }
                }

                // Generate GUID in case of Add
                Guid name = Guid.NewGuid();
                // A new GUID per call means each add gets a different name even for the same URL;
                // GUID text has no quotes or spaces, so it is appended without quoting.
                string nameString = name.ToString();

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Publishing Server Name Guid is {0}", nameString), "AddPublishingServer");

                // As we are using Remote Runspace, concatenating everything in full script.
                StringBuilder script = new StringBuilder();
                script.Append("Add-AppVPublishingServer");
                script.Append(" -URL ");
                // The URL is single-quoted so quote characters inside it cannot end the string
                // argument.
                script.Append(QuoteForPowerShell(url));
                script.Append(" -Name ");
                script.Append(nameString);

                // Logged before the refresh flags are appended, so this shows only URL and name
                // plus the settings count, which prints empty when there are no settings.
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server configuration script is {0} {1}", script.ToString(), settings?.Length), "AddPublishingServer");

                if ((settings != null) && publishingServer.IndexOf(';') != -1)
                {
                    // Settings map by position to the eight refresh parameters (index 0 to
                    // GlobalRefreshEnabled, up to index 7 to UserRefreshIntervalUnit) and go in
                    // unquoted, relying on the integer check above.
                    script.Append(" -GlobalRefreshEnabled ");
                    script.Append(settings[0]);
                    script.Append(" -GlobalRefreshOnLogon ");
                    script.Append(settings[1]);
                    script.Append(" -GlobalRefreshInterval ");
                    script.Append(settings[2]);
                    script.Append(" -GlobalRefreshIntervalUnit ");
                    script.Append(settings[3]);
                    script.Append(" -UserRefreshEnabled ");
                    script.Append(settings[4]);
                    script.Append(" -UserRefreshOnLogon ");
                    script.Append(settings[5]);
                    script.Append(" -UserRefreshInterval ");
                    script.Append(settings[6]);
                    script.Append(" -UserRefreshIntervalUnit ");
                    script.Append(settings[7]);
                }

                string publishingServerScript = script.ToString();
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server configuration script is {0}", publishingServerScript), "AddPublishingServer");

                try
                {
                    // Errors that only reach the PowerShell error stream are logged inside
                    // RunScript and do not throw; only exceptions from the invocation reach this
                    // catch, which logs and rethrows them.
                    RunScript(ref this._mRunspace, publishingServerScript);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception while calling RunScript", ex, "AddPublishingServer");
                    throw;
                }
            }
            finally
            {
                // Runs on both normal return and exception so every LogEntry has a matching
                // LogExit.
                Logger.LogExit("AddPublishingServer");
            }
        }

        /// <summary>
        /// Reads all application-start entries from the registry, parses each into an application,
        /// and groups them by "PackageGuid:VersionGuid" so a package with several applications is
        /// processed once, using the first application of each group.
        /// </summary>
        public void UpdateDeploymentConfigurationFiles()
        {
            Logger.LogEntry("UpdateDeploymentConfigurationFiles");
            try
            {
                // Example: entries for A:1, A:1 and B:2 form two groups and cause two calls. An
                // exception from any call ends the loop, and later packages are not processed.
                foreach (var applicationsForPackage in PowershellHelper.GetRegistryBinaryObjectStrings(BlobType.ApplicationStartDetails)
                    .Select(o => SingleAdminHelper.MakeAppVApplication(o))
                    .GroupBy(a => string.Format(CultureInfo.CurrentCulture, "{0}:{1}", a.PackageGuid, a.VersionGuid)))
                {
                    var vdaApplication = applicationsForPackage.First();
                    AddPackageWithUpdatedDynamicDeploymentFile(vdaApplication);
                }
            }
            finally
            {
                Logger.LogExit("UpdateDeploymentConfigurationFiles");
            }
        }

        /// <summary>
        /// Single-entry form: parses one start-details string and runs the same add-or-update logic
        /// as the registry-wide loop.
        /// </summary>
        public void AddPackageWithUpdatedDynamicDeploymentFile(string applicationStartDetails)
        {
            var appVApplication = SingleAdminHelper.MakeAppVApplication(applicationStartDetails);
            AddPackageWithUpdatedDynamicDeploymentFile(appVApplication);
        }

        /// <summary>
        /// Picks one outcome: first add when the package is absent, no action when the
        /// configuration is unchanged, or unpublish, remove and re-add; when removal fails it falls
        /// back to applying the file with Set-AppvClientPackage.
        /// </summary>
        private void AddPackageWithUpdatedDynamicDeploymentFile(AppVApplication appVApplication)
        {
            // The candidate path may be null or empty when the package has no dynamic deployment
            // file; a FileInfo is built only for a non-empty path.
            var candidateFilePath = DynamicConfigurationFileHelper.GetDynamicConfigFilePathOrDefault(
                appVApplication,
                DynamicConfigurationFileType.DeploymentConfiguration);
            var candidateFileInfo = string.IsNullOrEmpty(candidateFilePath) ? null : new FileInfo(candidateFilePath);

            // Binds RunScript to this instance's runspace so the helper runs its probes on the
            // same session.
            RunScript executeCommandWithErrors =
                (string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered);
            var helper = new PowershellHelper(executeCommandWithErrors);
            // Presence detection and the file comparison run only while OptimizedPackageDetection
            // is off; with it on, execution goes straight to unpublish, remove and re-add.
            if (!AppVFeatureSupport.IsFeatureEnabled(AppVFeature.OptimizedPackageDetection))
            {
                // Package not yet on the machine: add it with the candidate file, where an empty
                // path makes AddClientPackage skip the deployment flag, and stop.
                if (!helper.FastIsAppVPackageAddedToComputer(appVApplication.PackageGuid, appVApplication.VersionGuid))
                {
                    this.AddClientPackage(appVApplication, string.IsNullOrEmpty(candidateFilePath) ? string.Empty : candidateFilePath);
                    return;
                }

                // Location of the deployment file the client keeps in its catalog under the common
                // application data folder. The doubled braces emit literal braces, so package P
                // and version V give ...\Catalog\Packages\{P}\{V}\DeploymentConfiguration.xml.
                var existingDeploymentFilePath = string.Format(
                    CultureInfo.InvariantCulture,
                    @"{0}\Microsoft\AppV\Client\Catalog\Packages\{{{1}}}\{{{2}}}\DeploymentConfiguration.xml",
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    appVApplication.PackageGuid,
                    appVApplication.VersionGuid);

                var existingFileInfo = new FileInfo(existingDeploymentFilePath);

                Logger.LogMessage(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "existingDeploymentFilePath= \"{0}\", candidateDeploymentConfigFilePath= \"{1}\"",
                        existingDeploymentFilePath,
                        candidateFilePath),
                    nameof(this.AddPackageWithUpdatedDynamicDeploymentFile));

                // if config exists but is empty we don't need to check hash
                if (existingFileInfo.Exists && existingFileInfo.Length < 500)
                {
                    // An existing file under 500 bytes is passed on as null, so
                    // ConfigNeedsUpdating decides as though no deployed file exists.
                    existingFileInfo = null;
                }

                // When no update is needed the package is left untouched and no script runs.
                if (!DynamicConfigurationFileHelper.ConfigNeedsUpdating(existingFileInfo, candidateFileInfo))
                {
                    Logger.LogMessage(
                        string.Format(CultureInfo.CurrentCulture, "No change between \"{0}\" <--> \"{1}\" was detected", existingDeploymentFilePath ?? string.Empty, candidateFilePath ?? string.Empty),
                        nameof(this.AddPackageWithUpdatedDynamicDeploymentFile));

                    return;
                }
            }

            // package is already present, let's try removing it
            if (this.TryUnpublishPackageForAllUsers(appVApplication.PackageGuid, appVApplication.VersionGuid)
                && this.TryRemoveSingleAdminPackage(appVApplication.PackageGuid, appVApplication.VersionGuid, string.Empty, new List<string>(), new List<IsolationGroup>()))
            {
                // candidateFilePath may be null here; File.Exists returns false for null, so the
                // plain add without a deployment file is used.
                AddClientPackage(appVApplication, candidateFilePath);
                return;
            }

            Logger.LogMessage(
                "Changes were detected in the Dynamic Depoyment Config file but it was not possible to apply them at this time.",
                nameof(this.AddPackageWithUpdatedDynamicDeploymentFile));

            // package couldn't be removed, just reapply deployment configuration
            if (SetAppVClientPackageDeploymentFile(appVApplication, candidateFilePath).Any())
            {
                return;
            }

            Logger.LogMessage(
                string.Format(CultureInfo.InvariantCulture, "No results when applying deployment configuration \"{0}\" to package \"{1}\"", candidateFilePath, appVApplication.SourcePath),
                nameof(this.AddPackageWithUpdatedDynamicDeploymentFile));
        }

        /// <summary>
        /// Every argument is single-quoted. The dynamic deployment flag is added only when the
        /// candidate file exists on disk; otherwise the command just re-targets the package source
        /// and IDs.
        /// </summary>
        private Collection<PSObject> SetAppVClientPackageDeploymentFile(AppVApplication package, string candidateFilePath)
        {
            var script = string.Format(
                CultureInfo.CurrentCulture,
                "Set-AppvClientPackage -Path {0} -PackageId {1} -VersionId {2}",
                QuoteForPowerShell(package.SourcePath),
                QuoteForPowerShell(package.PackageGuid),
                QuoteForPowerShell(package.VersionGuid));

            if (!string.IsNullOrEmpty(candidateFilePath)
                    && File.Exists(candidateFilePath))
            {
                script = string.Format(
                    CultureInfo.CurrentCulture,
                    "{0} -DynamicDeploymentConfiguration {1}", script, QuoteForPowerShell(candidateFilePath));
            }

            // Error-stream entries come back as strings and are only logged here, so callers judge
            // success by the result count alone.
            var pscmdResults = RunScript(ref this._mRunspace, script, out List<string> errors);

            if (errors.Any())
            {
                foreach (var error in errors)
                {
                    Logger.LogMessage(error, nameof(SetAppVClientPackageDeploymentFile));
                }
            }

            return pscmdResults;
        }

        public void UpdateIsolationGroups()
        {
            // Order: read connection groups on the machine, read the desired groups from the
            // registry, remove machine groups the registry no longer lists, then sync each desired
            // group; removing first keeps sync from working on groups about to be deleted.
            var isolationGroupUpdater = new IsolationGroupHelper((string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered));

            // get packages in XD associated with current isolation groups
            var currentIsolationGroups = isolationGroupUpdater.GetExistingConnectionGroupsOnMachine();

            // get the new isolation groups
            var xdIsolationGroups = IsolationGroupHelper.GetIsolationGroupsFromRegistry();

            // remove packages and isolation groups on machine if no longer in XD
            isolationGroupUpdater.RemoveRedundantIsolationGroupsOnVda(currentIsolationGroups, xdIsolationGroups);

            // Sync what XD has for isolation groups i.e. if a package is missing or its version doesn't match it should resolve it
            foreach (var xdIsolationGroup in xdIsolationGroups)
            {
                // at the time of writing XD supports only one package per isolation group
                var xdPackage = xdIsolationGroup.Packages.First();
                // Only the first package of each group is synced, and First throws
                // InvalidOperationException for a group with no packages. currentIsolationGroups
                // is passed by ref so changes made by one sync are seen by the next iteration.
                isolationGroupUpdater.SyncIsolationGroup(xdIsolationGroup, xdPackage, ref currentIsolationGroups);
            }
        }

        /// <summary>
        /// This function will get the list of AppVPublishingServerIds on the Machine which are not configured via GroupPolicy.
        /// </summary>
        /// <returns>
        /// This function returns list of Ids of AppVPublishingServerIds on the Machine.
        /// </returns>
        private List<int> GetServerIdsforRemoval()
        {
            // Runs Get-AppVPublishingServer and collects the Id of each server whose
            // SetByGroupPolicy value prints as "False", leaving policy-set servers out of the
            // removal list.
            Logger.LogEntry("GetServerIdsforRemoval");

            try
            {
                string getPublishingServersScript = "Get-AppVPublishingServer";
                var ids = new List<int>();

                Collection<PSObject> publishingServers;

                try
                {
                    // Exceptions from the invocation are logged with this method's name and
                    // rethrown unchanged.
                    publishingServers = RunScript(ref this._mRunspace, getPublishingServersScript);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception Caught while calling RunScript-GetAppVPublishingServer", ex, "GetServerIdsforRemoval");
                    throw;
                }

                // With no servers configured the empty list is returned.
                if (publishingServers.Count > 0)
                {
                    foreach (var psObject in publishingServers)
                    {
                        // The value is compared through ToString case-insensitively, so a Boolean
                        // False and the string "false" both match.
                        if (psObject.Properties["SetByGroupPolicy"].Value.ToString().Equals("False", StringComparison.OrdinalIgnoreCase))
                        {
                            // The Id is parsed with invariant number formatting, so an Id printed
                            // as "2" becomes 2.
                            ids.Add(int.Parse(psObject.Properties["Id"].Value.ToString(), CultureInfo.InvariantCulture.NumberFormat));
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Server Id Added - {0}", psObject.Properties["Id"].Value.ToString()), "GetServerIdsforRemoval");
                        }
                    }
                }

                return ids;
            }
            finally
            {
                Logger.LogExit("GetServerIdsforRemoval");
            }
        }

        /// <summary>
        /// This function is remove the Publishing servers from AppVService Machine(Publishing Server cmdlets will be used in the function)which are configured manually.
        /// </summary>
        public void RemoveAllPublishingServers()
        {
            Logger.LogEntry("RemoveAllPublishingServers");

            try
            {
                // Each server is removed with its own script, so the log shows which Id was being
                // removed; an exception on one Id rethrows and leaves the remaining servers in
                // place.
                List<int> serverIdsForRemoval = this.GetServerIdsforRemoval();

                if (serverIdsForRemoval != null || serverIdsForRemoval.Count != 0)
                {
                    StringBuilder script = new StringBuilder();

                    foreach (var id in serverIdsForRemoval)
                    {
                        // Resetting Length clears the builder so each script holds exactly one
                        // server Id.
                        script.Length = 0;
                        script.Append("Remove-AppVPublishingServer -ServerId ");
                        script.Append(id);

                        string publishingServerScript = script.ToString();
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server remove script is {0}", publishingServerScript), "RemoveAllPublishingServers");

                        try
                        {
                            RunScript(ref this._mRunspace, publishingServerScript);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Exception while calling RunScript", ex, "RemoveAllPublishingServers");
                            throw;
                        }
                    }
                }
            }
            finally
            {
                Logger.LogExit("RemoveAllPublishingServers");
            }
        }

        /// <summary>
        /// Removes every available application on the host that is not referenced in the registry.
        /// </summary>
        public void CleanupAppVCache()
        {
            // Two phases: first remove packages whose files sit in a temp-folder cache left by
            // earlier versions, then, when PackageRemoval is enabled, remove added packages that
            // no registry start entry references.
            Logger.LogEntry("CleanupAppVCache");

            try
            {
                // first clean up legacy cache (remove packages in cache that were created by previous version of Studio)
                var legacyCacheFolder = Path.Combine(SingleAdminHelper.GetTempPath, "ObrotroAppVPkgCache");

                // Both helpers run on this instance's runspace, so their probes share session
                // state with the removal scripts.
                var currentIsolationGroupUpdater = new IsolationGroupHelper((string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered));
                var psProber = new PowershellHelper((string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered));

                // Connection groups and start details are read once and reused for every package
                // in both phases; changes made during cleanup are not reflected in them.
                var currentIsolationGroups = currentIsolationGroupUpdater.GetExistingConnectionGroupsOnMachine();
                var startDetails = PowershellHelper.GetRegistryBinaryObjectStrings(BlobType.ApplicationStartDetails);

                Logger.LogMessage(
                    string.Format(CultureInfo.InvariantCulture, "Checking for legacy cache folder: {0}", legacyCacheFolder),
                    nameof(this.CleanupAppVCache));

                if (Directory.Exists(legacyCacheFolder))
                {
                    Logger.LogMessage(
                        "The legacy cache folder exists",
                        nameof(this.CleanupAppVCache));

                    var existingFiles =
                        new DirectoryInfo(legacyCacheFolder).GetFiles("*.appv", SearchOption.TopDirectoryOnly)
                        .Select(f => f.FullName)
                        .ToList();

                    foreach (var legacyFilePath in existingFiles)
                    {
                        // The name must end in Name_PackageGuid_VersionGuid.appv, each GUID being
                        // 32 hex digits with optional hyphens. Path takes everything up to the
                        // last backslash and Name keeps any underscores before the two GUIDs.
                        // IsMatch here is case-sensitive, so a file ending in ".APPV" is logged
                        // and skipped.
                        var regex = new Regex(@"(?<Path>.*)\\(?<Name>.*)_(?<PackageGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12})_(?<VersionGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12}).appv$");

                        if (!regex.IsMatch(legacyFilePath))
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "A package was found in the legacy cache folder but it does not appear to belong to Obrotro Virtual Apps. It is not being cleaned up: {0}",
                                    legacyFilePath),
                                nameof(this.CleanupAppVCache));
                            continue;
                        }

                        Logger.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, "A package was found in the legacy cache folder. Attempting clean up: {0}", legacyFilePath),
                            nameof(this.CleanupAppVCache));

                        // Same pattern with IgnoreCase, used to read out the named groups after
                        // the check above succeeded.
                        var packageInfo = Regex.Match(legacyFilePath, @"(?<Path>.*)\\(?<Name>.*)_(?<PackageGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12})_(?<VersionGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12}).appv$", RegexOptions.IgnoreCase);
                        var app = new AppVApplication(
                            packageInfo.Groups["PackageGuid"].Value,
                            packageInfo.Groups["VersionGuid"].Value,
                            packageInfo.Groups["Name"].Value);

                        // Packages still listed in start details or in a machine connection group
                        // are kept along with their cache file.
                        if (SingleAdminHelper.IsPackageBeingUsedByXD(new Collection<string>(startDetails), app, new Collection<IsolationGroup>(currentIsolationGroups)))
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "The package is in use by Obrotro Virtual Apps. Not cleaning up"),
                                nameof(this.CleanupAppVCache));

                            continue;
                        }

                        // The cache file is deleted only after both unpublish and remove succeed;
                        // otherwise it stays, and the folder is kept because it is no longer
                        // empty.
                        if (this.TryUnpublishPackageForAllUsers(app.PackageGuid, app.VersionGuid)
                            && this.TryRemoveSingleAdminPackage(app.PackageGuid, app.VersionGuid, app.ApplicationName, startDetails, currentIsolationGroups))
                        {
                            try
                            {
                                // Delete errors are logged and swallowed so the remaining cache
                                // files are still processed.
                                File.Delete(legacyFilePath);
                                Logger.LogMessage(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "Successfully deleted package, '{0}' from app-v legacy cache folder ",
                                        app.ApplicationName),
                                    nameof(this.CleanupAppVCache));
                            }
                            catch (Exception e)
                            {
                                Logger.LogMessage(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        @"the package could not be deleted: {0}",
                                        e.Message),
                                    nameof(this.CleanupAppVCache));
                            }
                        }
                    }

                    // the directory should be empty now, remove it
                    if (!Directory.GetFiles(legacyCacheFolder).Any()
                        && !Directory.GetDirectories(legacyCacheFolder).Any())
                    {
                        // Directory.Delete here is non-recursive and runs only when no files or
                        // subfolders remain, so any skipped or undeletable package keeps the
                        // folder.
                        try
                        {
                            Directory.Delete(legacyCacheFolder);
                            Logger.LogMessage(
                                "The legacy cache folder has been removed",
                                nameof(this.CleanupAppVCache));
                        }
                        catch (Exception e)
                        {
                            Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    @"the legacy cache folder could not be removed: {0}",
                                    e.Message),
                                nameof(this.CleanupAppVCache));
                        }
                    }
                }
                else
                {
                    Logger.LogMessage(
                        "Legacy cache folder is not present",
                        nameof(this.CleanupAppVCache));
                }

                Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Attempting to unpublish and remove packages no longer deployed..."),
                            nameof(this.CleanupAppVCache));

                // The second phase runs only when PackageRemoval is enabled; otherwise the method
                // ends after the legacy folder step.
                if (!AppVFeatureSupport.IsFeatureEnabled(AppVFeature.PackageRemoval))
                {
                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Redundant package cleanup is not explicitly enabled, aborting cleanup..."),
                        nameof(this.CleanupAppVCache));

                    return;
                }

                // Isolation-group blobs in the registry or any configured publishing server mean
                // packages may have been added by another source, so nothing more is removed.
                if (PowershellHelper.GetRegistryBinaryObjectStrings(BlobType.IsolationGroup).Any()
                    || psProber.HasAppVPublishingServerConfigured())
                {
                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "Cannot determine if packages are added by dual or single admin, aborting cleanup..."),
                        nameof(this.CleanupAppVCache));

                    return;
                }

                // Packages added on the machine minus those built from start details, using
                // AppVApplication's own equality; Except also yields each remaining package only
                // once, and is evaluated lazily by the loop.
                var applications = startDetails.Select(SingleAdminHelper.MakeAppVApplication);
                var redundantPackages = psProber.ExistingPackages.Except(applications);
                foreach (var package in redundantPackages)
                {
                    // make sure XD is not using it
                    if (SingleAdminHelper.IsPackageBeingUsedByXD(new Collection<string>(startDetails), package, new Collection<IsolationGroup>(currentIsolationGroups)))
                    {
                        Logger.LogMessage(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "The package is in use by Obrotro Virtual Apps. Not cleaning up: '{0}'",
                                package.ToString()),
                            nameof(this.CleanupAppVCache));

                        continue;
                    }

                    // unpublish it then remove it
                    if (this.TryUnpublishPackageForAllUsers(package.PackageGuid, package.VersionGuid))
                    {
                        this.TryRemoveSingleAdminPackage(package.PackageGuid, package.VersionGuid, package.ApplicationName, startDetails, currentIsolationGroups);
                    }
                }
            }
            finally
            {
                Logger.LogExit("CleanupAppVCache");
            }
        }

        /// <summary>
        /// Returns true at once when OptimizedPackageDetection is off or the package is not
        /// detected on the machine. Otherwise it checks each user hive under HKEY_USERS,
        /// unpublishes the package for each account it is published to, and returns false if any
        /// unpublish failed.
        /// </summary>
        private bool TryUnpublishPackageForAllUsers(string packageGuid, string versionGuid)
        {
            /*
             * XA/XD package might be there but it is no longer publish for every user, 
             * check that the package is actually published, then try remove it
             */
            RunScript executeCommand = (string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered);
            var psProbe = new PowershellHelper(executeCommand);

            if (!AppVFeatureSupport.IsFeatureEnabled(AppVFeature.OptimizedPackageDetection)
                || !psProbe.FastIsAppVPackageAddedToComputer(packageGuid, versionGuid))
            {
                return true;
            }

            var app = new AppVApplication(packageGuid, versionGuid);
            bool allSuccessful = true;

            // The package existed, let's make sure it is unpublished for everyone
            var userSids = Registry.Users.GetSubKeyNames();
            var dummyWorkgroup = string.Empty;
            NativeMethods.SidNameUse dummySidUse = new NativeMethods.SidNameUse();

            // Looked up by the machine name; its Value is used below as a prefix, and hive names
            // starting with it are skipped.
            var compnameSid = NativeMethods.LookupAccountName(
                string.Empty,
                Environment.MachineName,
                ref dummyWorkgroup,
                ref dummySidUse);

            foreach (var sidString in userSids)
            {
                try
                {
                    // skip COMPUTERNAME_<SID>
                    if (sidString.StartsWith(compnameSid.Value, StringComparison.CurrentCultureIgnoreCase)
                        || sidString.EndsWith("classes", StringComparison.CurrentCultureIgnoreCase)
                        || QuickCheckIsWellKnownSid(sidString))
                    {
                        continue;
                    }

                    // A name that is not a SID, such as ".DEFAULT", throws ArgumentException here
                    // and is skipped by the catch below.
                    var thisSid = new SecurityIdentifier(sidString);
                    // Tests the SID against every WellKnownSidType value, catching well-known SIDs
                    // that the exact-match list misses.
                    if (Enum.GetValues(typeof(WellKnownSidType)).Cast<WellKnownSidType>().Any(type => thisSid.IsWellKnown(type)))
                    {
                        continue;
                    }

                    // Leaves only SIDs that are account SIDs and can be translated to an
                    // NTAccount.
                    if (!thisSid.IsValidTargetType(typeof(NTAccount))
                        || !thisSid.IsAccountSid())
                    {
                        continue;
                    }

                    // found user account
                    var ntAccount = (NTAccount)thisSid.Translate(typeof(NTAccount));

                    if (!PowershellHelper.IsPublishedToUser(app, ntAccount))
                    {
                        Logger.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, "Package '{0}' is already unpublished for user '{1}'", app.ApplicationName, ntAccount.Value),
                            nameof(this.TryUnpublishPackageForAllUsers));

                        continue;
                    }

                    Logger.LogMessage(
                        string.Format(CultureInfo.InvariantCulture, "Package {0} needs to be unpublished for user {1} as its no longer deployed via RalveVan...", app.ApplicationName, ntAccount.Value),
                            nameof(this.TryUnpublishPackageForAllUsers));

                    Logger.LogMessage(
                        string.Format(CultureInfo.InvariantCulture, "Attempting to unpublish package {0} for user {1}", app.ApplicationName, ntAccount.Value),
                            nameof(this.TryUnpublishPackageForAllUsers));
                    // Unpublishes by SID string; a failure marks the overall result false but the
                    // remaining users are still processed.
                    if (!psProbe.TryUnpublishPackageForUser(packageGuid, versionGuid, thisSid.Value))
                    {
                        Logger.LogMessage(
                        string.Format(CultureInfo.InvariantCulture, "Could not unpublish package {0} for user {1}", app.ApplicationName, ntAccount.Value),
                            nameof(this.TryUnpublishPackageForAllUsers));

                        allSuccessful = false;
                    }

                    continue;
                }
                catch (MethodInvocationException)
                {
                    continue;
                }
                catch (ArgumentException)
                {
                    continue;
                }
            }

            Logger.LogMessage(
                string.Format(CultureInfo.InvariantCulture, "Package {0} has been successfully unpublished for all users. It can be removed.", app.ApplicationName),
                nameof(this.TryUnpublishPackageForAllUsers));

            return allSuccessful;
        }

        /// <summary>
        /// Exact, case-insensitive comparison against a fixed list, so prefixes do not match:
        /// "S-1-5-21" alone is caught here, while a full user SID beginning with it is not.
        /// </summary>
        private static bool QuickCheckIsWellKnownSid(string sid) => new[]
        {
                "S-1-0-0",
                "S-1-1-0",
                "S-1-2-0",
                "S-1-3-0",
                "S-1-3-1",
                "S-1-5-1",
                "S-1-5-2",
                "S-1-5-3",
                "S-1-5-4",
                "S-1-5-5-X-Y",
                "S-1-5-6",
                "S-1-5-7",
                "S-1-5-8",
                "S-1-5-9",
                "S-1-5-10",
                "S-1-5-11",
                "S-1-5-12",
                "S-1-5-13",
                "S-1-5-18",
                "S-1-5-21",
                "S-1-5-32"
        }
           .Any(wellknown => sid.Equals(wellknown, StringComparison.CurrentCultureIgnoreCase));

        /// <summary>
        /// Returns true when the package was removed or taken as already absent, and false when it
        /// is still referenced, removal fails, or an exception is thrown.
        /// </summary>
        private bool TryRemoveSingleAdminPackage(string packageGuid, string versionGuid, string name, List<string> applicationStartDetails, List<IsolationGroup> existingIsolationGroups)
        {
            Logger.LogEntry(nameof(this.TryRemoveSingleAdminPackage));
            // Remove App-V package with provided PackageGUID from the machine

            try
            {
                // Both delegates run RunScript on this instance's runspace; one goes to the
                // removal helper and one to the detection helper.
                RunScript executeCommandWithErrors = (string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered);
                RunScript executeCommand = (string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered);
                SingleAdminHelper adminHelper = new SingleAdminHelper(executeCommandWithErrors);
                PowershellHelper helper = new PowershellHelper(executeCommand);

                // A package in any machine connection group counts as in use and is not removed.
                bool inIsolationGroup = IsolationGroupHelper.IsApplicationInIsolationGroups(packageGuid, versionGuid, existingIsolationGroups);

                // this is being used by at least Launch or Preload so dont remove it yet
                bool inLaunchList = false;

                if (applicationStartDetails.Any())
                {
                    // FirstOrDefault compared with null works as an existence test; each entry is
                    // parsed and GUIDs are compared case-insensitively, so "ABC" matches "abc".
                    inLaunchList = applicationStartDetails.FirstOrDefault(
                        asd =>
                        {
                            var app = SingleAdminHelper.MakeAppVApplication(asd);
                            return app.PackageGuid.Equals(packageGuid, StringComparison.CurrentCultureIgnoreCase) && app.VersionGuid.Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase);
                        })
                    != null;
                }

                // Referenced packages return false without any removal attempt, which stops
                // callers from deleting their cache file or re-adding the package.
                if (!inLaunchList && !inIsolationGroup)
                {
                    // try to remove it from the host, if it fails don't fret as it may be being used.
                    try
                    {
                        var app = new AppVApplication(packageGuid, versionGuid, name);
                        Logger.LogMessage(
                            string.Format(CultureInfo.InvariantCulture, "Attempting to remove package"),
                            nameof(this.TryRemoveSingleAdminPackage));
                        // Removal runs only when OptimizedPackageDetection is off and the package
                        // is detected; every other case takes the else branch, logs it as already
                        // removed and returns true.
                        if (!AppVFeatureSupport.IsFeatureEnabled(AppVFeature.OptimizedPackageDetection)
                            && helper.FastIsAppVPackageAddedToComputer(app.PackageGuid, app.VersionGuid))
                        {
                            if (adminHelper.RemovePackage(app))
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Already removed package '{0}' skipping", app.ApplicationName), nameof(this.TryRemoveSingleAdminPackage));
                            return true;
                        }

                        // Reached when RemovePackage reports failure; the method then returns
                        // false.
                        Logger.LogMessage("Could not remove package.", nameof(this.TryRemoveSingleAdminPackage));
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from detection or removal are logged and swallowed, turning
                        // into a false result.
                        Logger.LogError("Could not delete file.", ex, nameof(this.TryRemoveSingleAdminPackage));
                    }
                }

                return false;
            }
            finally
            {
                Logger.LogExit(nameof(this.TryRemoveSingleAdminPackage));
            }
        }

        /// <summary>
        /// Adds the package from its source path, optionally with a deployment file. Its own
        /// pipeline is used instead of RunScript so that error-stream records become exceptions
        /// through PrintAnyPipelineErrorsAndThrowFirst.
        /// </summary>
        private void AddClientPackage(AppVApplication package, string deploymentConfigFilePath)
        {
            Logger.LogEntry("AddClientPackage");
            try
            {
                RunScript executeCommand = (string script, out List<string> encountered) => RunScript(ref this._mRunspace, script, out encountered);
                {
                    var helper = new PowershellHelper(executeCommand);
                    // While OptimizedPackageDetection is off, a package already on the machine is
                    // left as it is and nothing is added.
                    if (!AppVFeatureSupport.IsFeatureEnabled(AppVFeature.OptimizedPackageDetection)
                        && helper.FastIsAppVPackageAddedToComputer(package.PackageGuid, package.VersionGuid))
                    {
                        FileLogger.TraceMsg(
                            string.Format(CultureInfo.CurrentCulture, "package '{0}' already added to client.", package.ApplicationName),
                            Globals.ModuleName);
                        return;
                    }

                    string script = $"Add-AppvClientPackage -Path {QuoteForPowerShell(package.SourcePath)}";

                    // could be a dynamic package so just be sure;
                    if (File.Exists(deploymentConfigFilePath))
                    {
                        Logger.LogMessage("Adding deployment configuration during add-appvclient package...", nameof(this.AddClientPackage));
                        script = $"{script} -DynamicDeploymentConfiguration {QuoteForPowerShell(deploymentConfigFilePath)}";
                    }

                    Logger.LogMessage($" Calling Pipeline Invoke for script: {script}", nameof(this.AddClientPackage));
                    InitialSessionState.CreateDefault().ImportPSModule(new string[] { ClientImportModulePath });
                    var pipeLine = this._mRunspace.CreatePipeline();
                    pipeLine.Commands.AddScript(script);
                    // Terminating errors throw from Invoke; non-terminating ones stay in the Error
                    // stream for the check below.
                    var result = pipeLine.Invoke();
                    if (pipeLine.PipelineStateInfo.State == PipelineState.Failed)
                    {
                        Logger.LogMessage("Errors encountered in Pipeline invocation", nameof(this.AddClientPackage));
                    }

                    // Any error record aborts the add with the first record's exception, after
                    // every record has been logged.
                    PrintAnyPipelineErrorsAndThrowFirst(pipeLine);

                    // The result count only selects which message is logged; an empty result
                    // without errors does not throw.
                    Logger.LogMessage(result.Count > 0 ? "Pipeline Invoke for Add-AppvClientPackage was successful" : "Pipeline Invoke for Add-AppvClientPackage not successful", nameof(this.AddClientPackage));
                }
            }
            finally
            {
                Logger.LogExit("AddClientPackage");
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles each single-quote character, including the
        /// curly variants PowerShell also treats as single quotes, so "it's" becomes 'it''s'. Null
        /// becomes '' (empty).
        /// </summary>
        private static string QuoteForPowerShell(string value)
        {
            var builder = new StringBuilder("'");
            foreach (var character in value ?? string.Empty)
            {
                builder.Append(character);
                if (character == '\'' || character == '\u2018' || character == '\u2019' || character == '\u201A' || character == '\u201B')
                {
                    builder.Append(character);
                }
            }

            return builder.Append('\'').ToString();
        }

        private static void PrintAnyPipelineErrorsAndThrowFirst(Pipeline pipeline)
        {
            // Drains the whole error stream, logs each ErrorRecord with its details and
            // FullyQualifiedErrorId, then throws the first record's Exception; entries that are
            // not ErrorRecords are skipped.
            var errorRecords = new List<ErrorRecord>();
            if (pipeline.Error.Count > 0)
            {
                foreach (var error in pipeline.Error.ReadToEnd())
                {
                    var psObject = error as PSObject;
                    // Error entries arrive wrapped in PSObject; only those whose BaseObject is an
                    // ErrorRecord are logged and collected.
                    if (psObject?.BaseObject is ErrorRecord errorRecord)
                    {
                        Logger.LogError(
                                               string.Format(
                                                   CultureInfo.CurrentCulture,
                                                   "Error encountered in Pipeline invocation: {0} FullyQualifiedErrorId={1} ",
                                                   errorRecord.ErrorDetails,
                                                   errorRecord.FullyQualifiedErrorId),
                                               null,
                                               nameof(PrintAnyPipelineErrorsAndThrowFirst));

                        errorRecords.Add(errorRecord);
                    }
                }
            }

            if (errorRecords.Any())
            {
                // throw first one
                throw errorRecords.First().Exception;
            }
        }

        /// <summary>
        /// Configure AppV Shared Content Store mode.
        /// </summary>
        public static Collection<PSObject> ConfigureAppVSharedContentMode(ref Runspace poshRunspace, bool state)
        {
            // Uses the PowerShell command API instead of script text, so the Boolean goes to the
            // cmdlet as a typed value and needs no quoting. An empty result is only logged as
            // failure and still returned; invocation exceptions are logged and rethrown.
            Logger.LogEntry("ConfigureAppVSharedContentMode");
            try
            {
                Collection<PSObject> pscmdResults = null;
                PowerShell powershell = PowerShell.Create();
                powershell.Runspace = poshRunspace;

                powershell.Commands.Clear();
                powershell.AddCommand("Set-AppVClientConfiguration");
                powershell.AddParameter("-SharedContentStoreMode", state);

                try
                {
                    pscmdResults = powershell.Invoke();

                    if (pscmdResults.Count == 0)
                    {
                        Logger.LogMessage("Failed to Configure SCSM", "ConfigureAppVSharedContentMode");
                    }
                    else
                    {
                        Logger.LogMessage("Configure SCSM Succeeded", "ConfigureAppVSharedContentMode");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to Invoke Posh cmdlet for SCSM Configuration", ex, "ConfigureAppVSharedContentMode");
                    throw;
                }

                return pscmdResults;
            }
            finally
            {
                Logger.LogExit("ConfigureAppVSharedContentMode");
            }
        }

        /// <summary>
        /// This function executes the Powershell cmdlet which gets passed as the first parameter.
        /// </summary>
        /// <param name="poshRunspace">
        /// It is the reference of PowerShell Runspace.
        /// </param>
        /// <param name="script">
        /// Powershell cmdlet to be executed
        /// </param>
        /// <returns>Collection of Powershell Object</returns>
        public static Collection<PSObject> RunScript(ref Runspace poshRunspace, string script)
        {
            // Error-stream text is discarded, so callers of this overload see only results and
            // exceptions.
            return RunScript(ref poshRunspace, script, out var _);
        }

        public static Collection<PSObject> RunScript(ref Runspace poshRunspace, string script, out List<string> errorsEncounteredInPipeline)
        {
            // Each call creates a fresh pipeline on the given runspace and runs the script text as
            // given, so callers must quote values themselves. Non-terminating errors are collected
            // as strings and logged without throwing; exceptions from invocation are logged and
            // rethrown.
            Logger.LogEntry("RunScript");
            try
            {
                // Set before anything can fail so the out list is empty rather than partial when
                // no errors occur.
                errorsEncounteredInPipeline = new List<string>();

                var pipeline = poshRunspace.CreatePipeline();

                pipeline.Commands.AddScript(script);

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Script added to Powershell pipeline is {0}", script), "RunScript");

                try
                {
                    Collection<PSObject> psCmdResults = pipeline.Invoke();

                    if (pipeline.PipelineStateInfo.State == PipelineState.Failed)
                    {
                        Logger.LogMessage("Errors encountered in Pipeline invocation", "RunScript");
                    }

                    // gives more itemized errors from Powershell for parameters etc., need to see again for any remoting issues.
                    if (pipeline.Error != null && pipeline.Error.Count > 0)
                    {
                        // ReadToEnd drains the error stream, so these records can be read only
                        // once per pipeline.
                        var errors = pipeline.Error.ReadToEnd();
                        Logger.LogMessage(errors.ToString(), "RunScript");

                        errorsEncounteredInPipeline.AddRange(errors.Select(issue => issue.ToString()));
                    }

                    // Many cmdlets produce no output on success, so an empty collection is logged
                    // but not treated as an error.
                    if (!psCmdResults.Any())
                    {
                        Logger.LogMessage("Powershell script returned an empty collection", "RunScript");
                    }

                    return psCmdResults;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception caught while invoking PowerShell pipeline", ex, "RunScript");
                    throw;
                }
            }
            finally
            {
                Logger.LogExit("RunScript");
            }
        }
    }
}
