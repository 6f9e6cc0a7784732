/*
 * Finds the dynamic configuration XML that should go with a virtual application package, as either
 * a user configuration or a deployment configuration. It first looks for files beside the package
 * and then for a mapping file found by walking up from the package folder. Mapping entries are
 * pulled out of that file with one regular expression and then filtered by package GUID. User
 * entries are matched against the current user's SID, the user name, and the user's directory
 * groups, in that order. Each lookup returns null when nothing matches, and a separate check
 * compares two files' write times to decide whether a copy needs refreshing.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Obrotro.VirtApp.Studio.PowerShellManager;

namespace Obrotro.VirtApp.Vda.Common
{
    /// <summary>
    /// Derives from the PowerShell runner only to pass the script delegate through; every lookup
    /// below is static and has no instance state.
    /// </summary>
    public class DynamicConfigurationFileHelper: PowerShellRunner
    {
        /// <summary>
        /// Hands the delegate to the base class and does nothing else.
        /// </summary>
        public DynamicConfigurationFileHelper(RunScript runScript)
            :base(runScript)
        {
            
        }
        
        
        /// <summary>
        /// Returns null both when the matching feature is disabled and when no file is found, so
        /// callers can't tell those two cases apart.
        /// </summary>
        public static string GetDynamicConfigFilePathOrDefault(AppVApplication application, DynamicConfigurationFileType dynamicFileType)
        {
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "(app={0},{1})", application.ApplicationName, dynamicFileType), true,
                new Dictionary<string, Object>
                {
                    { "ApplicationName", application.ApplicationName },
                    { "PackageGuid", application.PackageGuid },
                    { "VersionGuId", application.VersionGuid },
                    { "SourcePath", application.SourcePath }
                },
                "GetDynamicConfigFilePathOrDefault");

            // Any value other than UserConfiguration goes down the deployment branch because it
            // shares a label with default.
            switch (dynamicFileType)
            {
                case DynamicConfigurationFileType.UserConfiguration:
                    if (AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicUserConfigurationFileSupport))
                    {
                        return GetUserConfigFilePathOrDefault(application);
                    }
                    break;
                case DynamicConfigurationFileType.DeploymentConfiguration:
                default:
                    if (AppVFeatureSupport.IsFeatureEnabled(AppVFeature.DynamicDeploymentConfigurationFileSupport))
                    {
                        return GetDeploymentConfigFilePathOrDefault(application);
                    }
                    break;
            }

            // Reached only when the feature for the requested type is turned off.
            return null;
        }

        /// <return>Returns the deployment configuration file path or NULL if either:
        /// 1) no mapping file is found 
        /// 2) no suitable entry could be matched
        /// </return>
        private static string GetDeploymentConfigFilePathOrDefault(AppVApplication application)
        {
            Logger.LogEntry("GetDeploymentConfigFilePathOrDefault");
            try
            {
                // Swaps the package extension for a fixed suffix, so "C:\pkgs\App.appv" becomes
                // "C:\pkgs\App_DeploymentConfig.xml".
                string deploymentConfigFilePath = application.SourcePath.Replace(Path.GetExtension(application.SourcePath), "_DeploymentConfig.xml");

                if (File.Exists(deploymentConfigFilePath))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "DeploymentConfig file found adjacent to package: {0}", deploymentConfigFilePath), "GetDeploymentConfigFilePathOrDefault");
                    return deploymentConfigFilePath;
                }

                // A file beside the package wins; the mapping file is consulted only when there is
                // none.
                return GetDeploymentConfigFilePathFromMppingFileOrDefault(application);
            }
            finally
            {
                Logger.LogExit("GetDeploymentConfigFilePathOrDefault");
            }
        }

        /// <return>Returns the user configuration file path or NULL if either:
        /// 1) no mapping file is found 
        /// 2) no suitable entry could be matched
        /// </return>
        private static string GetUserConfigFilePathOrDefault(AppVApplication application)
        {
            Logger.LogEntry("GetUserConfigFilePathOrDefault");
            try
            {
                // Check Likely Folder Locations for User Configuration String
                
                    string packageName = Path.GetFileNameWithoutExtension(application.SourcePath);
                    // The wildcard picks up every "<package>_...UserConfig....xml" file in the
                    // package folder, including the generic one, which is chosen last.
                    FileInfo[] userConfigCandidates = new DirectoryInfo(Path.GetDirectoryName(application.SourcePath))
                                                       .GetFiles(string.Format(CultureInfo.InvariantCulture, "{0}_*UserConfig*.xml", packageName));
                    if  (userConfigCandidates.Any())
                    {
                        // Splits the file name on underscores and accepts any token equal to the
                        // current SID or user name, ignoring case; for example,
                        // "App_user1_UserConfig" gives the tokens "App", "user1" and "UserConfig",
                        // so it matches when the user is user1.
                        var matchingFile = userConfigCandidates.FirstOrDefault(c => Path.GetFileNameWithoutExtension(c.Name)
                                                                                        .Split('_')
                                                                                        .Any(t => t.Equals(WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase) ||
                                                                                                  t.Equals(Environment.UserName,                    StringComparison.OrdinalIgnoreCase)) );
                        if (matchingFile != null)
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "user specific UserConfig file found adjacent to package: {0}", matchingFile.FullName), "GetUserConfigFilePathOrDefault");
                            return matchingFile.FullName;
                        }

                        // Groups are looked up only when no user-specific file exists. That lookup
                        // queries the directory once per call and yields no groups if the user is
                        // not found there.
                        foreach (var group in getCurrentUserGroups())
                        {
                            // A group matches on its SID string or on its account name with the
                            // domain removed, since GetFileName keeps only the text after the last
                            // backslash ("DOMAIN\Sales" gives "Sales").
                            matchingFile = userConfigCandidates.FirstOrDefault(c => Path.GetFileNameWithoutExtension(c.Name)
                                                                                        .Split('_')
                                                                                        .Any(t => t.Equals(group.Key.Value, StringComparison.OrdinalIgnoreCase) ||
                                                                                                  t.Equals(Path.GetFileName(group.Value.ToString()), StringComparison.OrdinalIgnoreCase)) );
                            if (matchingFile != null)
                            {
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "AD group specific UserConfig file found adjacent to package: {0}", matchingFile.FullName), "GetUserConfigFilePathOrDefault");
                                return matchingFile.FullName;
                            }
                        }

                        // Fallback to the exact generic name "<package>_UserConfig.xml", compared
                        // case-sensitively; if even that is absent, the mapping file is tried
                        // next.
                        matchingFile = userConfigCandidates.FirstOrDefault(c => c.Name.Equals(string.Format(CultureInfo.InvariantCulture, "{0}_UserConfig.xml", packageName)));
                        if (matchingFile != null)
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Generic UserConfig file found adjacent to package: {0}", matchingFile.FullName), "GetUserConfigFilePathOrDefault");
                            return matchingFile.FullName;
                        }
                    }
                

                // Check for the mapping file
                return GetUserConfigFilePathFromMppingFileOrDefault(application);
            }
            finally
            {
                Logger.LogMessage("Exit Method", "GetUserConfigFilePathOrDefault");
            }
        }

       

        /// <return>Returns the user configuration file path or NULL if either:
        /// 1) no mapping file is found 
        /// 2) no suitable entry could be matched
        /// </return>
        private static string GetUserConfigFilePathFromMppingFileOrDefault(AppVApplication application) 
        {
            Logger.LogEntry("GetUserConfigFilePathFromMppingFileOrDefault");
            try
            {
               
                // Check Mapping File for User Configuration String
                FileInfo mappingFile = GetDynamicConfigMappingFileOrDefault(Path.GetDirectoryName(application.SourcePath));
                if (mappingFile == null)
                {
                    return null;
                }

                // Each match is one mapping line; its named groups may be missing, which is why
                // each is read only when Success is set.
                MatchCollection entries = ReadDynamicConfigMappingFileEntries(mappingFile);
                for (int i = 0; i < entries.Count; i++)
                {
                    // Trim drops surrounding whitespace, including a trailing carriage return,
                    // because the Path group runs to the end of the line.
                    string packageGuid = (entries[i].Groups["PackageGuid"].Success) ? entries[i].Groups["PackageGuid"].Value.Trim() : null;
                    string name        = (entries[i].Groups["Name"].       Success) ? entries[i].Groups["Name"].       Value.Trim() : null;
                    string sid         = (entries[i].Groups["Sid"].        Success) ? entries[i].Groups["Sid"].        Value.Trim() : null;
                    string path        = (entries[i].Groups["Path"].       Success) ? entries[i].Groups["Path"].       Value.Trim() : null;

                    // GUIDs are compared as parsed Guid values, so a hyphenated entry and a bare
                    // 32-digit entry for the same package both match, whatever their case.
                    if (string.IsNullOrEmpty(packageGuid))
                    {
                        continue;
                    }
                    else if (!new Guid(packageGuid).Equals(new Guid(application.PackageGuid)))
                    {
                        continue;
                    }
                    else if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(sid))
                    {
                        continue;
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found suitable entry to use:'{0}' as it matches the package guid '{1}'", entries[i].Value, application.PackageGuid), "GetUserConfigFilePathFromMppingFileOrDefault");

                    // Check for user specific
                    if (!string.IsNullOrEmpty(sid) && sid.Equals(WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched user sid: {0} using path: {1}", sid, path), "GetUserConfigFilePathFromMppingFileOrDefault");
                        return path;
                    }

                    // The user name is checked only after the SID, so an entry carrying both a SID
                    // and a name is first tried against the user's own SID.
                    if (!string.IsNullOrEmpty(name) && name.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched username: {0} using path: {1}", name, path), "GetUserConfigFilePathFromMppingFileOrDefault");
                        return path;
                    }

                    // Check for group specific
                    if (!string.IsNullOrEmpty(sid))
                    {
                        // Group checks run only after the entry fails the direct user checks; each
                        // getCurrentUserGroups call queries the directory again, so one entry can
                        // cause two queries.
                        if (getCurrentUserGroups().Keys.Select(k => k.ToString()).Any(s => sid.Equals(s, StringComparison.OrdinalIgnoreCase)))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched group sid: {0} using path: {1}", sid, path), "GetUserConfigFilePathFromMppingFileOrDefault");
                            return path;
                        }
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        // The regex keeps the text after the last backslash, so group names in the
                        // mapping file are written without their domain.
                        if (getCurrentUserGroups().Values.Select(v =>
                                 // Sample: "DOMAIN\Domain Users" => "Domain Users"
                                 Regex.Replace(v.ToString(), ".*\\\\(.*)", "$1")
                         )
                             .Any(n => name.Equals(n, StringComparison.OrdinalIgnoreCase)))
                        {
                            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The current user successfully matched group name: {0} using path: {1}", name, path), "GetUserConfigFilePathFromMppingFileOrDefault");
                            return path;
                        }
                    }
                }

                Logger.LogMessage("No matching user configuration mapping was found", "GetUserConfigFilePathFromMppingFileOrDefault");

                return null;
            }
            finally
            {
                Logger.LogExit("Exit Method");
            }
        }

        /// <return>Returns the deployment configuration file path or NULL if either:
        /// 1) no mapping file is found 
        /// 2) no suitable entry could be matched
        /// </return>
        private static string GetDeploymentConfigFilePathFromMppingFileOrDefault(AppVApplication application)
        {
            Logger.LogEntry("Entering Method");
            try
            {
                // Check Mapping File for Deployment Configuration String
                FileInfo mappingFile = GetDynamicConfigMappingFileOrDefault(Path.GetDirectoryName(application.SourcePath));
                if (mappingFile == null)
                {
                    return null;
                }

                // Entries are read in file order and the first qualifying one wins.
                MatchCollection entries = ReadDynamicConfigMappingFileEntries(mappingFile);
                for (int i = 0; i < entries.Count; i++)
                {
                    // Same field extraction as the user lookup: absent groups become null and
                    // present ones are trimmed.
                    string packageGuid = (entries[i].Groups["PackageGuid"].Success) ? entries[i].Groups["PackageGuid"].Value.Trim() : null;
                    string name        = (entries[i].Groups["Name"].       Success) ? entries[i].Groups["Name"].       Value.Trim() : null;
                    string sid         = (entries[i].Groups["Sid"].        Success) ? entries[i].Groups["Sid"].        Value.Trim() : null;
                    string path        = (entries[i].Groups["Path"].       Success) ? entries[i].Groups["Path"].       Value.Trim() : null;

                    if (string.IsNullOrEmpty(packageGuid))
                    {
                        continue;
                    }
                    else if (!new Guid(packageGuid).Equals(new Guid(application.PackageGuid)))
                    {
                        continue;
                    }

                    // Only entries that name neither a user nor a group count as deployment
                    // entries; an entry carrying a name or SID is left to the user lookup.
                    if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(sid))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found suitable entry to use:'{0}' as it matches the package guid '{1}'", entries[i].Value, application.PackageGuid), "GetDeploymentConfigFilePathFromMppingFileOrDefault");
                        return path;
                    }
                }

                Logger.LogMessage("No matching user configuration mapping was found", "GetDeploymentConfigFilePathFromMppingFileOrDefault");
                return null;
            }
            finally
            {
                Logger.LogExit("GetDeploymentConfigFilePathFromMppingFileOrDefault");
            }
        }

        // Gets the mapping file closest to the specified directory by searching higher up in the directory parent hierarchy until one is found or it reaches the root
        private static FileInfo GetDynamicConfigMappingFileOrDefault(string packageDiectoryPath)
        {
            Logger.LogEntry("GetDynamicConfigMappingFileOrDefault");
            try
            {
               // The mapping file name is fixed; only the directory it is searched in changes.
               var sharedShareDirectory = new FileInfo(Path.Combine(packageDiectoryPath, "ctxAppVDynamicConfigurations.cfg"));

               // The search starts in the package folder itself, so a mapping file there takes
               // precedence over ones in parent folders.
               var currentDirectory = new DirectoryInfo(packageDiectoryPath);
               do
               {
                   sharedShareDirectory = new FileInfo(Path.Combine(currentDirectory.FullName, "ctxAppVDynamicConfigurations.cfg"));
                   if (sharedShareDirectory.Exists)
                   {
                       Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Found DynamicConfiguration mapping file: {0}", sharedShareDirectory.FullName), "GetDynamicConfigMappingFileOrDefault");
                       return sharedShareDirectory;
                   }
                   // Parent is null at the root, which ends the loop; for example "C:\pkgs\App"
                   // checks "C:\pkgs\App", then "C:\pkgs", then "C:\".
                   currentDirectory = currentDirectory.Parent;
               }
               while (currentDirectory != null);

               Logger.LogMessage("No DynamicConfiguration mapping file was found", "GetDynamicConfigMappingFileOrDefault");
               return null;
            }
            finally
            {
                Logger.LogExit("GetDynamicConfigMappingFileOrDefault");
            }
        }

        private static MatchCollection ReadDynamicConfigMappingFileEntries(FileInfo mappingFile)
        {
                Logger.LogMessage("Entering Method", "ReadDynamicConfigMappingFileEntries");
                try
                {
                    // The whole file is read into memory because the pattern is applied to the
                    // full text at once, not line by line.
                    string content = string.Empty;
                    using (StreamReader reader = mappingFile.OpenText())
                    {
                        content = reader.ReadToEnd();
                    }

                    // https://regex101.com/r/ULQwQr/4
                    Regex rx = new Regex(@"(?<PackageGuid>[0-9A-Fa-f]{8}[-]?(?:[0-9A-Fa-f]{4}[-]?){3}[0-9A-Fa-f]{12})_?(?<Name>\w*[\s]\w*)?(?<Sid>|S-\d-\d+-(\d+-){1,14}\d+)?\s*:\s*(?<Path>.*)");
                    // The pattern takes a package GUID with optional hyphens, an optional
                    // underscore, an optional name that holds one whitespace character, an
                    // optional SID of the form "S-n-...", then a colon and the rest of the line as
                    // the path.
                    MatchCollection matches = rx.Matches(content);

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Entries found in mapping file: {0}", matches.Count), "ReadDynamicConfigMappingFileEntries");

                    return matches;
                }
                finally
                {
                    Logger.LogExit("ReadDynamicConfigMappingFileEntries");
                }
            
        }

        private static Dictionary<SecurityIdentifier, NTAccount> getCurrentUserGroups()
        {
            // The user name is escaped so that characters with special meaning in LDAP filters
            // cannot change the filter. FindOne returns null when no user is found, in which case
            // no groups are returned.
            var searchFilter = new DirectorySearcher { Filter = string.Format(CultureInfo.CurrentCulture, "(&(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(Environment.UserName)) };

            //Get the current user object information
            var result = searchFilter.FindOne();
            if (result == null)
            {
                return new Dictionary<SecurityIdentifier, NTAccount>();
            }
            // The directory entry is needed because tokenGroups is a computed attribute that is
            // only filled when it is requested explicitly through RefreshCache.
            var entry = result.GetDirectoryEntry();

            //Load tokenGroups attribute
            entry.RefreshCache(new[] { "tokenGroups"} );

            // Keyed by group SID, with the translated domain-qualified account name as the value.
            var sids = new Dictionary<SecurityIdentifier, NTAccount>();

            // Each tokenGroups value is a binary SID, read from offset zero.
            for (int i = 0; i < entry.Properties["tokenGroups"].Count; ++i)
            {
                // Get the SID of the group this user belongs to using the SecurityIdentifier constructor.
                var sid = new SecurityIdentifier((byte[])entry.Properties["tokenGroups"][i], 0);

                try
                {
                    // Groups whose SID can't be translated, or that would repeat a key, are
                    // skipped by the catch, so the result may hold fewer groups than tokenGroups.
                    var acct = (NTAccount)sid.Translate(typeof(NTAccount));
                    sids.Add(sid, acct);
                }
                catch (Exception)
                {
                    //At times Translate API throws exception. Ignore those exceptions.
                    continue;
                }
            }

            return sids;
        }

        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned unchanged, which gives an empty sAMAccountName value
            // in the filter.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var escaped = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                // Each character that is special in LDAP filters is written as a backslash and two
                // lowercase hex digits: "*" becomes "\2a" and "(" becomes "\28".
                if (ch == '\\' || ch == '*' || ch == '(' || ch == ')' || ch == '\0')
                {
                    escaped.AppendFormat(CultureInfo.InvariantCulture, "\\{0:x2}", (int)ch);
                }
                else
                {
                    escaped.Append(ch);
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Decides whether the candidate file should replace the existing one, where a reference to
        /// a file that does not exist counts as no file.
        /// </summary>
        public static bool ConfigNeedsUpdating(FileSystemInfo existing, FileSystemInfo candidate)
        {
            // Reduces both arguments to null-or-existing, so the checks below only need null
            // tests.
            if ((existing != null) && !existing.Exists)
            {
                existing = null;
            }
            if ((candidate != null) && !candidate.Exists)
            {
                candidate = null;
            }

            // With neither file present there is nothing to copy or remove, so the answer is
            // false.
            if ((existing ?? candidate) == null)
            {
                return false;
            }

            // When exactly one is present the answer is true, whether it is a new candidate or a
            // stale existing copy.
            if ((existing == null) ^ (candidate == null))
            {
                return true;
            }

            // With both present, only a strictly newer candidate triggers an update; equal
            // timestamps return false.
            if (existing.LastWriteTimeUtc < candidate.LastWriteTimeUtc)
            {
                return true;
            }

            return false;
        }
    }
}
