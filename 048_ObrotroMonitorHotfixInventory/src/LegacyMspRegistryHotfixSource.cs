using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Obrotro.Monitor.Common;
using Microsoft.Win32;

namespace Obrotro.Monitor.HotfixInventory
{
    /// <summary>
    /// This class wraps collection of hotfix information appearing in the registry in
    /// HKLM/SOFTWARE/MICROSOFT/WINDOWS/CurrentVersion/Uninstall/[PRODUCTGUID]/Patches
    /// 
    /// It supports provision of hotfix information for legacy MSP-based hotfixes.
    /// 
    /// Not to be confused with Hotfix 3.0+ hotfixes which are located in
    /// HKLM/SOFTWARE/OBROTRO/RALVEVAN/Hotfixes 
    /// </summary>
    public class LegacyMspRegistryHotfixSource : SharedRegistryHotfixSourceBase
    {
        public LegacyMspRegistryHotfixSource(ILog logger) : base(logger)
        {
        }

        /// <summary>
        /// Gets all legacy hotfixes from the system.  Works in a 32 or 64bit host for both 32 or 64bit hotfixes
        /// </summary>
        /// <returns>All legacy hotfix information present on the machine.</returns>
        public override IEnumerable<IHotfixRecord> GetHotfixes()
        {
            TraceMsg("LegacyMspRegistryHotfixSoruce() retreiving hotfixes at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());
            // Both registry views are read on a 64-bit OS so hotfixes are found whether they were
            // registered from a 32-bit or a 64-bit installer.
            List<IHotfixRecord> hotfixes32 = GetHotfixesFrom(RegistryView.Registry32);
            List<IHotfixRecord> hotfixes64 = Environment.Is64BitOperatingSystem ? GetHotfixesFrom(RegistryView.Registry64) : new List<IHotfixRecord>();

            // toReturn and hotfixes32 are the same list, so the 64-bit records are added to the
            // returned list itself.
            List<IHotfixRecord> toReturn = hotfixes32;
            // On a 32-bit OS both views resolve to the same keys, so only the 32-bit view is read.
            hotfixes32.AddRange(hotfixes64);

            TraceMsg("LegacyMspRegistryHotfixSoruce() Bdone at {0} ({1} utc)", DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());
            return toReturn;
        }

        /// <summary>
        /// Retrieves hotfix information for all legacy hotfixes from the view requested..
        /// </summary>
        /// <param name="registryView">The registry view to open the registry keys in.</param>
        /// <returns>A list of hotfixes for a machine (at most one in a 32bit environment and 
        /// at most 2 in a 64bit one (as only 32bit hotfixing was supported with legacy))</returns>
        public List<IHotfixRecord> GetHotfixesFrom(RegistryView registryView)
        {
            TraceMsg("LegacyMspRegistryHotfixSoruce() retreiving {0} hotfixes at {1} ({2} utc)", registryView.ToString(), DateTime.Now.ToLongTimeString(), DateTime.UtcNow.ToLongTimeString());

            var hotfixes = new List<IHotfixRecord>();
            RegistryKey baseKey = null;
            RegistryKey hotfixesKey = null;

            try
            {
                // The view is passed explicitly so that the lookup does not depend on whether this
                // process runs as 32-bit or 64-bit.
                baseKey  = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                // The key is opened read-only with only enumerate, query and read-permission
                // rights, which is all the scan needs. A missing key returns null and yields an
                // empty list rather than an error.
                hotfixesKey = baseKey.OpenSubKey(HOTFIX_LEGACY_MSP_REGISTRY_PATH, RegistryKeyPermissionCheck.ReadSubTree,
                    RegistryRights.EnumerateSubKeys | RegistryRights.QueryValues | RegistryRights.ReadPermissions);

                if (hotfixesKey != null)
                {
                    TraceMsg("Opened key '{0}'", HOTFIX_LEGACY_MSP_REGISTRY_PATH);

                    foreach (string subkeyName in hotfixesKey.GetSubKeyNames())
                    {
                        TraceMsg("    Examining subkey name: {0}", subkeyName);

                        Guid guid;

                        RegistryKey subkey = null;

                        // in the Patches folder of the entry in the registry, none are named as Guids, 
                        // but instead we'd expect 1 child registry key which is the uninstall guid for 
                        // the patch.  Grab the names of those guids, along with the patch name corresponding
                        // to the key we're iterating over here.

                        try
                        {

                            // A subkey that vanishes between enumeration and open comes back null
                            // and is skipped.
                            subkey = hotfixesKey.OpenSubKey(subkeyName, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.EnumerateSubKeys | RegistryRights.QueryValues | RegistryRights.ReadPermissions);
                            if(subkey != null)
                            {
                                foreach(string patchedComponentName in subkey.GetSubKeyNames())
                                {
                                    // Only child names that parse as Guids become records; any
                                    // other child is traced and ignored.
                                    if(Guid.TryParse(patchedComponentName, out guid))
                                    {
                                        TraceMsg("  patchedComponentName is a valid guid");  
                                        IHotfixRecord record = new HotfixRecord()
                                        {
                                            HotfixPackageGuid = guid,
                                            HotfixName = subkeyName        
                                        };

                                        TraceMsg("  Populating hotfix information");

                                        // populate the hotfix information
                                        
                                        TraceMsg("  Getting target component name");
                                        string legacyTargetComponentName = null, wow64TargetComponentName = null;

                                        // The 32-bit view is always queried; the 64-bit view is
                                        // only queried on a 64-bit OS.
                                        legacyTargetComponentName = GetPatchedComponentNameFromPatchGuid(guid, RegistryView.Registry32);

                                        // Dump that info as 286 - we don't care about 64bit View-conflated hotfixes if we're running
                                        // on 2.86 as only 32bit hotfixes were supported.  Moreover, if we actually encountered such a thing - there's no way we can disambiguate.

                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            wow64TargetComponentName = GetPatchedComponentNameFromPatchGuid(guid, RegistryView.Registry64);
                                        }

                                        // If we're on a 32 bit machine this will be null, so it'll be the value from the 32bit view.  If we are
                                        // running on a 64 bit machine, this will be the *64bit target for a 64-bit patch.

                                        record.HotfixTargetComponent = wow64TargetComponentName ?? legacyTargetComponentName;

                                        // No file name - read it from the component itself later.
                                        record.HotfixFileFormat = HOTFIX_FILE_TYPE_MSP;

                                        TraceMsg("      = '{0}'", record.HotfixTargetComponent);

                                        // pluck target component version from the registry
                                        TraceMsg("  Getting target component version");

                                          
                                        // Pluck both from the 32 and 64 bit views.  On 32 bit machines the 64 bit piece will always be null,
                                        // so the 32 bit path will be picked and used as the real path (not really needed because we'll fix it
                                        // up immediately after reading the registry, but it's good throughput).  If it's a 64 bit machine and we
                                        // found something 64 bit, the 32 bit path will be null and the !32 bit path will be picked.  Should this ever
                                        // flake out, the 32 bit path will be used but the code will fail later anyhow - better to try, at least, though.
                                      
                                        string legacyTargetComponentVersion=null, wow64TargetComponentVersion=null;

                                        legacyTargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(guid, RegistryView.Registry32);

                                        // save some throughput if we're on a 32bit machine - no need for this lookup as we know the registry patch version
                                        // was propagated to a 32bit key.  We know for a fact that any hotfix installed on a 32bit machine MUST have 32bit binaries,
                                        // because x64 binaries do not run there.  By the same corollary, any hotfix on a system cannot target both the 32bit and 64bit
                                        // version of a file (versions only propagate to Uninstall, which Windows makes decisions on crossview, but we don't care - we glob all
                                        // registries, 32bit and 64bit.)

                                        if (Environment.Is64BitOperatingSystem)
                                        {
                                            wow64TargetComponentVersion = GetPatchedComponentVersionFromPatchGuid(guid, RegistryView.Registry64);
                                        }

                                        // Again, either one is non-null since the value must have gone to at least one of the two
                                        record.HotfixTargetComponentVersion = wow64TargetComponentVersion ?? legacyTargetComponentVersion;

                                        TraceMsg("      = '{0}'", record.HotfixTargetComponentVersion);

                                        hotfixes.Add(record);
                                        

                                    }
                                    else
                                    {
                                        TraceErr("    Subkey name {0} is not valid guid", subkeyName);
                                    }
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            TraceErr("Unexpected error getting hotfix information: {0}", ex.ToString());
                            // The exception is rethrown after logging, so one unreadable patch
                            // entry aborts the whole scan instead of silently dropping records.
                            throw;
                        }
                        finally
                        {
                            if(subkey != null)
                            {
                                subkey.Dispose();
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.ToString());
                TraceErr("Unexpected error getting hotfix information: {0}", ex.ToString());
                throw;
            }
            finally
            {
                // Both keys are disposed in the reverse order of opening, whether the scan
                // succeeded or threw.
                if(hotfixesKey != null)
                {
                    hotfixesKey.Dispose();
                    hotfixesKey = null;
                }

                if(baseKey != null)
                {
                    baseKey.Dispose();
                    baseKey = null;
                }

            }

            return hotfixes;
        }
       
    }
}
