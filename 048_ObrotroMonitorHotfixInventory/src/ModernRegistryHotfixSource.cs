/*
 * Builds hotfix records from a registry layout where each hotfix is a subkey, named by its package
 * GUID, under the hotfix key in HKEY_LOCAL_MACHINE. GetHotfixes reads the 32-bit view and, on a
 * 64-bit OS, the 64-bit view, and returns the joined lists. For each subkey, the shared
 * RegistryValueAdapters table copies named string values into the record; HotfixFileFormat then
 * decides how the patched component is found: by the package GUID in the Uninstall key, or, for
 * MSP, through a ProductCodes entry whose PatchCode matches. Failures on one value or one subkey
 * are logged and skipped; only errors outside the subkey loop are rethrown.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.Monitor.Common;

namespace Obrotro.Monitor.HotfixInventory
{
    public class ModernRegistryHotfixSource : SharedRegistryHotfixSourceBase
    {
        /// <summary>
        /// Initializes an instance of the ModernRegistryHotfixSource class with no connection string and a logger for output.
        /// </summary>
        /// <param name="logger"></param>
        public ModernRegistryHotfixSource(ILog logger) :
            base (logger)
        {
        }

        /// <summary>
        /// Records come in 32-bit-view order, then 64-bit; a GUID present in both views yields two
        /// records.
        /// </summary>
        public override IEnumerable<IHotfixRecord> GetHotfixes()
        {
            List<IHotfixRecord> hotfixes = new List<IHotfixRecord>();

            TraceMsg("ModernRegistryHotfixSoruce() retreiving hotfixes at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());

            List<IHotfixRecord> tmpHotfixes = GetHotfixesFrom(RegistryView.Registry32);
            List<IHotfixRecord> hotfixes2 = Environment.Is64BitOperatingSystem ? GetHotfixesFrom(RegistryView.Registry64) : new List<IHotfixRecord>();

            // Aliases the returned list to tmpHotfixes, so the AddRange below extends it in place.
            hotfixes = tmpHotfixes;
            tmpHotfixes.AddRange(hotfixes2);

            TraceMsg("ModernRegistryHotfixSoruce() Bdone at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());
            return hotfixes;
        }

        /// <summary>
        /// hive selects the registry view for the hotfix key only; the component lookups below
        /// choose their own views. A missing hotfix key yields an empty list.
        /// </summary>
        public List<IHotfixRecord> GetHotfixesFrom(RegistryView hive)
        {
            TraceMsg("ModernRegistryHotfixSoruce() retreiving hotfixes from {0} at {1} ({2} utc)", hive.ToString(), DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());

            List<IHotfixRecord> hotfixes = new List<IHotfixRecord>();

            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, hive))
                {
                    using (RegistryKey hotfixKey = baseKey.OpenSubKey(HOTFIX_REGISTRY_PATH))
                    {
                        if (hotfixKey != null)
                        {
                            TraceMsg("Opened key '{0}'", HOTFIX_REGISTRY_PATH);
                            // Each subkey is handled inside its own try, so one unreadable or
                            // malformed subkey does not stop the rest.
                            foreach (string subKeyName in hotfixKey.GetSubKeyNames())
                            {
                                TraceMsg("    Examining subkey: {0}", subKeyName);

                                // Declared outside the try so the finally block can dispose it on
                                // every path.
                                RegistryKey productHotfixKey = null;
                                // Reset for every subkey; only the non-MSP branch clears it, and
                                // only when no component name is found.
                                bool addHotfixInfo = true;
                                try
                                {
                                    productHotfixKey = hotfixKey.OpenSubKey(subKeyName);
                                    // If OpenSubKey returns null, the subkey is skipped without a
                                    // log line.
                                    if (productHotfixKey != null)
                                    {
                                        TraceMsg("    Opened subkey: {0}", subKeyName);
                                        if (Guid.TryParse(subKeyName, out Guid productGuid))
                                        {
                                            TraceMsg("  Subkey is a valid guid");

                                            IHotfixRecord hotfixInfo = new HotfixRecord()
                                            {
                                                HotfixPackageGuid = productGuid
                                            };

                                            TraceMsg("  Populating hotfix information");

                                            TraceMsg("  Populating related fields");

                                            // Each adapter reads one value name and writes one
                                            // record property; a missing value leaves that
                                            // property null. Only HotfixArticle is checked:
                                            // ValidateArticleId throws on blank input or anything
                                            // not matching CTX plus five or six digits, so
                                            // CTX123456 passes and CTX1234 throws.
                                            foreach (var kvp in RegistryValueAdapters)
                                            {
                                                try
                                                {
                                                    TraceMsg("        Attempting to get value {0}", kvp.Key);

                                                    object propertyValue = productHotfixKey.GetValue(kvp.Key);

                                                    if (propertyValue is string s && propertyValue != null)
                                                    {
                                                        TraceMsg("            {0} = {1}", kvp, s);
                                                        kvp.Value(hotfixInfo, s, Logger);
                                                    }
                                                    else
                                                    {
                                                        TraceErr("            No value exists; ignoring");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // An adapter exception, such as a rejected article,
                                                    // is logged here and the loop goes on, leaving that
                                                    // property unset while the record is still built.
                                                    Logger.TraceErr("Attempt to retreive value {0} from product guid {1} failed with exception {2}", kvp.Key, productGuid, ex.ToString());
                                                }
                                            }

                                            // We may also need to resolve hotfixTargetComponent and Version on legacy OSes (when HotfixFileFormat isn't 'MSP')
                                            if (string.IsNullOrWhiteSpace(hotfixInfo.HotfixFileFormat) || hotfixInfo.HotfixFileFormat.ToUpperInvariant() != HOTFIX_FILE_TYPE_MSP)
                                            {
                                                // Reached when the format is blank or is anything
                                                // other than MSP after upper-casing, so msp and Msp
                                                // take the MSP branch instead.
                                                TraceMsg("  Getting target component name for MSI with file format name '{0}", hotfixInfo.HotfixFileFormat);

                                                // We may _still_ need to get these values ourselves
                                                string legacyTargetComponentName = null;
                                                string wow64TargetComponentName = null;
                                                // Looks up DisplayName under the Uninstall subkey
                                                // named by the package GUID, in both views.
                                                legacyTargetComponentName = GetPatchedComponentNameFromPatchGuid(productGuid, RegistryView.Registry32);
                                                if (Environment.Is64BitOperatingSystem)
                                                {
                                                    wow64TargetComponentName = GetPatchedComponentNameFromPatchGuid(productGuid, RegistryView.Registry64);
                                                }

                                                // The 64-bit result takes precedence, falling back
                                                // to the 32-bit one; on a 32-bit OS only the 32-bit
                                                // lookup is made.
                                                hotfixInfo.HotfixTargetComponent = wow64TargetComponentName ?? legacyTargetComponentName;

                                                // A non-MSP hotfix whose patched component cannot be
                                                // named in either view is dropped; the version
                                                // lookup below still runs, but its result is lost
                                                // with the record.
                                                if (String.IsNullOrWhiteSpace(hotfixInfo.HotfixTargetComponent))
                                                {
                                                    addHotfixInfo = false;
                                                }
                                                TraceMsg("    HotfixTargetComponentName  = '{0}' addHotfixInfo {1} ", hotfixInfo.HotfixTargetComponent, addHotfixInfo);

                                                TraceMsg("  Getting target component version");
                                                string legacyTargetComponentVersion = null;
                                                string wow64TargetComponentVersion = null;

                                                legacyTargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(productGuid, RegistryView.Registry32);
                                                if (Environment.Is64BitOperatingSystem)
                                                {
                                                    wow64TargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(productGuid, RegistryView.Registry64);
                                                }

                                                // Same 64-bit-first preference for DisplayVersion; a
                                                // null version does not drop the record.
                                                hotfixInfo.HotfixTargetComponentVersion = wow64TargetComponentVersion ?? legacyTargetComponentVersion;

                                                TraceMsg("      = '{0}'", hotfixInfo.HotfixTargetComponentVersion);
                                            }
                                            else
                                            {
                                                // For MSP hotfixes the component is not looked up by
                                                // the package GUID in the Uninstall key; it is found
                                                // through the ProductCodes hotfix entry named by
                                                // HotfixName.
                                                TraceMsg("  Getting target component name for MSP with file format name '{0}", hotfixInfo.HotfixFileFormat);

                                                // Only logs; processing continues with the name as
                                                // it is.
                                                if (String.IsNullOrWhiteSpace(hotfixInfo.HotfixName))
                                                {
                                                    TraceErr("Invalid HotfixName for MSP: '{0}'.  Can't get component information", hotfixInfo.HotfixName ?? "(null)");
                                                }

                                                // We may _still_ need to get these values ourselves
                                                string legacyTargetComponentName = null;
                                                string wow64TargetComponentName = null;
                                                // The helper opens the ProductCodes entry named by
                                                // HotfixName, walks its GUID-named subkeys, and uses
                                                // the first one whose PatchCode equals the package
                                                // GUID, trying the other view if the Uninstall
                                                // lookup returns null. Example: subkey {A} has a
                                                // PatchCode equal to the package GUID, so
                                                // DisplayName is read from the Uninstall key for
                                                // {A}.
                                                legacyTargetComponentName = GetPatchedComponentNameFromMspHotfixNameAndGuid(hotfixInfo.HotfixName, hotfixInfo.HotfixPackageGuid, RegistryView.Registry32);
                                                if (Environment.Is64BitOperatingSystem)
                                                {
                                                    wow64TargetComponentName = GetPatchedComponentNameFromMspHotfixNameAndGuid(hotfixInfo.HotfixName, hotfixInfo.HotfixPackageGuid, RegistryView.Registry64);
                                                }

                                                // Unlike the non-MSP branch, a null component here
                                                // does not drop the record.
                                                hotfixInfo.HotfixTargetComponent = wow64TargetComponentName ?? legacyTargetComponentName;
                                                TraceMsg("      = '{0}'", hotfixInfo.HotfixTargetComponent);

                                                TraceMsg("  Getting target component version");
                                                string legacyTargetComponentVersion = null;
                                                string wow64TargetComponentVersion = null;

                                                // Same matching as the name lookup, returning
                                                // DisplayVersion instead.
                                                legacyTargetComponentVersion = GetPatchedComponentVersionFromMspHotfixNameAndGuid(hotfixInfo.HotfixName, hotfixInfo.HotfixPackageGuid, RegistryView.Registry32);
                                                if (Environment.Is64BitOperatingSystem)
                                                {
                                                    wow64TargetComponentVersion = GetPatchedComponentVersionFromMspHotfixNameAndGuid(hotfixInfo.HotfixName, hotfixInfo.HotfixPackageGuid, RegistryView.Registry64);
                                                }

                                                hotfixInfo.HotfixTargetComponentVersion = wow64TargetComponentVersion ?? legacyTargetComponentVersion;

                                                TraceMsg("      = '{0}'", hotfixInfo.HotfixTargetComponentVersion);
                                            }
                                            // Only the non-MSP branch sets this to false, so an
                                            // MSP record that gets this far is always added.
                                            if (addHotfixInfo)
                                            {
                                                hotfixes.Add(hotfixInfo);
                                            }
                                        }
                                        else
                                        {
                                            // A subkey name that is not a GUID is logged and
                                            // skipped.
                                            TraceErr("    Subkey name {0} is not valid guid", subKeyName);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An exception from opening the subkey or from the component
                                    // lookups is logged with the subkey name; that subkey yields
                                    // no record and the loop continues.
                                    TraceErr("Unable to open subKey {0}: {1}", subKeyName, ex.ToString());
                                }
                                finally
                                {
                                    // Disposes the per-subkey handle on every path, including
                                    // exceptions, so handles do not build up across a long subkey
                                    // list.
                                    if (productHotfixKey != null)
                                    {
                                        productHotfixKey.Dispose();
                                        productHotfixKey = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors opening the base key or the hotfix key end the read; they are logged and
                // rethrown with no partial result.
                TraceErr("Unexpected error getting hotfix information: {0}", ex.ToString());
                throw;
            }

            return hotfixes;
        }
    }
}
