/*
 * Holds the process-wide state of an installer run and detects facts about the machine and the
 * installation media. Most values are computed on first read and cached in static nullable or
 * sentinel fields, so each detection runs once per process unless the first attempt leaves the
 * cache empty. Several getters ask Manager for the MetaInstallerComponent, which supplies the
 * product registry key path and the installed-version flags, so Manager must be set before those
 * are read. The media root comes from the executable's folder. It is confirmed by finding a
 * MediaId file named from a configured media id and the native architecture, and it is remembered
 * in the registry as LastKnownDrive. The first confirmed match also fixes MediaType for the rest
 * of the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

using Obrotro.MetaInstaller.Properties;

using Unity;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    using System.Globalization;

    /// <summary>
    /// Shared state and detection of the installation environment.
    /// </summary>
    public static class InstallationEnvironment
    {
        /// <summary>
        /// GetProcessorArchitecture casts the wProcessorArchitecture field filled in by
        /// GetNativeSystemInfo straight to this enum, so the values must line up with that field;
        /// Unknown also serves as the not-yet-queried marker for the cache.
        /// </summary>
        internal enum ProcessorArchitecture : int
        {            
            x86 = 0,            
            IA64 = 6,            
            x64 = 9,            
            Unknown = 0xffff        
        }
        /// <summary>
        /// Cache for GetProcessorArchitecture; it starts at Unknown so that the first call queries
        /// the system.
        /// </summary>
        private static ProcessorArchitecture _architecture = ProcessorArchitecture.Unknown;

        private static UserPreferences userPrefs = new UserPreferences();

        /// <summary>
        /// Gets or sets the user preferences.
        /// </summary>
        public static UserPreferences UserPrefs
        {
            get { return userPrefs; }
            set { userPrefs = value; }
        }

        /// <summary>
        /// Composite format for the media marker file name: {0} is a media id from mediaIds and {1}
        /// is "x64" or "x86" from IsX64, giving for example MediaId_&lt;id&gt;_x64.
        /// </summary>
        private const string MediaIdFileNameFormat = "MediaId_{0}_{1}";

        /// <summary>
        /// Determines type of media - full or upgrade
        /// </summary>
        private static MediaType mediaType = MediaType.Unknown;

        /// <summary>
        /// Built once, when the class is first used, from application settings. VerifyCDRoot
        /// enumerates these keys to detect the media type, and once MediaType is known it looks up
        /// only that type's id. MediaType.Unknown has no entry, which is why the known-type lookup
        /// runs only after the Unknown branch has returned.
        /// </summary>
        private static Dictionary<MediaType, string> mediaIds = new Dictionary<MediaType, string>()
        {
            {MediaType.Full, Settings.Default.MediaGuid_Full},
            {MediaType.Upgrade, Settings.Default.MediaGuid_Upgrade}
        };

        /// <summary>
        /// Represents the root of the installation layout.
        /// </summary>
        private static string cdRoot;

        /// <summary>
        /// License server compatibility information
        /// </summary>
        static private LicenseServerCompatibilityData _licenseServerData = new LicenseServerCompatibilityData();
        
        /// <summary>
        /// Gets license server compatibility information.
        /// </summary>
        public static LicenseServerCompatibilityData LicenseServerData { get { return _licenseServerData; } }

        /// <summary>
        /// Gets or sets the Dependency Injection Container
        /// </summary>
        public static IUnityContainer Container { get; set; }
        
        /// <summary>
        /// The available installation groups.
        /// </summary>
        private static readonly IList<IInstallableComponentGroup> availableInstallationGroups = new List<IInstallableComponentGroup>();
        /// <summary>
        /// Gets the available installation groups.
        /// </summary>
        /// <value>The available installation groups.</value>
        public static IList<IInstallableComponentGroup> AvailableInstallationGroups { get { return availableInstallationGroups; } }
        
        /// <summary>
        /// Gets or sets the manager.
        /// </summary>
        /// <value>The manager.</value>
        public static InstallationManager Manager { get; set; }

        /// <summary>
        /// Gets or sets the managed installer token.
        /// </summary>
        /// <value>The managed installer token.</value>
        public static string CisToken { get; set; }

        /// <summary>
        /// Null means not yet detected; the Upgrading setter can fill it directly and so skip
        /// detection.
        /// </summary>
        private static bool? upgrading = null;
        /// <summary>
        /// Gets or sets a value indicating whether [upgrading].
        /// </summary>
        /// <value><c>true</c> if [upgrading]; otherwise, <c>false</c>.</value>
        public static bool Upgrading
        {
            get
            {
                // Detection runs only while the field is null. If Manager has no
                // MetaInstallerComponent, the field stays null, the getter returns false and the
                // lookup is repeated on the next read. Manager must be non-null here or the call
                // throws.
                if (!upgrading.HasValue)
                {
                    MetaInstallerComponent metaComponent = (MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent));
                    if (metaComponent != null)
                    {
                        // True only when AVersionIsInstalled is true and AlreadyInstalled is
                        // false. AlreadyInstalled true gives false, and no installed version also
                        // gives false.
                        upgrading = metaComponent.AVersionIsInstalled && !metaComponent.AlreadyInstalled;
                    }
                }

                //if the base metainstaller is not detected return default value
                return upgrading.GetValueOrDefault();
            }
            // Setting any value, false included, stops later detection because the field is then
            // non-null.
            set { upgrading = value; }
        }

        private static bool? thisVersionInstalled = null;

        /// <summary>
        /// Gets a value indicating whether [this version installed].
        /// </summary>
        /// <value><c>true</c> if [this version installed]; otherwise, <c>false</c>.</value>
        public static bool ThisVersionInstalled
        {
            get
            {
                // Same lazy pattern as Upgrading: the value is cached once the component is found;
                // otherwise false is returned and detection is retried on the next read.
                if (!thisVersionInstalled.HasValue)
                {
                    MetaInstallerComponent metaComponent = (MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent));
                    if (metaComponent != null)
                    {
                        thisVersionInstalled = metaComponent.ThisVersionInstalled;
                    }
                }

                //if the base metainstaller is not detected return default value
                return thisVersionInstalled.GetValueOrDefault();
            }
        }

        private static ProductVersion baseProductVersion = null;

        /// <summary>
        /// Gets the base product version.
        /// </summary>
        /// <value>The base product version.</value>
        public static ProductVersion BaseProductVersion
        {
            get
            {
                // Cached only once a non-null version is obtained. A missing component or a null
                // InstalledProductVersion leaves the field null, so the next read asks again.
                if (baseProductVersion == null)
                {
                    MetaInstallerComponent metaComponent = (MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent));
                    if (metaComponent != null)
                    {
                        baseProductVersion = metaComponent.InstalledProductVersion;
                    }
                                        
                }
                // Callers never receive null; ProductVersion.None is returned when no version was
                // found.
                return baseProductVersion ?? ProductVersion.None;
            }
        }

        /// <summary>
        /// Records the exact mode passed to the InstallationMode setter, before it is folded into
        /// one of the three modes kept in installMode.
        /// </summary>
        private static InstallMode underlyingInstallMode = default(InstallMode);

        /// <summary>
        /// Gets the underlying installation mode (if a reconfigure/uninstall came in as a normal install, for example)
        /// </summary>
        public static InstallMode UnderlyingInstallMode
        {
            get
            {
                return underlyingInstallMode;
            }
        }

        private static InstallMode installMode = default(InstallMode);

        /// <summary>
        /// Gets or sets the installation mode.
        /// </summary>
        public static InstallMode InstallationMode
        {
            get
            {
                return installMode;
            }

            // The raw value is stored first, so UnderlyingInstallMode changes even when the switch
            // below ignores the value.
            set
            {
                underlyingInstallMode = value;

                // Folds five request kinds into three working modes: AddComponents and Install
                // become Install, Reconfigure stays Reconfigure, and Remove and Uninstall become
                // Remove. For example, setting Uninstall leaves InstallationMode at Remove and
                // UnderlyingInstallMode at Uninstall.
                switch (value)
                {
                    case InstallMode.AddComponents:
                        installMode = InstallMode.Install;
                        break;

                    case InstallMode.Install:
                        installMode = InstallMode.Install;
                        break;

                    case InstallMode.Reconfigure:
                        installMode = InstallMode.Reconfigure;
                        break;

                    case InstallMode.Remove:
                        installMode = InstallMode.Remove;
                        break;

                    case InstallMode.Uninstall:
                        installMode = InstallMode.Remove;
                        break;

                    // Any other value leaves installMode as it was, so InstallationMode and
                    // UnderlyingInstallMode can then disagree.
                    default:
                        return;
                }                
            }
        }

        /// <summary>
        /// Gets or sets the CD root.
        /// </summary>
        /// <value>The CD root.</value>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        public static string CDRoot
        {
            get
            {
                // Resolved once and then reused; an empty or null field, including after CDRoot
                // has been set to empty, starts a fresh lookup from the executable location.
                if (string.IsNullOrEmpty(cdRoot))
                {
                    var exe = new FileInfo(Assembly.GetExecutingAssembly().Location);
                    //exe Location e.g "D:\sNova_CD\Installer\MetaInstaller.exe" so to get the path of the media
                    //the parent of the folder containing the MetaInstaller.exe needs to be taken
                    string path = exe.Directory.Parent.FullName;

                    // VerifyCDRoot may rewrite path by reference, to the parent folder or to an
                    // x64/x86 subfolder where the MediaId file was found. The verified and
                    // possibly moved path is what gets cached and written to the registry.
                    if (VerifyCDRoot(ref path))
                    {
                        LastKnownDrive = cdRoot = path;
                    }
                    else
                    {
                        // When no MediaId file is found, the registry's last known media location
                        // wins. Only if that is empty is the unverified parent of the executable's
                        // folder used. Neither fallback is written back to the registry.
                        cdRoot = string.IsNullOrEmpty(LastKnownDrive) ? path : LastKnownDrive;
                    }
                }

                return cdRoot;
            }

            // The value is kept even if it fails verification; only a verified value, possibly
            // adjusted by VerifyCDRoot, is persisted to LastKnownDrive. Verification here also
            // fixes MediaType if it was still Unknown.
            set
            {
                cdRoot = value;
                if (VerifyCDRoot(ref cdRoot))
                {
                    LastKnownDrive = cdRoot;
                }
            }
        }


        /// <summary>
        /// Returns the layout root.
        /// </summary>
        /// <value>The path of the layout root.</value>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        public static string LayoutRoot
        {
            // Reads CDRoot, so the first access can trigger media detection and registry access.
            get
            {
                if (!string.IsNullOrEmpty(CDRoot))
                {
                    DirectoryInfo cdRootDirInfo = new DirectoryInfo(CDRoot);
                    // CDRoot is one level below the layout root, so we need to get Parent dir
                    //
                    if (null != cdRootDirInfo.Parent)
                    {
                        // For example, a CDRoot of D:\Media\Product gives D:\Media.
                        return cdRootDirInfo.Parent.FullName;
                    }
                }

                // Null when CDRoot is empty or is a drive root with no parent, such as D:\.
                return null;
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        public static string DocumentationRoot
        {
            get
            {
                // Builds <LayoutRoot>\Documentation\<language name>\ with a trailing separator; a
                // LayoutRoot of D:\Media and a language name of en give
                // D:\Media\Documentation\en\. Path.Combine rejects a null first argument, so this
                // needs a non-null LayoutRoot.
                return Path.Combine(InstallationEnvironment.LayoutRoot, @"Documentation\" + LanguageSelector.GetName() + @"\");
            }
        }

        /// <summary>
        /// The last known location of the media, kept in the registry.
        /// </summary>                        
        private static string lastKnownDrive = string.Empty;
        /// <summary>
        /// Gets or sets the last known drive.
        /// </summary>
        /// <value>The last known drive.</value>
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands", Justification = "No security context.")]
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Runtime.InteropServices.Marshal.SizeOf(System.Type)", Justification = "Sizeof will not throw with the type that we are using here.")]
        public static string LastKnownDrive
        {
            get
            {
                // Reads the LastKnownDrive value under HKLM\<product key path> only while the
                // cached value is empty, so an empty or missing registry value causes a registry
                // read on every access.
                if (string.IsNullOrEmpty(lastKnownDrive))
                {
                    string key = string.Empty;

                    try
                    {
                        // The key path needs Manager and its MetaInstallerComponent. A missing
                        // component, a missing key (OpenSubKey then returns null) or a non-string
                        // value each end in an exception that is logged, and the cached value
                        // stays unchanged.
                        key = ((MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent))).ProductRegistryKeyPath;
                        
                        using (var productKey = Registry.LocalMachine.OpenSubKey(key))
                        {
                            // A key without this value gives null here; the getter returns it, and
                            // it counts as empty on the next read.
                            lastKnownDrive = (string)productKey.GetValue("LastKnownDrive");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr(@"Failed to get ""LastKnownDrive"" from {0}.", key);
                        Log.TraceException(e);
                    }
                }
                return lastKnownDrive;
            }

            set
            {
                // The in-memory value is updated first, so it takes effect even if the registry
                // write below fails and is only logged.
                lastKnownDrive = value;
                string key = string.Empty;

                try
                {
                    key = ((MetaInstallerComponent)Manager.GetComponent(typeof(MetaInstallerComponent))).ProductRegistryKeyPath;
                    
                    // An empty value removes the registry entry instead of storing an empty
                    // string, and the key is opened writable for that. If the value does not
                    // exist, DeleteValue throws and the error is logged.
                    if (string.IsNullOrEmpty(lastKnownDrive))
                    {
                        using (var productKey = Registry.LocalMachine.OpenSubKey(key, true))
                        {
                            productKey.DeleteValue("LastKnownDrive");
                        }
                        Log.TraceMsg("The value for 'LastKnownDrive' removed from registry.");
                    }
                    else
                    {
                        // CreateSubKey opens the key writable and creates it if needed, so the
                        // first write works even before the product key exists.
                        using (var productKey = Registry.LocalMachine.CreateSubKey(key))
                        {
                            productKey.SetValue("LastKnownDrive", lastKnownDrive);
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.TraceErr(@"Failed to set ""LastKnownDrive"" in {0} to {1}", key, lastKnownDrive);
                    Log.TraceException(e);
                }
            }
        }

        /// <summary>
        /// Queried on every read with no caching; 0 means either no service pack or a failed call.
        /// </summary>
        public static int ServicePackMajor
        {
            get
            {
                NativeMethods.OSVERSIONINFOEX osVersionInfo;

                osVersionInfo = new NativeMethods.OSVERSIONINFOEX();
                // GetVersionEx needs the structure size filled in before the call; every
                // GetVersionEx call in this class is set up the same way.
                osVersionInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                if (NativeMethods.GetVersionEx(ref osVersionInfo))
                {
                    return osVersionInfo.wServicePackMajor;
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns or sets the type of media we're running on - full install or upgrade
        /// </summary>
        public static MediaType MediaType
        {
            get { return mediaType; }
            // Only VerifyCDRoot sets this, on the first media match while the type is Unknown.
            // Nothing here resets it, so the detected type holds for the rest of the process.
            private set
            {
                mediaType = value;
                Log.TraceMsg("MediaType has been set to {0}", value);
            }
        }

        /// <summary>
        /// Verifies that the path points to the media type (upgrade or full) that is currently being tested for
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if the path exists</returns>
        public static bool VerifyCDRoot(ref string path)
        {
            // Accepts any media type; while MediaType is still Unknown, a successful call here is
            // what first detects it.
            return VerifyCDRoot(ref path, null);
        }
        /// <summary>
        /// Verifies that the path points to the media type (upgrade or full) that is currently being tested for
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <param name="expectedType">The expected MediaType MediaType; if null will accept any MediaType.</param>
        /// <returns>True if the path is to the given expected MediaType.</returns>
        public static bool VerifyCDRoot(ref string path, MediaType? expectedType)
        {
            MethodBase method = MethodBase.GetCurrentMethod();

            // While the type is unknown, each known media id is tried, and a match of the wrong
            // type is skipped for the next id. With expectedType Upgrade, a path that holds only
            // the Full marker returns false and leaves MediaType Unknown.
            if (MediaType == MediaType.Unknown)
            {
                // Uncertain what MediaType we're looking to validate. Try all known formats in order 
                // of increasing cost and return success for the first match.

                Log.TraceMsg("{0}: Media type not yet determined", method.Name);

                foreach (var type in mediaIds.Keys)
                {
                    var id = string.Format(CultureInfo.CurrentCulture, MediaIdFileNameFormat, mediaIds[type], IsX64() ? "x64" : "x86");
                    if (VerifyCDRoot(ref path, ref id))
                    {
                        if (!expectedType.HasValue || expectedType.Value == type)
                        {
                            MediaType = type;
                            return true;
                        }
                    }
                }

                return false;
            }

            // check whether the media type we've already determined matches our expectation
            if (expectedType.HasValue && expectedType.Value != MediaType)
            {
                // Once the type is known, asking for a different type fails without touching the
                // disk.
                return false;
            }

            // Only the marker of the type already detected is checked, named from the same id and
            // architecture as during detection.
            string mediaIdFile = string.Format(CultureInfo.CurrentCulture, MediaIdFileNameFormat, mediaIds[MediaType], IsX64() ? "x64" : "x86");

            return VerifyCDRoot(ref path, ref mediaIdFile);
        }

        /// <summary>
        /// Verifies the CD root.  This method checks to see if the path is to the 
        /// root of the CD.  The directory structure may look like this:
        /// \Components
        /// \Install
        /// \Installer
        /// \Payloads.
        /// </summary>
        /// <param name="path">The path of the CD.</param>
        /// <param name="mediaIdFile">The name of the MediaId_xx_xxx file to check for 
        /// the existence of to determine if this is a valid cd root.</param>
        /// <returns>True for valid media</returns>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "The unit manages the life-span of the shell.")]
        /// <remarks>Rewrote this in a way that minimizes the amount of potential problems caused by assuming a certain path structure</remarks>
        private static bool VerifyCDRoot(ref string path, ref string mediaIdFile)
        {
            // Looks for the marker file in three places and returns at the first hit: directly in
            // the media path, one level up, and in an x64 or x86 subfolder. After a hit in the
            // second or third place, path is rewritten to that folder; after a hit in the first
            // place, path is left as passed.
            MethodBase method = MethodBase.GetCurrentMethod();

            string mediaPath;
            // An empty path falls back to LastKnownDrive, then to CDRoot; path itself stays empty
            // if the first check then succeeds.
            if (string.IsNullOrEmpty(path))
            {
                if (string.IsNullOrEmpty(LastKnownDrive))
                {
                    mediaPath = CDRoot;
                }
                else
                {
                    mediaPath = LastKnownDrive;
                }
            } 
            else
            {
                mediaPath = path;
            }

            // First local MediaID check
            //
            string mediaIdPath = Path.Combine(mediaPath, mediaIdFile);
            // For a media path of D:\Media this looks for D:\Media\MediaId_<id>_x64 on an x64
            // machine.
            if (!File.Exists(mediaIdPath))
            {
                Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", method.Name, mediaIdPath);

                // Second MediaID check: going one path element upward

                string rootPath = mediaPath.Substring(0, mediaPath.LastIndexOf('\\'));
                // rootPath drops the last path element. When mediaPath ends in a backslash, that
                // first cut removes only the trailing separator, so a second cut is made:
                // D:\Media\Installer\ becomes D:\Media\Installer and then D:\Media, the same
                // result as for D:\Media\Installer. A three-character root such as D:\ is cut only
                // once, to D:. mediaPath must contain a backslash, or Substring throws.
                if (mediaPath.Length == mediaPath.LastIndexOf('\\') + 1
                    && 3 < mediaPath.Length)
                {
                    rootPath = rootPath.Substring(0, rootPath.LastIndexOf('\\'));
                }

                mediaIdPath = Path.Combine(rootPath, mediaIdFile);
                if (!File.Exists(mediaIdPath))
                {
                    Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", method.Name, mediaIdPath);

                    // Third check for a dedicated subdirectory for architecture:
                    // 
                    // \x64 or x86
                    //      \MediaId_GUID_Arch

                    string testPath = Path.Combine(mediaPath, IsX64() ? "x64" : "x86");
                    // The subfolder name follows the native architecture, so any machine that is
                    // not x64, IA64 included, looks in x86.
                    mediaIdPath = Path.Combine(testPath, mediaIdFile);
                    // Both the subfolder and the file inside it must exist for this check to pass.
                    if (!Directory.Exists(testPath) || !File.Exists(mediaIdPath))
                    {
                        Log.TraceMsg("{0}: Failed to find the MediaID file at '{1}'", method.Name, mediaIdPath);

                        return false;
                    }

                    // A hit in the architecture subfolder makes that subfolder the media path for
                    // the caller.
                    path = testPath;
                }
                else
                {
                    // A hit one level up makes the parent folder the media path for the caller.
                    path = rootPath;
                }
            }

            Log.TraceMsg("{0}: Found MediaID file at '{1}'", method.Name, path);
            return true;
        }

        /// <summary>
        /// Null until the first read; a failed GetVersionEx caches false rather than retrying.
        /// </summary>
        private static bool? isServerOS = null;
        public static bool IsServerOS
        {
            get
            {
                if (!isServerOS.HasValue)
                {
                    var osExInfo = new NativeMethods.OSVERSIONINFOEX();
                    osExInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                    if (NativeMethods.GetVersionEx(ref osExInfo))
                    {
                        // Only the VER_NT_SERVER product type counts as server; any other product
                        // type reported by GetVersionEx gives false.
                        isServerOS = (osExInfo.wProductType == NativeMethods.VER_NT_SERVER);
                    }
                    else
                    {
                        isServerOS = false;
                    }
                }
                return isServerOS.Value;
            }
        }

        /// <summary>
        /// Cached result of the Windows Media feature detection.
        /// </summary>
        /// <remarks>
        /// On client OSes the registry is queried; on server OSes the feature is assumed to be installed.
        /// </remarks>
        private static bool? _isWindowsMediaFeatureInstalled = null;
        public static bool IsWindowsMediaFeatureInstalled
        {
            get
            {
                // The result is cached for the process. That includes the false set before the
                // registry read, which stays when that read throws.
                if (!_isWindowsMediaFeatureInstalled.HasValue)
                {
                    if (!InstallationEnvironment.IsServerOS)
                    {
                        // Assume the feature is missing unless the registry shows it
                        _isWindowsMediaFeatureInstalled = false;
                        string key = string.Empty;
                        try
                        {
                            key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\WindowsFeatures\WindowsMediaVersion";

                            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
                            {
                                // The feature counts as present only if the key exists and has a
                                // Version value; a key without that value gives false.
                                _isWindowsMediaFeatureInstalled = (subKey != null && subKey.GetValue("Version", null) != null);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.TraceErr(@"Failed to get ""Windows Media Version"" from {0}.", key);
                            Log.TraceException(e);
                        }
                        Log.TraceMsg("Windows Media Feature " + (_isWindowsMediaFeatureInstalled.Value ? "" : "not ") + "installed.");
                    }
                    else
                    {
                        // Assume the feature is installed on servers for now.
                        _isWindowsMediaFeatureInstalled = true;
                    }

                }
                return _isWindowsMediaFeatureInstalled.Value;
            }

        }

        private static uint? _operatingSystemSku = null;
        public static uint OperatingSystemSku
        {
            get
            {
                if (!_operatingSystemSku.HasValue)
                {
                    // 0 is both the starting value and the failure marker. It is cached too, so a
                    // failed query is not repeated.
                    _operatingSystemSku = 0;
                    try
                    {
                        // OperatingSystemSKU for Server SKUs
                        // https://msdn.microsoft.com/en-us/library/windows/desktop/dn387430(v=vs.85).aspx
                        ManagementObjectSearcher sku = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                        // If several instances are returned, the value of the last one is kept; no
                        // instances leaves 0.
                        foreach (ManagementObject skuItem in sku.Get())
                        {
                            // A missing property or a non-numeric value throws inside the try and
                            // is logged by message only. The value read before it is kept, which
                            // is 0 on the first instance.
                            _operatingSystemSku = uint.Parse(skuItem["OperatingSystemSKU"].ToString(), CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceErr("Exception {0} while querying WMI for OperatingSystemSKU", ex.Message);
                    }
                    if (_operatingSystemSku == 0)
                    {
                        Log.TraceErr("OperatingSystemSKU - WMI failed to return the OperatingSystemSKU");
                    }
                }
                return _operatingSystemSku.Value;
            }
        }

        /// <summary>
        /// The base operating system.
        /// </summary>
        private static OS? osVersion = null;

        /// <summary>
        /// Gets the operating system version
        /// </summary>
        /// <value>The OS.</value>
        /// <remarks>
        /// Don't use Environment.OSVersion to retrieve the OS versions.
        /// If an app is not manifested for Windows8.1+, this API will fail to retrieve the accurate OS version.
        /// Use NativeMethods.GetVersionEx to retrieve them. Still, App manifesting may be required for Windows10 builds, (cause MSFT developer tools are not yet ready).
        /// </remarks>
        [SuppressMessage("Microsoft.Portability", "CA1416:ValidatePlatformCompatibility", Justification = "The support warnings.")]
        public static OS OSVersion
        {
            get
            {
                // Detection runs once, and the result, Unknown included, is cached and logged.
                if (!osVersion.HasValue)
                {
                    // Environment.OSVersion supplies the platform, major, minor and build numbers;
                    // GetVersionEx then tells workstation product types from the others within the
                    // same version number.
                    var osInfo = Environment.OSVersion;
                    osVersion = OS.Unknown;
                    switch (osInfo.Platform)
                    {
                        case PlatformID.Win32NT:
                            switch (osInfo.Version.Major)
                            {
                                // For major 5, minor 0 is split by product type, minor 1 always
                                // maps to WindowsXP, and minor 2 checks the R2 system metric
                                // before the product type.
                                case 5:
                                    {
                                        var OsExInfo = new NativeMethods.OSVERSIONINFOEX();
                                        OsExInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                                        switch (osInfo.Version.Minor)
                                        {
                                            case 0:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.Windows2000;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.Windows2000Server;
                                                    }
                                                }
                                                break;
                                            case 1:
                                                osVersion = OS.WindowsXP;
                                                break;
                                            case 2:
                                                // A non-zero SERVERR2 metric wins over the product
                                                // type, and GetVersionEx is then not called.
                                                if (NativeMethods.GetSystemMetrics(NativeMethods.SystemMetric.SERVERR2) != 0)
                                                {
                                                    osVersion = OS.WindowsServer2003R2;
                                                }
                                                else if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.WindowsXP;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.WindowsServer2003;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;

                                // Major 6 maps minors 0 to 3 by product type, and minor 3
                                // workstations map to Windows8 just like minor 2. A GetVersionEx
                                // failure, or any other minor, leaves Unknown.
                                case 6:
                                    {
                                        var OsExInfo = new NativeMethods.OSVERSIONINFOEX();
                                        OsExInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                                        switch (osInfo.Version.Minor)
                                        {
                                            case 0:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.WindowsVista;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.WindowsServer2008;
                                                    }
                                                }
                                                break;
                                            case 1:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.Windows7;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.WindowsServer2008R2;
                                                    }
                                                }
                                                break;
                                            case 2:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.Windows8;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.WindowsServer2012;
                                                    }
                                                }
                                                break;
                                            case 3:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        osVersion = OS.Windows8;
                                                    }
                                                    else
                                                    {
                                                        osVersion = OS.WindowsServer2012R2;
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;

                                // Major 10 with minor 0 is split by product type and then by build
                                // number.
                                case 10:
                                    {
                                        // Use GetVersionEx to retrieve the OS version instead as GetVersion do not guarantee correct information for the current OS
                                        var OsExInfo = new NativeMethods.OSVERSIONINFOEX();
                                        OsExInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));

                                        switch (osInfo.Version.Minor)
                                        {
                                            case 0:
                                                if (NativeMethods.GetVersionEx(ref OsExInfo))
                                                {
                                                    if (OsExInfo.wProductType == NativeMethods.VER_NT_WORKSTATION)
                                                    {
                                                        // Workstation builds of 22000 and above map to
                                                        // Windows11, so build 22000 gives Windows11 and
                                                        // build 19045 gives Windows10.
                                                        if (osInfo.Version.Build >= 22000)
                                                        {
                                                            osVersion = OS.Windows11;
                                                        }
                                                        else
                                                        {
                                                            osVersion = OS.Windows10;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Other product types use strict thresholds: build
                                                        // 20348 gives WindowsServer2022, 17763 gives
                                                        // WindowsServer2019 and 14393 gives
                                                        // WindowsServer2016. A build of exactly 20000 falls
                                                        // to WindowsServer2019.
                                                        if (osInfo.Version.Build > 20000)
                                                        {
                                                            osVersion = OS.WindowsServer2022;
                                                        }
                                                        else if (osInfo.Version.Build > 17000)
                                                        {
                                                            osVersion = OS.WindowsServer2019;
                                                        }
                                                        else
                                                        {
                                                            osVersion = OS.WindowsServer2016;
                                                        }

                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;
                            }
                            break;
                    }
                    // With DisableOSCheck set, an undetected OS is taken as WindowsServer2019 when
                    // IsServerOS is true and as Windows10 otherwise; a detected OS is never
                    // replaced.
                    if (osVersion == OS.Unknown && UserPrefs.DisableOSCheck)
                    {
                        if (IsServerOS)
                        {
                            osVersion = OS.WindowsServer2019;
                        }
                        else
                        {
                            osVersion = OS.Windows10;
                        }
                    }
                    Log.TraceMsg("Operation system: {0} {1}", osVersion, IsX64() ? "64bit" : "32bit");
                }
                return osVersion.Value;
            }
        }

        /// <summary>
        /// The OS operating system installation type.
        /// </summary>
        private static OSInstallation? _osInstallationType = null;
        public static OSInstallation OSInstallationType
        {
            get
            {
                // Starts as Undefined and is cached even when the registry lookup fails, so
                // detection happens once.
                if (!_osInstallationType.HasValue)
                {
                    _osInstallationType = OSInstallation.Undefined;
                    try
                    {
                        // Registry.GetValue returns the supplied empty default when the value is
                        // missing and null when the key is missing; neither matches below, so the
                        // result stays Undefined. A non-string value makes the cast throw, and
                        // that exception is logged.
                        string osInstallationtype = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion", "InstallationType", "");
                        // The comparisons ignore case; "Server Nano" maps to NanoServer, and any
                        // other text stays Undefined.
                        if (string.Compare(osInstallationtype, "Client", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            _osInstallationType = OSInstallation.Client;
                        }
                        else if (string.Compare(osInstallationtype, "Server", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            _osInstallationType = OSInstallation.Server;
                        }
                        else if (string.Compare(osInstallationtype, "Server Core", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            _osInstallationType = OSInstallation.ServerCore;
                        }
                        else if (string.Compare(osInstallationtype, "Server Nano", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            _osInstallationType = OSInstallation.NanoServer;
                        }
                        Log.TraceMsg("OS Installation Type {0} detected.", _osInstallationType);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Failed to determine Os Installation Type");
                        Log.TraceException(e);
                    }
                }
                return _osInstallationType.Value;
            }
        }
        
        internal static ProcessorArchitecture GetProcessorArchitecture()
        {
            // The value is cached unless it is Unknown, so a machine that reports the unknown code
            // is queried again on every call. Codes not named in the enum are cast as they are and
            // cached.
            if (_architecture != ProcessorArchitecture.Unknown)
                return _architecture;

            NativeMethods.SYSTEM_INFO info = new NativeMethods.SYSTEM_INFO();
            // GetNativeSystemInfo reports the machine's native architecture, so a 32-bit process
            // on 64-bit Windows still gets x64.
            NativeMethods.GetNativeSystemInfo(ref info);
            _architecture = (ProcessorArchitecture)info.wProcessorArchitecture;
            return _architecture;
        }

        /// <summary>
        /// Drives the x64/x86 choice in media file names, subfolders and logs; every architecture
        /// other than x64 is treated as x86 there.
        /// </summary>
        public static bool IsX64()
        {
            return GetProcessorArchitecture() == ProcessorArchitecture.x64;
        }

        /// <summary>
        /// True only for x86 itself; IA64, unknown and other codes give false from both IsX86 and
        /// IsX64.
        /// </summary>
        public static bool IsX86()
        {
            return GetProcessorArchitecture() == ProcessorArchitecture.x86;
        }

       
        public static bool IsSupportedOS
        {
            get
            {
                // Picks between two pairs of CoreUtilities checks: with IsVdaMetaInstaller set,
                // either IsVdaServerOS or IsVdaOS is enough; otherwise either IsServerOS or
                // SupportedWorkstationOS is enough. The result is not cached here.
                return CoreUtilities.IsVdaMetaInstaller ? (CoreUtilities.IsVdaServerOS || CoreUtilities.IsVdaOS)
                    : (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
            }
        }

        public static bool IsDomainController
        {
            get
            {
                var osExInfo = new NativeMethods.OSVERSIONINFOEX();
                osExInfo.dwOSVersionInfoSize = Marshal.SizeOf(typeof(NativeMethods.OSVERSIONINFOEX));
                // Not cached; true only when GetVersionEx succeeds and reports the
                // VER_DOMAIN_CONTROLLER product type, so a failed call reads as false.
                return NativeMethods.GetVersionEx(ref osExInfo) && osExInfo.wProductType == NativeMethods.VER_DOMAIN_CONTROLLER;
            }
        }

    }
}
