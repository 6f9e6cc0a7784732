/*
 * Queries and changes App-V client package state, mostly by building App-V cmdlet text and passing
 * it to a RunScript, with every caller-supplied argument wrapped by QuoteArgument. Instance
 * methods use the RunScript kept by the base class, while the static ones take it as a parameter.
 * Some checks skip PowerShell and look at folders instead. The machine package root comes from the
 * PackageInstallationRoot client setting, and FastIsAppVPackageAddedToComputer caches it in a
 * static field. Per-user publishing is read from the user's roaming catalog folder. Script errors
 * are mostly only logged; TryUnpublishPackageForUser is the method that inspects them to choose
 * its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Security.Principal;
using System.Text;
using Obrotro.VirtApp.Vda.Common;
using Microsoft.Win32;
using Obrotro.VirtApp.Studio.PowerShellManager;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using System.Globalization;

namespace Obrotro.VirtApp.Vda.Common
{
    public class PowershellHelper : PowerShellRunner
    {
        /// <summary>
        /// The first two constants name the last key under HKLM\SOFTWARE\Policies\Obrotro. The
        /// other two are registry value names read under that key, not subkeys, despite their
        /// names.
        /// </summary>
        public const string ApplicationLibraryPolicyValue = "AppLibrary";
        public const string AppVServersPolicyValue = "AppVServers";
        public const string ApplicationLibraryPolicySubkey = "ApplicationStartDetails";
        private const string IsolationGroupPolicySubkey = "IsolationGroup";
        /// <summary>
        /// Static, so one cached package root is shared by every instance and thread. An empty
        /// value means it has not been fetched yet.
        /// </summary>
        static string _packageCatalogLocation = null;
        public PowershellHelper(RunScript runScript)
            : base(runScript)
        {
        }

        /// <summary>
        /// Escapes single quotes so the value stays one single-quoted PowerShell literal. A null
        /// becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? string.Empty) + "'";
        }

        /// <summary>
        /// Reads a multi-string policy value and returns its entries, or an empty list if the value
        /// is missing or cannot be read. No exception reaches the caller.
        /// </summary>
        public static List<string> GetRegistryBinaryObjectStrings(BlobType toFetch)
        {
            // Key and value chosen per type. AppVServers reads key AppVServers, value
            // ApplicationStartDetails. IsolationGroup reads key AppLibrary, value IsolationGroup.
            // Any other type reads key AppLibrary, value ApplicationStartDetails.
            string valueName = toFetch == BlobType.AppVServers ? AppVServersPolicyValue : ApplicationLibraryPolicyValue;
            string subkey    = toFetch == BlobType.IsolationGroup ? IsolationGroupPolicySubkey : ApplicationLibraryPolicySubkey;

            List<string> appvServersxml = new List<string>();
            try
            {
                // Returns null when the value is absent, which leaves the list empty.
                object valueObject = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\{0}", valueName), subkey, null);
                if (valueObject != null)
                {
                    // Only a multi-string value casts to string[]. Any other registry type throws
                    // before AddRange, so the catch returns an empty list.
                    appvServersxml.AddRange((string[])valueObject);
                }

            }
            catch (Exception)
            {
                return appvServersxml;
            }

            return appvServersxml;
        }

        /// <summary>
        /// Lazy iterator over the on-disk layout root\packageGuid\versionGuid. It yields one
        /// AppVApplication per version folder, with the last two arguments null. The setting lookup
        /// and directory reads run only when enumeration starts, so a missing root throws at that
        /// point.
        /// </summary>
        public IEnumerable<AppVApplication> ExistingPackages
        {
            get
            {
                string packagesLocation = GetAppVConfigurationSetting("PackageInstallationRoot");
                // An empty setting yields no packages rather than listing a relative path.
                if (!string.IsNullOrEmpty(packagesLocation))
                {
                    packagesLocation = Environment.ExpandEnvironmentVariables(packagesLocation);
                    DirectoryInfo packagesDirectoryInfo = new DirectoryInfo(packagesLocation);
                    foreach (DirectoryInfo packageDirectory in packagesDirectoryInfo.GetDirectories())
                    {
                        foreach (DirectoryInfo packageVersionDirectory in packageDirectory.GetDirectories())
                        {
                            yield return new AppVApplication(packageDirectory.Name, packageVersionDirectory.Name, null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the query finds the package. When versionGuid is empty on entry, it is
        /// filled with the version actually found.
        /// </summary>
        public static bool IsPublishedForUser(string packageGuid, ref string versionGuid, RunScript runScript)
        {
            Logger.LogEntry();
            try
            {
                // This query leaves out -All, unlike IsAppVPackagedAddedToComputer.
                string psScript = string.Format(CultureInfo.CurrentCulture, "Get-AppvClientPackage -PackageId {0}", QuoteArgument(packageGuid));
                if (!string.IsNullOrEmpty(versionGuid))
                {
                    psScript += string.Format(CultureInfo.CurrentCulture, " -VersionId {0}", QuoteArgument(versionGuid));
                }
                else
                {
                    Logger.LogMessage("No versionID was sent to Get-AppVClientPackage");
                }
            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Calling Pipeline Invoke for script {0}", psScript));

                var errors = new List<string>();
                // Invoke replaces the pre-built list through out. Errors are only logged and never
                // change the result.
                var packages = runScript.Invoke(psScript, out errors);
                errors.ForEach(errorMessage => Logger.LogMessage(errorMessage));

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The Package count is {0}", packages.Count));
                if (0 < packages.Count)
                {
                    // Uses only the first result. Its VersionId must be a boxed Guid, or the
                    // unboxing cast throws out of the method.
                    Guid actualPackageVersionGuid = (Guid)(packages[0].Properties["VersionId"]).Value;
                    versionGuid = string.IsNullOrEmpty(versionGuid)
                                        ? actualPackageVersionGuid.ToString()
                                        : versionGuid;
                    // Compares case-insensitively against the Guid's hyphenated text. A caller
                    // value such as "{...}" with braces therefore counts as different; this is
                    // only logged, and the method still returns true.
                    if (!string.IsNullOrEmpty(versionGuid) && !actualPackageVersionGuid.ToString().Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Diffirent version id returned in package sync status check. Package indicated itself as version {0} while we expected it to be {1}", actualPackageVersionGuid.ToString(), versionGuid));
                    }

                    return true;
                }

                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Unpublishes without -UserSID.
        /// </summary>
        public bool TryUnpublishPackageForUser(string packageGuid, string versionGuid)
        {
            return TryUnpublishPackageForUser(packageGuid, versionGuid, null);
        }

        /// <summary>
        /// Returns true when the package ends up not published: either the cmdlet succeeded, or it
        /// reported "not published" by message text or code 0200000509. Returns false for any other
        /// error or exception, which the messages treat as blocking removal.
        /// </summary>
        public bool TryUnpublishPackageForUser(string packageGuid, string versionGuid, string userSid)
        {
            string psScript = string.Format(CultureInfo.InvariantCulture,
                "Unpublish-AppvClientPackage -PackageId {0} -VersionId {1}", QuoteArgument(packageGuid), QuoteArgument(versionGuid));
            // A null or empty SID leaves the command without -UserSID.
            if (!string.IsNullOrEmpty(userSid))
            {
                psScript = string.Format(CultureInfo.InvariantCulture, "{0} -UserSID {1}", psScript, QuoteArgument(userSid));
            }

            // Initialised so the catch block always has a list to iterate. Because errors is
            // passed by out, anything Invoke assigned before throwing is still visible there.
            List<string> errors = new List<string>();
            try
            {
                RunScript.Invoke(psScript, out errors);
                if (errors.Any())
                {
                    // "Not published" errors count as success, so repeating the unpublish does not
                    // block later cleanup.
                    if (errors.Any(e => e.Contains("package is not published to the target of the operation") || e.Contains("0200000509")))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                            "Package '{0} {1}' is not published to user'",packageGuid,versionGuid));
                        return true;
                    }

                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                        "There were errors while trying to unpublished package '{0} {1}'. Aborting the package cleanup process until next time", packageGuid, versionGuid));
                    return false;
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                    "Successfully unpublished package '{0} {1}'", packageGuid, versionGuid));
                return true;
            }
            catch (Exception ex )
            {
                // The same "not published" text or code in an exception also returns true, though
                // it is logged as an error.
                if (ex.Message.Contains("package is not published to the target of the operation") || ex.Message.Contains("0200000509"))
                {
                    Logger.LogError(string.Format(CultureInfo.InvariantCulture,
                        "Failed to unpublish package '{0}'. Not attempting to remove or delete until this operation is successful", packageGuid), ex);
                    
                    return true;
                }

                Logger.LogMessage(string.Format(CultureInfo.CurrentCulture,
                    "Failed to unpublish package '{0} {1}' - {2}. Not attempting to remove or delete until this operation is successful", packageGuid, versionGuid, ex.Message));

                // Lists the script errors collected before the failure.
                foreach (var error in errors)
                {
                    Logger.LogError(error, null);
                }

                return false;
            }
        }

        /// <summary>
        /// Checks only whether root\packageGuid\versionGuid exists, with no cmdlet query after the
        /// first root lookup. For root "C:\Pkgs", guid "a" and version "b", it checks
        /// "C:\Pkgs\a\b".
        /// </summary>
        public bool FastIsAppVPackageAddedToComputer(string packageGuid, string versionGuid)
        {
            // Fetches the setting only while the cache is empty. An empty answer leaves it empty,
            // so the next call asks again.
            _packageCatalogLocation = string.IsNullOrEmpty(_packageCatalogLocation) ? GetAppVConfigurationSetting("PackageInstallationRoot") : _packageCatalogLocation;
            // Expansion runs on every call, and the expanded text is stored back into the shared
            // cache.
            _packageCatalogLocation = Environment.ExpandEnvironmentVariables(_packageCatalogLocation);
            string packageDirectory = Path.Combine(_packageCatalogLocation,
                string.Format(CultureInfo.CurrentCulture, "{0}\\{1}", packageGuid, versionGuid));
            bool doesExist = Directory.Exists(packageDirectory);

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                "Package Guid={0} Version={1} exists at package catalog ('{2}') = {3}", packageGuid,
                versionGuid, packageDirectory, doesExist));

            return doesExist;
        }

        /// <summary>
        /// Same flow as IsPublishedForUser, but -All makes the query cover packages added to the
        /// computer. versionGuid is filled the same way when empty.
        /// </summary>
        public static bool IsAppVPackagedAddedToComputer(string packageGuid, ref string versionGuid, RunScript runScript)
        {
            Logger.LogEntry();
            try
            {
                string psScript = string.Format(CultureInfo.CurrentCulture, "Get-AppvClientPackage -All -PackageId {0}", QuoteArgument(packageGuid));
                if (!string.IsNullOrEmpty(versionGuid))
                {
                    psScript += string.Format(CultureInfo.CurrentCulture, " -VersionId {0}", QuoteArgument(versionGuid));
                }
                else
                {
                    Logger.LogMessage("No versionID was sent to Get-AppVClientPackage");
                }

                Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "Calling Pipeline Invoke for script {0}", psScript));

                List<string> errors = new List<string>();
                var packages = runScript.Invoke(psScript, out errors);
                errors.ForEach(errorMessage => Logger.LogMessage(errorMessage));

                Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "The Package count is {0}", packages.Count));
                
                // As in IsPublishedForUser, only the first result is read, and a version mismatch
                // is only logged.
                if (0 < packages.Count)
                {
                    Guid actualPackageVersionGuid = (Guid) (packages[0].Properties["VersionId"]).Value;
                    versionGuid = string.IsNullOrEmpty(versionGuid) 
                                        ? actualPackageVersionGuid.ToString() 
                                        : versionGuid;
                    if (!string.IsNullOrEmpty(versionGuid) && !actualPackageVersionGuid.ToString().Equals(versionGuid, StringComparison.CurrentCultureIgnoreCase))
                    {
                        Logger.LogMessage(string.Format(CultureInfo.CurrentCulture,
                            "Diffirent version id returned in package sync status check. Package indicated itself as version {0} while we expected it to be {1}",
                            actualPackageVersionGuid.ToString(), versionGuid));
                    }

                    return true;
                }

                return false;
            }
            finally
            {
                Logger.LogExit();
            }
        }


        /// <summary>
        /// Returns the setting's Value as text, or an empty string when no result carries a Value
        /// property. Script errors are ignored.
        /// </summary>
        public string GetAppVConfigurationSetting(string setting)
        {
            // Rejects empty as well as null.
            if (string.IsNullOrEmpty(setting)) throw new ArgumentNullException("setting");

            string psScript = string.Format(CultureInfo.CurrentCulture, "Get-AppVClientConfiguration {0}", QuoteArgument(setting));

            List<string> errors;
            var settings = RunScript.Invoke(psScript, out errors);

            string value = string.Empty;
            // Scans every returned object, so if several carry a property named exactly "Value",
            // the last one wins. A null Value would throw at ToString.
            foreach (PSObject item in settings)
            {
                foreach (PSPropertyInfo property in item.Properties)
                {
                    if (property.Name.Equals("Value"))
                    {
                        value = property.Value.ToString();
                    }
                }
            }

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Got '{0}' as value for setting '{1}'", value, setting));
            return value;
        }

        /// <summary>
        /// True when the cmdlet returns at least one publishing server object. Errors are ignored,
        /// so a failing query also gives false.
        /// </summary>
        public bool HasAppVPublishingServerConfigured()
        {
            List<string> errors = new List<string>();
            bool isConfigured = RunScript.Invoke("Get-AppVPublishingServer", out errors).Any();

            Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Publishing Server Configured = {0}", isConfigured));
            return isConfigured;
        }

        /// <summary>
        /// Decides publish state from the user's roaming App-V catalog folder instead of a cmdlet.
        /// It expands %appdata% with that user's token so the path points into their profile.
        /// </summary>
        public static bool IsPublishedToUser(AppVApplication package, NTAccount user)
        {
            Logger.LogEntry();
            try
            {
                bool isPublished;

                // Use impersonation to expand environment strings in proper profile
                var userPackageCatalogLocation = @"%appdata%\Microsoft\AppV\Client\Catalog\Packages";
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                    "UserPackageCatalogLocation = '{0}'", userPackageCatalogLocation));

                var username = Regex.Replace(user.ToString(), @".*\\(.*)", "$1");
                var domain = Regex.Replace(user.ToString(), @"(.*)\\.*", "$1");
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                    "username = '{0}' domain = '{1}'", username, domain));
                // The identity is built from a user@domain principal name; its token is used only
                // for the expansion below. Disposing it releases the token.
                using (WindowsIdentity identity = new WindowsIdentity(string.Format(CultureInfo.CurrentCulture,
                    "{0}@{1}", username, domain)))
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                        "Successfully impersonated username = '{0}@{1}'", username, domain));
                    // The expanded path must fit the 256-character buffer passed as the capacity.
                    StringBuilder impersonatedPackageCatalogPath = new StringBuilder(256);
                    StringBuilder packageCatalogPath = new StringBuilder(userPackageCatalogLocation);
                    NativeMethods.ExpandEnvironmentStringsForSpecificUser(identity.Token, packageCatalogPath,
                        impersonatedPackageCatalogPath,
                        impersonatedPackageCatalogPath.Capacity);
                    userPackageCatalogLocation = impersonatedPackageCatalogPath.ToString();

                    // The doubled braces in the format produce braced GUID folder names. Guid "a"
                    // and version "b" give "...\Packages\{a}\{b}".
                    var expectedPackageRootFolder = Path.Combine(userPackageCatalogLocation,
                        string.Format(CultureInfo.CurrentCulture, @"{{{0}}}\{{{1}}}",
                            package.PackageGuid, package.VersionGuid));

                    // Published means that version folder exists in the user's catalog.
                    isPublished = Directory.Exists(expectedPackageRootFolder);
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                        "publish path to look for is '{0}'", expectedPackageRootFolder));
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture,
                    "isPublished for user '{0}\\{1}'= '{2}'", domain, username, isPublished));

                return isPublished;
            }
            finally
            {
                Logger.LogExit();
            }
        }

        /// <summary>
        /// Lazy iterator: the wmic query runs when enumeration starts. It yields the SIDs of
        /// enabled, non-local accounts, one per output object.
        /// </summary>
        public IEnumerable<string> GetUserSids()
        {
            var psScript = @"wmic userAccount Where ""LocalAccount = 'FALSE' and Disabled = 'FALSE'"" get sid";
            List<string> errors;
            var sidObjects = RunScript.Invoke(psScript, out errors);

            foreach (PSObject sidObject in sidObjects)
            {
                var sid = sidObject.ToString().Trim();
                // Output lines are trimmed. Blank lines and the "SID" column header are dropped.
                if (!string.IsNullOrEmpty(sid) && !sid.Equals("SID", StringComparison.OrdinalIgnoreCase))
                {
                    yield return sidObject.ToString().Trim();
                }
            }
        }
    }
}
