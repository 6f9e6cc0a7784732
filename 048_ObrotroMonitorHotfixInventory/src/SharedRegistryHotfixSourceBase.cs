using Microsoft.Win32;
using Obrotro.Monitor.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// Base class for HotfixRecord management performed via the windows registry.
    /// </summary>
    public class SharedRegistryHotfixSourceBase : IHotfixInformationSource, ILog
    {
        public const string HOTFIX_REGISTRY_VALUE_NAME = "HotfixName";
        public const string HOTFIX_REGISTRY_VALUE_KB_ARTICLE = "HotfixArticle";
        public const string HOTFIX_REGISTRY_VALUE_FILENAME = "HotfixFileName";
        public const string HOTFIX_REGISTRY_VALUE_FORMAT = "HotfixFileFormat";
        public const string HOTFIX_REGISTRY_VALUE_VERSION = "HotfixVersion";
        public const string UNINSTALL_VALUE_COMPONENT_NAME = "DisplayName";
        public const string UNINSTALL_VALUE_COMPONENT_VERSION = "DisplayVersion";
        public const string HOTFIX_MSP_PATCH_CODE = "PatchCode";
        public const string HOTFIX_FILE_TYPE_MSP = "MSP";
        protected const string HOTFIX_REGISTRY_PATH = @"SOFTWARE\Obrotro\RalveVan\Hotfixes";
        protected const string HOTFIX_LEGACY_MSP_REGISTRY_PATH = @"SOFTWARE\Obrotro\ProductCodes\Hotfixes";
        public const string REGEX_ARTICLE_PATTERN = @"^CTX(\d{5}|\d{6})$";

        public const string URL_ARTICLE_BASE_FORMAT = "/article/{0}";
        public const string URL_SCHEME = "http";
        public const string URL_SERVER = "support.vendor.example";




        /// <summary>
        /// Allows easy mapping of registry_value_name into the HotfixInformation object.
        /// </summary>
        public static Dictionary<string, Action<IHotfixRecord, string, ILog>> RegistryValueAdapters = new Dictionary<string, Action<IHotfixRecord, string, ILog>>()
        {
            { SharedRegistryHotfixSourceBase.HOTFIX_REGISTRY_VALUE_NAME, (r,v,l)=>r.HotfixName = v },
            { SharedRegistryHotfixSourceBase.HOTFIX_REGISTRY_VALUE_KB_ARTICLE, (r,v,l)=>r.HotfixArticle = SharedRegistryHotfixSourceBase.ValidateArticleId(v,l) },
            { SharedRegistryHotfixSourceBase.HOTFIX_REGISTRY_VALUE_FILENAME, (r,v,l)=>r.HotfixFileName = v },
            { SharedRegistryHotfixSourceBase.HOTFIX_REGISTRY_VALUE_FORMAT, (r,v,l)=>r.HotfixFileFormat = v },
            { SharedRegistryHotfixSourceBase.HOTFIX_REGISTRY_VALUE_VERSION, (r,v,l)=>r.HotfixVersion = v }
        };

        /// <summary>
        /// Initialize a SharedRegistryHotfixSourceBase instance with a log interface.
        /// </summary>
        /// <param name="logger"></param>
        public SharedRegistryHotfixSourceBase(ILog logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Returns no hotfixes; sub objects override this.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerable<IHotfixRecord> GetHotfixes()
        {
            return new List<IHotfixRecord>();
        }

        /// <summary>
        /// Computes a hash of all known hotfix information contained within the given IHotfixRecord list.
        /// </summary>
        /// <param name="hotfixes"></param>
        /// <returns></returns>
        public string ComputeHash(IEnumerable<IHotfixRecord> hotfixes)
        {
            return HashSupport.ComputeHash(hotfixes);
        }
        

        #region Logger Methods
        public void TraceMsg(string logLine, params object[] replacementParameters)
        {
            if (Logger != null)
                Logger.TraceMsg(logLine, replacementParameters);
        }
        public void TraceErr(string logLine, params object[] replacementParameters)
        {
            if (Logger != null)
                Logger.TraceErr(logLine, replacementParameters);
        }
        public void TraceEntryExit(string logLine, params object[] replacementParameters)
        {
            if (Logger != null)
                Logger.TraceEntryExit(logLine, replacementParameters);
        }
        #endregion


        #region Utility Methods
        /// <summary>
        /// Returns the correct registry hive for an MSI patch
        /// </summary>
        /// <param name="componentGuid">guid to search for</param>
        /// <param name="view">Registry hive view to search within</param>
        /// <returns>path of registry hive containing the information</returns>
        public static RegistryKey UninstallRegistryHiveFromGuid(Guid componentGuid, RegistryView view)
        {
            // The approach used in this function is a subtlely different one than that used in the PowerShell.
            // In PowerShell, the uninstall hive location is identified based on the DisplayName.  
            // Here, it's based on the product bitness (given that the patch is not agnostic in this regard)
            // This gives us superior decision ability, but it's reliant on the underlying meaning of the guid
            // that has been targeted to determine this.
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        }

        /// <summary>
        /// Gets the path of the registry hive containing the child patch indicated by the legacy patch.
        /// </summary>
        /// <param name="hotfixName">Name of the legacy patch.</param>
        /// <param name="mspGuid">Product Guid of the legacy patch.</param>
        /// <param name="view">Location within the registry to search for.</param>
        /// <returns>Path within the registry to the located hotfix.</returns>
        public static RegistryKey UninstallRegistryHiveFromMspHotfixNameAndGuid(string hotfixName, Guid mspGuid, RegistryView view)
        {
            // The approach used in this function is a subtlely different one than that used in the PowerShell.
            // In PowerShell, the uninstall hive location is identified based on the DisplayName.  
            // Here, it's based on the product bitness (given that the patch is not agnostic in this regard)
            // This gives us superior decision ability, but it's reliant on the underlying meaning of the guid
            // that has been targeted to determine this.
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
        }
        /// <summary>
        /// Creates a registry location from a given uninstall name.  This is used for building a location within the registry.
        /// </summary>
        /// <param name="uninstallName">Uninstall name to get the location of.</param>
        /// <returns>The registry location.</returns>
        public static string UninstallRegistryLocationFromName(string uninstallName)
        {
            return string.Format(CultureInfo.InvariantCulture, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{0}", uninstallName);
        }

        /// <summary>
        /// Converts a given componentGuid into a registry location and then creates a registry location from that name.  
        /// </summary>
        /// <param name="componentGuid">The actual identity of the component.</param>
        /// <returns>The registry location.</returns>
        public static string UninstallRegistryLocationFromGuid(Guid componentGuid)
        {
            // The "B" format gives a braced guid such as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx},
            // which is the form of the uninstall subkey names.
            return UninstallRegistryLocationFromName(componentGuid.ToString("B"));
        }

        /// <summary>
        /// Gets the component name associated with a given product guid from the uninstall data.
        /// </summary>
        /// <param name="componentGuid">The actual identity of the component.</param>
        /// <param name="view">Registry view to search within.</param>
        /// <returns>The actual display name of the identified component in the registry.</returns>
        public static string GetPatchedComponentNameFromPatchGuid(Guid componentGuid, RegistryView view)
        {
            // Patch information is contained within the registry
            string uninstallRegistryLocation = UninstallRegistryLocationFromGuid(componentGuid);
            using (RegistryKey uninstallRegistryHive = UninstallRegistryHiveFromGuid(componentGuid, view))
            {
                using (RegistryKey patchCodeInfo = uninstallRegistryHive.OpenSubKey(uninstallRegistryLocation))
                {
                    if (patchCodeInfo != null)
                    {
                        // product name is in UNINSTALL_VALUE_COMPONENT_NAME
                        object propertyValue = patchCodeInfo.GetValue(UNINSTALL_VALUE_COMPONENT_NAME);
                        
                        // A missing key, a missing value or non-string data all yield null, which
                        // callers use to fall back to the other view.
                        if (propertyValue != null)
                        {
                            string s = propertyValue as string;
                            if (s != null)
                                return s;
                        }

                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the component name patched by a legacy hotfix -- patches that do not format themselves as a modern patch.
        /// </summary>
        /// <param name="hotfixName">Name of the legacy hotfix.</param>
        /// <param name="mspGuid">Guid of the legacy hotfix.</param>
        /// <param name="view">Registry location to search.</param>
        /// <returns>A string containing the value of the display name stored on the component if found.  Null if not found.</returns>
        public static string GetPatchedComponentNameFromMspHotfixNameAndGuid(string hotfixName, Guid mspGuid, RegistryView view)
        {
            // if the HotfixFileFormat is MSP then indexing variant uses a different hive
            string newPatchRegistryLocation = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", HOTFIX_LEGACY_MSP_REGISTRY_PATH, hotfixName);
            // The hotfix name is used as a subkey of the ProductCodes path. Its guid-named
            // children each carry a PatchCode, and the one equal to mspGuid identifies the
            // product.
            using (RegistryKey patchCodeInfo = UninstallRegistryHiveFromMspHotfixNameAndGuid(hotfixName, mspGuid, view).OpenSubKey(newPatchRegistryLocation))
            {
                if (patchCodeInfo != null)
                {
                    // iterate through all subkeys to find only the appropriate ones
                    foreach (string subKeyName in patchCodeInfo.GetSubKeyNames())
                    {
                        if (Guid.TryParse(subKeyName, out Guid foundPatchGuid))
                        {
                            using (RegistryKey subKeyInfo = patchCodeInfo.OpenSubKey(subKeyName))
                            {
                                if (subKeyInfo != null)
                                {
                                    object oPatchCodeAsString = subKeyInfo.GetValue(HOTFIX_MSP_PATCH_CODE);
                                    string patchCodeAsString = oPatchCodeAsString as string;
                                    // Guid.TryParse accepts braced and unbraced forms alike, so
                                    // the text format of the PatchCode value does not matter.
                                    if (oPatchCodeAsString != null && !string.IsNullOrWhiteSpace(patchCodeAsString) && Guid.TryParse(patchCodeAsString, out Guid patchCode))
                                    {
                                        // element is valid and is found
                                        if (mspGuid == patchCode)
                                        {
                                            // product name is in UNINSTALL_VALUE_COMPONENT_NAME
                                            string componentName = GetPatchedComponentNameFromPatchGuid(foundPatchGuid, view);
                                            
                                            if (componentName == null)
                                            {
                                                // The product may sit in the other bitness view, so
                                                // that view is tried once before giving up. The
                                                // first matching child ends the search even when
                                                // both views miss.
                                                componentName = GetPatchedComponentNameFromPatchGuid(foundPatchGuid, view == RegistryView.Registry32 ? RegistryView.Registry64 : RegistryView.Registry32);
                                            }

                                            return componentName;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the component version from a given collection of bits.  
        /// </summary>
        /// <param name="componentGuid">Product Guid of the patch.</param>
        /// <param name="view">Registry location to search.</param>
        /// <returns>The version of the component present on the machine.</returns>
        public static string GetPatchedComponentVersionFromPatchGuid(Guid componentGuid, RegistryView view)
        {
            // Patch information is contained within the registry
            string uninstallRegistryLocation = UninstallRegistryLocationFromGuid(componentGuid);
            using (RegistryKey uninstallRegistryHive = UninstallRegistryHiveFromGuid(componentGuid, view))
            {
                using (RegistryKey patchCodeInfo = uninstallRegistryHive.OpenSubKey(uninstallRegistryLocation))
                {
                    if (patchCodeInfo != null)
                    {
                        // product version is in UNINSTALL_VALUE_COMPONENT_VERSION
                        object propertyValue = patchCodeInfo.GetValue(UNINSTALL_VALUE_COMPONENT_VERSION);

                        if (propertyValue != null)
                        {
                            string s = propertyValue as string;
                            if (s != null)
                                return s;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the component version of a legacy hotfix -- patches that do not format themselves as a modern patch.
        /// </summary>
        /// <param name="hotfixName">Name of the legacy hotfix.</param>
        /// <param name="mspGuid">Guid of the legacy hotfix.</param>
        /// <param name="view">Registry location to search.</param>
        /// <returns>A string containing the value of the display version stored on the component if found.  Null if not found.</returns>
        public static string GetPatchedComponentVersionFromMspHotfixNameAndGuid(string hotfixName, Guid mspGuid, RegistryView view)
        {
            // if the HotfixFileFormat is MSP then indexing variant uses a different hive
            string newPatchRegistryLocation = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", HOTFIX_LEGACY_MSP_REGISTRY_PATH, hotfixName);
            using (RegistryKey patchCodeInfo = UninstallRegistryHiveFromMspHotfixNameAndGuid(hotfixName, mspGuid, view).OpenSubKey(newPatchRegistryLocation))
            {
                if (patchCodeInfo != null)
                {
                    // iterate through all subkeys to find only the appropriate ones
                    foreach (string subKeyName in patchCodeInfo.GetSubKeyNames())
                    {
                        // subkeys that are GUIDs will point to the patch _details_
                        if (Guid.TryParse(subKeyName, out Guid foundPatchGuid))
                        {
                            using (RegistryKey subKeyInfo = patchCodeInfo.OpenSubKey(subKeyName))
                            {
                                if (subKeyInfo != null)
                                {
                                    object oPatchCodeAsString = subKeyInfo.GetValue(HOTFIX_MSP_PATCH_CODE);
                                    string patchCodeAsString = oPatchCodeAsString as string;
                                    if (oPatchCodeAsString != null && !string.IsNullOrWhiteSpace(patchCodeAsString) && Guid.TryParse(patchCodeAsString, out Guid patchCode))
                                    {
                                        // 'patch code' indicated by the legacy patch key must match the hotfix guid.
                                        if (mspGuid == patchCode)
                                        {
                                            // product version is in UNINSTALL_VALUE_COMPONENT_VERSION
                                            string componentVersion = GetPatchedComponentVersionFromPatchGuid(foundPatchGuid, view);

                                            if (componentVersion == null)
                                            {
                                                // This does the same cross-view fallback as the name
                                                // lookup, so the name and version for one hotfix
                                                // come from the same product guid.
                                                componentVersion = GetPatchedComponentVersionFromPatchGuid(foundPatchGuid, view == RegistryView.Registry32 ? RegistryView.Registry64 : RegistryView.Registry32);
                                            }
                                            return componentVersion;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Verifies that a given article is valid according to simple regex criteria.
        /// </summary>
        /// <param name="article">Article to validate.</param>
        /// <param name="logger">Logger for debug output.</param>
        /// <returns>The article verified as safe, or it throws an exception.</returns>
        public static string ValidateArticleId(string article, ILog logger)
        {
            if (string.IsNullOrWhiteSpace(article))
            {
                if (logger != null)
                {
                    logger.TraceErr("ValidateArticleId(): Article is null or empty.");
                }
                throw new ArgumentNullException("article");
            }

            // Requires "CTX" followed by exactly 5 or 6 digits and nothing else. For example,
            // CTX123456 passes, while ctx123456 and CTX1234 throw. The match is case-sensitive.
            Match articleMatch = Regex.Match(article, REGEX_ARTICLE_PATTERN);
            if (!articleMatch.Success)
            {
                if (logger != null)
                {
                    logger.TraceErr("ValidateArticleId(): Article '{0}' is not all digits.", article);
                }
                throw new ArgumentException("article id malformed");
            }

            return article;
        }

        /// <summary>
        /// Log interface for debug output.
        /// </summary>
        public ILog Logger { get; set; }
    }
    #endregion
}
