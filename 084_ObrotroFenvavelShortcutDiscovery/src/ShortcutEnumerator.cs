/*
 * Finds the start-menu entries that launch an .exe and, on request, the UWA packages listed in a
 * local JSON cache, and returns them as StartMenuShortcut objects. Execute runs ExecuteInternal,
 * which merges two sources. DiscoverStartMenuItems scans the common Start Menu, the Programs tree,
 * the Default profile's Programs tree and an optional alternate directory named in the registry,
 * and turns each link through CreateDiscoveredShortcut. DiscoverUWA first asks a named-pipe
 * service to refresh its cache, then reads the package files, and the merged list is deduplicated
 * by display name. IsShortcutPathValid checks one path against that cache or against a fresh Win32
 * scan. The folder paths are static readonly values computed once when the type is first used, and
 * most results are deferred LINQ queries that rescan on each enumeration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Obrotro.Fenvavel.FenvavelUtilities;
using Obrotro.BrokerAgent.EventLog;
using Obrotro.Fma.Sdk.EventLog;
using Obrotro.Fenvavel.Protocol.Cbp;
using Obrotro.Fenvavel.ShortcutDiscovery.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Obrotro.ServiceModel.UWACacheService;
using Obrotro.PackageInterface;
using ShortcutDiscovery.CdfModules;

namespace Obrotro.Fenvavel.ShortcutDiscovery
{
    /// <summary>
    /// Provides an enumeration of all start-menu shortcuts.
    /// </summary>
    public static class ShortcutEnumerator
    {
        /// <summary>
        /// HKLM key, always opened through the 32-bit registry view, whose two named values below
        /// select the extra shortcut folder: a direct folder path, or an install path whose parent
        /// may hold a shortcuts folder.
        /// </summary>
        private const string DazzleRegistryPath = @"Software\Obrotro\Dazzle";
        private const string AlternateShortcutDirectoryKey = "PreferTemplateDirectory";
        private const string SelfServiceRegistryKey = "InstallDir";
        /// <summary>
        /// Drive root of the common desktop plus "Users"; a desktop under C:\ gives C:\Users. The
        /// Default profile's Programs folder is built from it.
        /// </summary>
        private static readonly string UsersPath = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)), "Users");
        private static readonly string StartMenuBasePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        private static readonly string StartMenuProgramsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        /// <summary>
        /// Characters stripped from display names by RemoveCharacters; "App (x64)" becomes "App
        /// x64" because the parentheses are removed and the space is kept.
        /// </summary>
        private static readonly char[] NameIllegalCharacters = @"\/;:#.*?=<>|[]()""'".ToCharArray();
        // Applications that are configured to run when a use logs into a remote desktop. Some 3rd party applications have shortcuts
        // created in a list (Windows 2012 R2 and higher) which can be accessed at "All Apps". Discovering this shortcuts interferes
        // with the discovery of optimized windows apps as we do not filter them out till a azure replica is stopped and restarted.
        private static readonly string StartupPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

        /// <summary>
        /// Returns all discovered shortcuts from the well known locations.
        /// </summary>
        /// <returns>An enumeration of all discovered shortcuts from the well known locations.</returns>
        public static IEnumerable<StartMenuShortcut> Execute()
        {
            // OrderBy is a stable sort, so entries with the same executable keep their discovery
            // order. Every UWA entry has UWALauncher.exe as its executable, so they sort together.
            // Nothing is scanned until the caller enumerates the result.
            return ExecuteInternal(true).OrderBy(x => x.CommandLineExecutable);
        }

        /// <summary>
        /// Returns all discovered shortcuts from the well known locations.
        /// </summary>
        /// <returns>An enumeration of all discovered shortcuts from the well known locations.</returns>
        private static IEnumerable<StartMenuShortcut> ExecuteInternal(bool requestingUWAtoo)
        {
            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.ExecuteInternal - Start");
            }

            // appLinks is a deferred query: each Count() or iteration below repeats the directory
            // scan and the link parsing.
            IEnumerable<StartMenuShortcut> appLinks = DiscoverStartMenuItems();
            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.ExecuteInternal found {0} shortcuts ", appLinks.Count());
            }

            // queried for UWA
            if (requestingUWAtoo && IsUWASeamlessSupportEnabled() && Shortcut.Os10Family)
            {
                IEnumerable<StartMenuShortcut> uwaLinks = DiscoverUWA();
                // Start-menu links come first in the sequence, which the dedupe below relies on.
                IEnumerable<StartMenuShortcut> apps = appLinks.Concat(uwaLinks);

                // dedupe from display names ...
                List<StartMenuShortcut> distinctApps = apps.ToList();
                // Only key presence matters, and the stored 1 is never read. Keys use the default
                // case-sensitive comparer, so "Notepad" and "notepad" both survive. Example: links
                // [A, B] plus packages [B, C] yield [A, B (link), C].
                Dictionary<string, int> seenDisplayNames = new Dictionary<string, int>();
                // Walking forwards keeps the earlier item when display names repeat, and with
                // start-menu shortcuts placed before cached packages a shortcut wins over a
                // package of the same name. The index steps back after a removal so the next
                // item is not skipped.
                for (int i = 0; i < distinctApps.Count; i++)
                {
                    if(seenDisplayNames.ContainsKey(distinctApps[i].DisplayName))
                    {
                        distinctApps.RemoveAt(i--);
                    }
                    else
                    {
                        seenDisplayNames.Add(distinctApps[i].DisplayName, 1);
                    }
                }

                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    // apps.Count() is taken before deduplication and re-runs both discoveries, so
                    // the logged total can exceed the number of entries returned.
                    BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.ExecuteInternal - Found: {0} apps, {1} shortcuts, {2} uwa", apps.Count(), appLinks.Count(), uwaLinks.Count());
                }
                // This branch returns a materialized list, while the other branch returns the lazy
                // query.
                return distinctApps;
            }
            else
            {
                return appLinks;
            }
        }

        /// <summary>
        /// Returns all discovered start menu items.
        /// </summary>
        /// <returns>An enumeration of all discovered start menu items.</returns>
        private static IEnumerable<StartMenuShortcut> DiscoverStartMenuItems()
        {
            var startMenuBaseDirectory = new DirectoryInfo(StartMenuBasePath);
            var startMenuProgramsDirectory = new DirectoryInfo(StartMenuProgramsPath);
            // Only the Default profile is scanned, not each user's own Start Menu folder.
            var defaultUserProgramsDirectory = new DirectoryInfo(Path.Combine(UsersPath, @"Default\AppData\Roaming\Microsoft\Windows\Start Menu\Programs"));

            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.ExecuteInternal - Searching at the following locations, " + 
                                            "StartMenuBasePath:{0}, StartMenuProgramsPath:{1}, defaultUserProgramsDirectory:{2}",
                                            startMenuBaseDirectory.FullName, startMenuProgramsDirectory.FullName, defaultUserProgramsDirectory.FullName);
            }

            // The base Start Menu folder is searched at the top level only, while both Programs
            // trees are searched recursively. Both .lnk and .lnk2 names are requested from each
            // folder.
            var shortcutFileCollection = new IEnumerable<FileInfo>[] {
                startMenuBaseDirectory.EnumerateFiles("*.lnk", SearchOption.TopDirectoryOnly),
                startMenuBaseDirectory.EnumerateFiles("*.lnk2", SearchOption.TopDirectoryOnly),
                startMenuProgramsDirectory.EnumerateFiles("*.lnk", SearchOption.AllDirectories),
                startMenuProgramsDirectory.EnumerateFiles("*.lnk2", SearchOption.AllDirectories),
                defaultUserProgramsDirectory.EnumerateFiles("*.lnk", SearchOption.AllDirectories),
                defaultUserProgramsDirectory.EnumerateFiles("*.lnk2", SearchOption.AllDirectories)
            }.SelectMany(x => x);

            // Null means no alternate folder was found or reading it failed, and discovery then
            // continues with the standard folders alone.
            var alternateShortcutDirCollection = GetShortcutCollectionFromAlternateDirectory();
            if (alternateShortcutDirCollection != null)
            {
                shortcutFileCollection = shortcutFileCollection.Concat(alternateShortcutDirCollection.SelectMany(x => x));
            }

            // Each file is turned into a shortcut, and files that CreateDiscoveredShortcut rejects
            // (returns null) are filtered out. The work happens lazily, once per enumeration.
            return shortcutFileCollection
                .Select(shortcutFile => new { shortcutFile, discoveredShortcut = CreateDiscoveredShortcut(shortcutFile) })
                .Where(s => s.discoveredShortcut != null)
                .Select(s => s.discoveredShortcut);
        }

        private static StartMenuShortcut CreateDiscoveredShortcut(FileInfo shortcutFile)
        {
            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                BrokerAgentShortcutEnumeratorLog.TraceEntryExit("ShortcutEnumerator.CreateDiscoveredShortcut - Entry ({0})", shortcutFile.FullName);
            }

            // The startup check runs before the link is opened, so startup entries are never
            // parsed.
            if(IsStartupDiscoveredApplication(shortcutFile))
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.CreateDiscoveredShortcut - Skipping {0} as its not a startup discovered app", shortcutFile.FullName);
                }
                return null;
            }

            Shortcut shortcut;
            try
            {
                // Unreadable or malformed links throw here. The exception is logged and the file
                // is skipped, so one bad file does not end the scan.
                shortcut = new Shortcut(shortcutFile.FullName);
            }
            catch (Exception exception)
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceErr("ShortcutEnumerator.CreateDiscoveredShortcut - Cannot create shortcut for {0}, Exception:{1}", shortcutFile.FullName, exception);
                }
                return null;
            }

            // Only links whose target resolves to an existing file with an .exe extension are
            // kept, so links to documents, URLs or folders are dropped.
            if (!IsExecutable(shortcut.TargetPath))
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.CreateDiscoveredShortcut - Skipping {0} as its non-executable", shortcutFile.FullName);
                }
                return null;
            }

            var discoveredShortcut = new StartMenuShortcut
            {
                // the resolve or GetTarget methods return a null in there error case
                CommandLineArguments = shortcut.Arguments ?? String.Empty,
                CommandLineExecutable = shortcut.TargetPath ?? String.Empty,
                Description = shortcut.Description ?? String.Empty,
                DisplayName = GetName(shortcutFile),
                ShortcutPath = shortcutFile.FullName,
                WorkingDirectory = shortcut.WorkingDirectory ?? String.Empty
            };

            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                string concatenatedProps = "["+
                                    discoveredShortcut.DisplayName + "," + 
                                    discoveredShortcut.CommandLineExecutable + "," + 
                                    discoveredShortcut.CommandLineArguments + "," + 
                                    discoveredShortcut.ShortcutPath + "," +
                                    discoveredShortcut.WorkingDirectory + "," +
                                    discoveredShortcut.Description + 
                                    ",]";
                BrokerAgentShortcutEnumeratorLog.TraceEntryExit("ShortcutEnumerator.CreateDiscoveredShortcut - Exit ({0}, {1})", shortcutFile.FullName, concatenatedProps);
            }
            return discoveredShortcut;
        }

        private static bool IsUWASeamlessSupportEnabled()
        {
            // The default is enabled: a missing key, a missing value or any read error all leave
            // UWA discovery on.
            bool isEnabled = true;
            // Picks the native view on a 64-bit OS, so a 32-bit process still reads the 64-bit
            // HKLM branch.
            RegistryView rv = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryHive rh = RegistryHive.LocalMachine;
            try
            {
                using (RegistryKey rkBase = RegistryKey.OpenBaseKey(rh, rv))
                {
                    using (RegistryKey rk = rkBase.OpenSubKey(@"Software\Obrotro\VirtualDesktopAgent\FeatureToggle", false))
                    {
                        if (rk != null)
                        {
                            // The default 1 applies when the value is absent. A DWORD of 0 gives
                            // false and any other number gives true. A string must be "True" or
                            // "False", otherwise Convert throws and the catch falls through to
                            // enabled.
                            isEnabled = Convert.ToBoolean(rk.GetValue("EnableUWASeamlessSupport", 1), CultureInfo.InvariantCulture);

                            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                            {
                                BrokerAgentShortcutEnumeratorLog.TraceMsg("Seamless Support for UWA Apps : {0}", isEnabled);
                            }
                            return isEnabled;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceErr("Error occured in reading Registry {0}", ex.Message);
                }
            }
            isEnabled = true;

            return isEnabled;
        }

        private static bool IsExecutable(string fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return false;
            }

            var executableFile = new FileInfo(fileName);
            // The file must exist and its extension must equal ".exe" ignoring case.
            // "C:\app\tool.EXE" passes, while "run.bat" or a missing target fails.
            return executableFile.Exists && String.Compare(executableFile.Extension, ".exe", StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string GetName(FileSystemInfo shortcutFile)
        {
            string displayName = null;
            try
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.GetName - Getting localized name from native methods");
                }

                // Asks SHGetFileInfo only for the display name, which the shell may localize. A
                // nonzero return signals success.
                var flags = (uint)NativeMethods.SHGFI.DisplayName;
                // FILE_ATTRIBUTE_NORMAL; this value is the attribute argument passed to
                // SHGetFileInfo.
                const uint fileAttributeNormal = 0x00000080;
                var info = new NativeMethods.SHFILEINFO();

                if (IntPtr.Zero != NativeMethods.SHGetFileInfo(shortcutFile.FullName,
                    fileAttributeNormal,
                    out info,
                    (uint)Marshal.SizeOf(typeof(NativeMethods.SHFILEINFO)),
                    flags))
                {
                    // The shell name is cleaned of the same characters as the fallback name, so
                    // both sources produce names in the same form.
                    displayName = RemoveCharacters(info.szDisplayName ?? string.Empty, NameIllegalCharacters);
                    if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                    {
                        BrokerAgentShortcutEnumeratorLog.TraceMsg("ShortcutEnumerator.GetName - Found localized display name {0}", displayName);
                    }
                }
            }
            catch (Exception)
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceErr("ShortcutEnumerator.GetName - Error getting localized display name from native methods, falling back to the non localzied file name");
                }
                // It does not matter much if we get the right name
            }

            // Used when the shell call fails, throws, or yields only characters that were
            // stripped. "My.Tool.lnk" becomes "My.Tool" and then "MyTool".
            if (String.IsNullOrEmpty(displayName))
            {
                displayName = RemoveCharacters((Path.GetFileNameWithoutExtension(shortcutFile.Name) ?? string.Empty), NameIllegalCharacters);
            }
            return displayName;
        }

        private static string RemoveCharacters(string s, char[] charactersToRemove)
        {
            // Returns the input unchanged when it contains none of the characters. Otherwise it
            // splits on them, drops the empty pieces and joins the rest, so "a(b)" becomes "ab".
            // Whitespace is kept.
            return s.IndexOfAny(charactersToRemove) == -1 ? s : string.Concat(s.Split(charactersToRemove.ToArray(), StringSplitOptions.RemoveEmptyEntries));
        }

        private static bool IsStartupDiscoveredApplication(FileInfo shortcutFile)
        {
            return shortcutFile.DirectoryName != null && shortcutFile.DirectoryName.StartsWith(StartupPath, StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadReceiverRegistryDetails(RegistryHive registryRoot, string registryPath, string regKey)
        {
            try
            {
                // Always reads the 32-bit view, unlike the feature toggle lookup.
                using (RegistryKey rk = RegistryKey.OpenBaseKey(registryRoot, RegistryView.Registry32).OpenSubKey(registryPath))
                {
                    if (rk != null)
                    {
                        object oPath = rk.GetValue(regKey);
                        if (oPath == null)
                        {
                            return null;
                        }
                        // Non-string values come back as their ToString text, so a DWORD 5 returns
                        // "5".
                        return oPath.ToString();
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing key, is reported as null, the same as an absent
                // value.
                return null;
            }
        }

        /// <summary>
        /// Returns two lazy .lnk and .lnk2 enumerations for a single folder, or null. A
        /// PreferTemplateDirectory value takes precedence. Otherwise the parent of InstallDir must
        /// contain exactly one "shortcuts" folder.
        /// </summary>
        private static IEnumerable<IEnumerable<FileInfo>> GetShortcutCollectionFromAlternateDirectory()
        {
            try
            {
                Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Entering");

                string alternateShortcutDirectory = ReadReceiverRegistryDetails(RegistryHive.LocalMachine, DazzleRegistryPath, AlternateShortcutDirectoryKey);

                DirectoryInfo shortcutDirectory = null;

                if (String.IsNullOrEmpty(alternateShortcutDirectory))
                {
                    // Check in the dazzle installation path
                    string dazzlePath = ReadReceiverRegistryDetails(RegistryHive.LocalMachine, DazzleRegistryPath, SelfServiceRegistryKey);
                    if (dazzlePath != null)
                    {
                        char[] toTrim = { '/', '\\' };
                        // Trailing separators are trimmed so that GetParent climbs one real level.
                        // "X\Install\" becomes "X\Install", whose parent is "X". Without the trim,
                        // "X\Install" itself would be searched.
                        string dazzlePathPurged = dazzlePath.TrimEnd(toTrim);

                        Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Receiver is installed on the VDA");
                        try
                        {
                            // The dazzle install path is <DataStore>\<UserName>\Databases\<serverPath>\Install\receiver.exe
                            // We need to get to <DataStore>\<UserName>\Databases\<serverPath>\shortcuts

                            // There could be multiple shortcut directories at this location
                            string[] topLevelShortcutDirectory = Directory.GetDirectories(
                                Directory.GetParent(dazzlePathPurged).FullName, "shortcuts", SearchOption.TopDirectoryOnly);

                            // If there are more than 1 shortcut directory at our location of interest, we cannot finalize the default shortcut directory to search in. 
                            // Therefore the limit the search to only 1 shortcut directory

                            if (topLevelShortcutDirectory.Length == 1)
                            {
                                shortcutDirectory = new DirectoryInfo(topLevelShortcutDirectory[0]);
                                Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Default shortcut path added to the list of alternate paths");
                            }
                            else
                            {
                                Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - No default shortcut path added to the list of alternate paths");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Exception while accessing path {0}. Exception: {1}", dazzlePathPurged, e);
                            NTEventLog.LogError(EventIds.ShortcutDirectoryAccessError, e.Message, e.GetType());
                            // Rethrown to the outer catch, which logs again and returns null, so
                            // the caller continues with the standard folders.
                            throw;
                        }
                    }
                }
                else
                {
                    // The registry path is used as given, without checking that it exists.
                    shortcutDirectory = new DirectoryInfo(alternateShortcutDirectory);
                    Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Shortcut path from registry added to the list of alternate paths");
                }

                if (shortcutDirectory == null)
                {
                    Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Exit");
                    return null;
                }

                try
                {
                    IEnumerable<FileInfo>[] alternateShortcutFileCollection =
                        { shortcutDirectory.EnumerateFiles("*.lnk", SearchOption.AllDirectories),
                          shortcutDirectory.EnumerateFiles("*.lnk2", SearchOption.AllDirectories)
                        };

                    Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Exit");
                    return alternateShortcutFileCollection;
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.TraceErr("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Exception while accessing path {0}. Exception: {1}"
                        , shortcutDirectory.FullName, e);
                    NTEventLog.LogError(EventIds.ShortcutDirectoryAccessError, e.Message, e.GetType());
                    // Also ends in the outer catch, which returns null.
                    throw;
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Encountered exception in discovering links from the alternate shortcut directory. Exception: {0}"
                    , e);
                Log.TraceMsg("ShortcutEnumerator.GetShortcutCollectionFromAlternateDirectory - Exit");
                return null;
            }
        }

        /// <summary>
        /// Invokes CacheService to refresh icons on per user basis
        /// </summary>
        /// <returns>true if successfully refreshes icons list and caches it per user</returns>
        private static bool RefreshUWAAppIconCache()
        {
            try
            {
                // Local named-pipe endpoint of the cache service; the call below blocks until the
                // service answers or the channel fails.
                string endPointAddress = "net.pipe://localhost/GalretiaUWACacheService/UWACacheServiceImpl";
                ChannelFactory<IUWACacheService> channelFactory = new ChannelFactory<IUWACacheService>(new NetNamedPipeBinding(), endPointAddress);

                IUWACacheService service = channelFactory.CreateChannel();
                service.UpdateCacheWithoutOverwrite();
                return true;
            }
            catch (Exception ex)
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceErr(string.Format(CultureInfo.InvariantCulture, "ShortcutEnumerator.RefreshUWAAppIconCash - ex: {0}", ex.ToString()));
                }
            }
            // Reached only after an exception has been logged. The only caller here ignores this
            // result.
            return false;
        }

        /// <summary>
        /// Returns all discovered shortcuts from the well known locations.
        /// </summary>
        /// <returns>An enumeration of all discovered shortcuts from the well known locations.</returns>
        private static IEnumerable<StartMenuShortcut> DiscoverUWA()
        {
            // create empty list
            List<StartMenuShortcut> links = new List<StartMenuShortcut>();
            int countDiscovered = 0;
            // The refresh runs before the cache files are read, so the files below may already
            // reflect the update. If it fails, the existing files are still read.
            RefreshUWAAppIconCache(); // provide the brokerage with current icons

            // get folder of UWAcache service
            string productFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Obrotro");
            // Resolves to Program Files (x86)\Obrotro\UWACacheService\Cache. Package descriptions
            // are read from its Details subfolder.
            string uwaPath = Path.Combine(productFolderPath, "UWACacheService", "Cache");

            if(Directory.Exists(uwaPath))
            {
                string uwaPathDetails = Path.Combine(uwaPath, "Details");
                if(Directory.Exists(uwaPathDetails))
                {
                    IEnumerable<string> packageFiles = Directory.EnumerateFiles(uwaPathDetails);
                    // Counts every file, parsable or not, so the logged figure is files found
                    // rather than shortcuts created. Count() enumerates the folder once and the
                    // loop enumerates it again.
                    countDiscovered = packageFiles.Count();
                    foreach(string packageFile in packageFiles)
                    {
                        // Reading the file happens inside the try, so an IO error here skips just
                        // this file.
                        try
                        {
                            // EnumerateFiles returns rooted paths, so Path.Combine yields
                            // packageFile unchanged.
                            string jsonText = File.ReadAllText(Path.Combine(uwaPathDetails, packageFile));
                            // Null text yields a null package, which is skipped without an error.
                            ObrotroUWAPackage package = JsonConvert.DeserializeObject<ObrotroUWAPackage>(jsonText);

                            if (package != null)
                            {
                                StartMenuShortcut shortcut = CreateUWAShortcut(package);
                                if (shortcut != null)
                                {
                                    links.Add(shortcut);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                            {
                                BrokerAgentShortcutEnumeratorLog.TraceErr(string.Format(CultureInfo.InvariantCulture, "ShortcutEnumerator.DiscoverUWA - Unable to deserialise file: {0}, ex: {1}", packageFile, ex.Message));
                            }
                        }
                    }
                }
            }
            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                BrokerAgentShortcutEnumeratorLog.TraceMsg(string.Format(CultureInfo.InvariantCulture, "ShortcutEnumerator.DiscoverUWA - Found {0} packages", countDiscovered));
            }

            return links;
        }

        private static StartMenuShortcut CreateUWAShortcut(ObrotroUWAPackage package)
        {
            // Every package entry launches this executable, and the package is selected through
            // the arguments.
            string targetApplication = "UWALauncher.exe";
            string startingDirectory = string.Empty;       // not yet disclosed
            
            // Only format version "1" is understood; any other value, including a null version,
            // yields no shortcut.
            if(string.Compare(package.ObrotroUWAVersion, "1", StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                {
                    BrokerAgentShortcutEnumeratorLog.TraceMsg(string.Format(CultureInfo.InvariantCulture, "ShortcutEnumerator.CreateUWAShortcut - Version {0} of Json not supported", package.ObrotroUWAVersion));
                }
                return null;            // not supported
            }

            var discoveredShortcut = new StartMenuShortcut
            {
                 CommandLineArguments = string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", "UniversalApp", package.UserAppModelId, startingDirectory),
                 CommandLineExecutable = targetApplication,         // Launching via UWAHint                          
                 Description = package.Description ?? string.Empty,
                 DisplayName = package.DisplayName ?? string.Empty,
                 ShortcutPath = package.UserAppModelId + "UWAHint"
            };

            if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
            {
                string concatenatedProps = "[" +
                                    discoveredShortcut.DisplayName + "," +
                                    discoveredShortcut.CommandLineExecutable + "," +
                                    discoveredShortcut.CommandLineArguments + "," +
                                    discoveredShortcut.ShortcutPath + "," +
                                    discoveredShortcut.WorkingDirectory + "," +
                                    discoveredShortcut.Description +
                                    ",]";
                BrokerAgentShortcutEnumeratorLog.TraceEntryExit("ShortcutEnumerator.CreateUWAShortcut - Exit ({0}, {1})", package, concatenatedProps);
            }
            return discoveredShortcut;

        }

        public static bool IsShortcutPathValid(string shortcutPath)
        {
            bool isValid = false;
            // Paths that Shortcut.IsUWAShortcut recognizes are checked against the package cache
            // only. Every other path goes through a full Win32 rescan.
            if(Shortcut.IsUWAShortcut(shortcutPath))         // could this a UWA shortcut
            {
                // get folder of UWAcache service
                string productFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Obrotro");
                string uwaPath = Path.Combine(productFolderPath, "UWACacheService", "Cache");

                if (Directory.Exists(uwaPath))
                {
                    string uwaPathDetails = Path.Combine(uwaPath, "Details");
                    if (Directory.Exists(uwaPathDetails))
                    {
                        IEnumerable<string> packageFiles = Directory.EnumerateFiles(uwaPathDetails);
                        foreach (string packageFile in packageFiles)
                        {
                            try
                            {
                                string jsonText = File.ReadAllText(Path.Combine(uwaPathDetails, packageFile));
                                ObrotroUWAPackage package = JsonConvert.DeserializeObject<ObrotroUWAPackage>(jsonText);

                                if (package != null)            // its a valid UWA file
                                {
                                    // Files in other versions are skipped here, matching
                                    // CreateUWAShortcut, which never produces shortcuts for them.
                                    if(string.Compare(package.ObrotroUWAVersion, "1", StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        continue;                        // not yet supporting others
                                    }

                                    // the hint is the AUMI + postfix
                                    if(string.Compare((package.UserAppModelId + "UWAHint"), shortcutPath, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        isValid = true;     // found it
                                        break;              // move on
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // couldn't deserialise file .. log for now ..
                                if (BrokerAgentShortcutEnumeratorLog.IsEnabled)
                                {
                                    BrokerAgentShortcutEnumeratorLog.TraceErr(string.Format(CultureInfo.InvariantCulture, "ShortcutEnumerator.IsShortcutPathValid - Unable to deserialise file: {0}, ex: {1}", packageFile, ex.ToString()));
                                }
                            }
                        }
                    }
                }
            }
            else        // win32 need to find the link
            {
                // Runs the whole start-menu discovery with UWA excluded and accepts the path if
                // any discovered ShortcutPath equals it ignoring case. The path must therefore
                // still pass the startup and .exe filters.
                isValid = ExecuteInternal(false).OrderBy(x => x.CommandLineExecutable).Any(startMenuShortcut => string.Compare(startMenuShortcut.ShortcutPath, shortcutPath, StringComparison.OrdinalIgnoreCase) == 0);
            }
            return isValid;
        }
    }
}
