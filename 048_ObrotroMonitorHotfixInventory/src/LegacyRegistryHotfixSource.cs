/*
 * Builds hotfix records from a registry layout where each hotfix is a value, not a subkey, under
 * the hotfix key in HKEY_LOCAL_MACHINE. GetHotfixes runs GetHotfixesFrom for the 32-bit view and,
 * on a 64-bit OS, the 64-bit view, then joins the two lists. For each value whose name parses as a
 * GUID, GetHotfixesFrom finds the patched component's name and version through the base class's
 * Uninstall-key lookups and takes the hotfix name from the value's data. Any exception during
 * enumeration is logged and rethrown, so one bad entry ends the whole read.
 */
using System;
using System.Collections.Generic;
using Obrotro.Monitor.Common;
using Microsoft.Win32;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// Gets the registry path constants, lookup helpers and null-safe trace methods from
    /// SharedRegistryHotfixSourceBase; only GetHotfixes is overridden.
    /// </summary>
    public class LegacyRegistryHotfixSource : SharedRegistryHotfixSourceBase
    {
        /// <summary>
        /// Initializes an instance of the LegacyRegistryHotfixSource class with no connection string and a logger for output.
        /// </summary>
        /// <param name="logger"></param>
        public LegacyRegistryHotfixSource(ILog logger) :
            base (logger)
        {
        }

        /// <summary>
        /// The two views' lists are joined without de-duplication, so a GUID present in both views
        /// yields two records.
        /// </summary>
        public override IEnumerable<IHotfixRecord> GetHotfixes()
        {
            List<IHotfixRecord> hotfixes = new List<IHotfixRecord>();

            TraceMsg("LegacyRegistryHotfixSoruce() retreiving hotfixes at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());

            // The 32-bit view is read first, so its records come first in the result. On a 32-bit
            // OS only the 32-bit view is read, since both views map to the same key there.
            List<IHotfixRecord> tmpHotfixes = GetHotfixesFrom(RegistryView.Registry32);
            List<IHotfixRecord> hotfixes2 = Environment.Is64BitOperatingSystem ? GetHotfixesFrom(RegistryView.Registry64) : new List<IHotfixRecord>();

            // hotfixes becomes the same list object as tmpHotfixes, so the AddRange below also
            // extends the returned list; the list created at the declaration is no longer
            // referenced.
            hotfixes = tmpHotfixes;
            tmpHotfixes.AddRange(hotfixes2);

            TraceMsg("LegacyRegistryHotfixSoruce() Bdone at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());
            return hotfixes;
        }

        /// <summary>
        /// Reads one registry view and returns an empty list if the hotfix key is absent there.
        /// Both the inner and the outer catch log and rethrow, so a failure on one value is logged
        /// twice and ends the read with no partial result.
        /// </summary>
        public List<IHotfixRecord> GetHotfixesFrom(RegistryView registryView)
        {
            TraceMsg("LegacyRegistryHotfixSoruce() retreiving {0} hotfixes at {1} ({2} utc)", registryView.ToString(), DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());

            List<IHotfixRecord> hotfixes = new List<IHotfixRecord>();

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                {
                    using (RegistryKey hotfixKey = baseKey.OpenSubKey(HOTFIX_REGISTRY_PATH))
                    {
                        if (hotfixKey != null)
                        {
                            TraceMsg("Opened key '{0}'", HOTFIX_REGISTRY_PATH);
                            // In this layout the hotfixes are the value names of the key; its
                            // subkeys are not examined.
                            foreach (string subKeyName in hotfixKey.GetValueNames())
                            {
                                TraceMsg("    Examining value name: {0}", subKeyName);
                                try
                                {
                                    // A value name that is not a GUID is logged and skipped; no
                                    // record is made for it.
                                    if (Guid.TryParse(subKeyName, out Guid productGuid))
                                    {
                                        TraceMsg("  Subkey is a valid guid");

                                        IHotfixRecord hotfixInfo = new HotfixRecord()
                                        {
                                            HotfixPackageGuid = productGuid
                                        };

                                        TraceMsg("  Populating hotfix information");
                                        
                                        TraceMsg("  Getting target component name");

                                        // We may _still_ need to get these values ourselves
                                        string legacyTargetComponentName = null;
                                        string wow64TargetComponentName = null;
                                        // The component lookups query both registry views whatever
                                        // registryView is: each opens the Uninstall subkey named
                                        // by the GUID in braces format and reads DisplayName,
                                        // returning null if the key or a string value is missing.
                                        legacyTargetComponentName = GetPatchedComponentNameFromPatchGuid(productGuid, RegistryView.Registry32);
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            wow64TargetComponentName = GetPatchedComponentNameFromPatchGuid(productGuid, RegistryView.Registry64);
                                        }

                                        // The 64-bit answer wins when it is not null. Example: the
                                        // 64-bit lookup returns null and the 32-bit one returns a
                                        // name, so the 32-bit name is used; on a 32-bit OS wow64
                                        // stays null and the 32-bit lookup always decides. If both
                                        // are null the field stays null.
                                        hotfixInfo.HotfixTargetComponent = wow64TargetComponentName ?? legacyTargetComponentName;
                                        TraceMsg("      = '{0}'", hotfixInfo.HotfixTargetComponent);
                                                    
                                        TraceMsg("  Getting target component version");
                                        string legacyTargetComponentVersion = null;
                                        string wow64TargetComponentVersion = null;

                                        // Same lookup and 64-bit-first preference as the name, but
                                        // reading DisplayVersion.
                                        legacyTargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(productGuid, RegistryView.Registry32);
                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            wow64TargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(productGuid, RegistryView.Registry64);
                                        }
                                        hotfixInfo.HotfixTargetComponentVersion = wow64TargetComponentVersion ?? legacyTargetComponentVersion;

                                        TraceMsg("      = '{0}'", hotfixInfo.HotfixTargetComponentVersion);

                                        TraceMsg("        Attempting to get value {0}", subKeyName);

                                        // We need product guid and value names to get these items
                                        object propertyValue = hotfixKey.GetValue(subKeyName);

                                        // Only string data becomes HotfixName; a non-string value
                                        // such as a DWORD leaves it null.
                                        if (propertyValue is string s && propertyValue != null)
                                        {
                                            TraceMsg("            {0} = {1}", subKeyName, s);
                                            hotfixInfo.HotfixName = s;
                                        }
                                        else
                                        {
                                            TraceErr("            No value exists; ignoring");
                                        }

                                        // The record is added even when name, component or version
                                        // could not be found; only the GUID is certain to be set.
                                        hotfixes.Add(hotfixInfo);
                                    }
                                    else
                                    {
                                        TraceErr("    Subkey name {0} is not valid guid", subKeyName);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    TraceErr("Unexpected error getting hotfix information: {0}", ex.ToString());
                                    throw;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceErr("Unexpected error getting hotfix information: {0}", ex.ToString());
                throw;
            }

            return hotfixes;
        }
    }
}
