/*
 * Reads a package manifest, taken either from the AppxManifest.xml entry of a package archive or
 * from a stream the caller supplies, and exposes package identity, per-application data and icon
 * bytes. Both constructors parse through an XmlParser and copy the package guid, version guid,
 * version and properties up front. They wrap argument, XML and null-reference failures in
 * ManifestException. Application lists, shortcuts, command line arguments and icon location tables
 * are loaded from the parser on first use and then cached in fields. Icons come from a UNC share
 * through FileStream, or from inside the archive through ZipExtractor after XmlParser converts the
 * path. A .ico file is returned whole; any other file goes through ExtractIcon, which supplies the
 * first image. Only the path constructor records the archive location, so archive lookups depend
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Obrotro.IconConverter;
using Obrotro.VirtApp.Vda.Common;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// Reads the manifest of a package and the icons it refers to
    /// </summary>
    public class PkgManifest
    {
        /// <summary>
        /// Set only by the path constructor; it stays null for the stream constructor, and
        /// TargetExistsInPackage then returns true without checking.
        /// </summary>
        private string m_appvFileLocation;
        private XmlParser m_xmlParser;
        /// <summary>
        /// Application id to name, filled by GetApplications; it starts empty and is replaced when
        /// a load returns entries.
        /// </summary>
        private Dictionary<string, string> m_appIdAndNames;
        /// <summary>
        /// Starts empty; GetShortcuts treats an empty sequence as not yet loaded.
        /// </summary>
        private IEnumerable<Shortcut> m_Shortcuts;
        private string m_packageGuid;
        private string m_packageVersionGuid;
        private Dictionary<string, string> m_packageProperties;
        private string m_packageVersion;
        /// <summary>
        /// Set after GetIcon first loads m_iconLocations, even when the parser returned null or an
        /// empty table.
        /// </summary>
        private bool m_bIconLocations;
        /// <summary>
        /// One-time load flag for m_shortcutIconLocations, used by GetShortcutIcon.
        /// </summary>
        private bool m_bShortcutIconLocations;
        /// <summary>
        /// Set only when the parser returned a non-empty application table, so an empty result is
        /// asked for again on the next call.
        /// </summary>
        private bool m_bAppMappings;
        private Dictionary<string, string> m_iconLocations;
        private Dictionary<string, string> m_shortcutIconLocations;
        private bool m_bCmdArgs;
        private Dictionary<string, string> m_cmdArgsTable;
        /// <summary>
        /// Starts empty so that GetApplications2 can decide with Any() whether to load.
        /// </summary>
        private IEnumerable<ManifestApplication> m_richApplications = Enumerable.Empty<ManifestApplication>();

        /// <summary>
        /// Factory that does the same as the archive path constructor.
        /// </summary>
        public static PkgManifest GetPkgManifest(string packageAppVFile)
        {
            return new PkgManifest(packageAppVFile);
        }

        /// <summary>
        /// Factory that does the same as the stream constructor.
        /// </summary>
        public static PkgManifest GetPkgManifest(Stream xmlFileStream)
        {
            return new PkgManifest(xmlFileStream);
        }

        /// <summary>
        /// Reads the manifest from the package file
        /// </summary>
        /// <param name="packageAppVFile"></param>
        public PkgManifest(string packageAppVFile)
        {
            Logger.LogEntry(".ctor");
            try
            {
                // Parameter name reported by the argument exceptions below.
                const string paramName = "packageAppVFile";
                // Only this constructor creates the table; after the stream constructor it stays
                // null until GetCmdLineArgs loads it.
                m_cmdArgsTable = new Dictionary<string, string>();
                // The null and empty checks sit outside the inner try, so they throw
                // ArgumentNullException and ArgumentException directly rather than
                // ManifestException.
                if (packageAppVFile == null)
                {
                    Logger.LogError("Input Argument is null", null, ".ctor", null);
                    throw new ArgumentNullException(paramName);
                }
                if (packageAppVFile.Length == 0)
                {
                    Logger.LogError("Input Argument length is zero.", null, ".ctor", null);
                    throw new ArgumentException(paramName);
                }
                try
                {
                    m_appvFileLocation = packageAppVFile;
                    // The extracted entry stream is disposed when the using block ends, after the
                    // parser has been built and the identity values copied.
                    using (Stream manifestStream = ZipExtractor.Extract(m_appvFileLocation, "AppxManifest.xml"))
                    {
                        m_xmlParser = new XmlParser(manifestStream, AppVXmlType.AppVManifest);
                        m_packageGuid = m_xmlParser.PackageGuid;
                        m_packageVersionGuid = m_xmlParser.PackageVersionGuid;
                        m_packageVersion = m_xmlParser.PackageVersion;
                        m_packageProperties = m_xmlParser.PackageProperties();
                        // Start empty so that the cache checks in GetApplications and GetShortcuts
                        // see nothing loaded.
                        m_appIdAndNames = new Dictionary<string, string>();
                        m_Shortcuts = Enumerable.Empty<Shortcut>();
                    }
                }
                catch (ArgumentNullException ex)
                {
                    Logger.LogError("Argument Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Wrong Arguments passed ", ex);
                }
                catch (XmlException ex)
                {
                    Logger.LogError("Xml Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Error occurred when reading the config file from .appv", ex);
                }
                catch (NullReferenceException ex)
                {
                    Logger.LogError("Null Reference Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Null Reference Exceptionn occurred while fetching .appv", ex);
                }
                catch (Exception ex)
                {
                    // Other failures are logged and rethrown with their own type.
                    Logger.LogError("Exception occurred in constructor.", ex, ".ctor", null);
                    throw;
                }
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Reads the manifest from the given manifest stream
        /// </summary>
        /// <param name="xmlFileStream"></param>
        public PkgManifest(Stream xmlFileStream)
        {
            Logger.LogEntry(".ctor");
            try
            {
                // A null stream is reported under the same parameter name that the path
                // constructor uses.
                const string paramName = "packageAppVFile";
                if (xmlFileStream == null)
                {
                    Logger.LogError("Input Argument is null", null, ".ctor", null);
                    throw new ArgumentNullException(paramName);
                }
                try
                {
                    // m_appvFileLocation is not set on this path, so it stays null.
                    m_xmlParser = new XmlParser(xmlFileStream, AppVXmlType.AppVManifest);
                    m_packageGuid = m_xmlParser.PackageGuid;
                    m_packageVersionGuid = m_xmlParser.PackageVersionGuid;
                    m_packageVersion = m_xmlParser.PackageVersion;
                    m_packageProperties = m_xmlParser.PackageProperties();
                    m_appIdAndNames = new Dictionary<string, string>();
                    m_Shortcuts = Enumerable.Empty<Shortcut>();
                }
                catch (ArgumentNullException ex)
                {
                    Logger.LogError("Argument Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Wrong Arguments passed.", ex);
                }
                catch (XmlException ex)
                {
                    Logger.LogError("Xml Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Error occurred while  reading the config file from .appv", ex);
                }
                catch (NullReferenceException ex)
                {
                    Logger.LogError("Null Reference Exception occurred in constructor.", ex, ".ctor", null);
                    throw new ManifestException("Internal Exception occurred while fetching .appv", ex);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Exception occurred in constructor.", ex, ".ctor", null);
                    throw;
                }
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Reads the whole stream into a byte array
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static byte[] ReadFully(Stream input)
        {
            // Copies in chunks of 16384 bytes. Read can return fewer bytes than asked, so each
            // write uses the returned count, and a return of 0 ends the loop. Reading starts at
            // the stream's current position, and the input stream is left open.
            byte[] buffer = new byte[16384];
            using (MemoryStream memoryStream = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, read);
                }
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Returns a shortcut's icon bytes by file id, or null when the id is not listed, its
        /// location is empty or no image is found. Shortcut icon locations are loaded from the
        /// parser on the first call. Archive paths are converted with ConvertToWindowsPath and
        /// GetEncodedPath before extraction, and UNC paths are opened as files.
        /// </summary>
        public byte[] GetShortcutIcon(string fileId)
        {
            byte[] icon = null;
            string iconLocation = "";
            bool isUnc = false;
            Stream iconStream = null;
            if (!m_bShortcutIconLocations)
            {
                m_shortcutIconLocations = m_xmlParser.GetShortcutIconsLocations();
                m_bShortcutIconLocations = true;
            }
            // An id not in the table skips everything, and icon stays null.
            if (m_shortcutIconLocations.TryGetValue(fileId, out iconLocation))
            {
                // Whether a location is UNC is decided on the raw manifest value, before any path
                // conversion.
                isUnc = IsUnc(iconLocation);
                if (!string.IsNullOrEmpty(iconLocation))
                {
                    if (!isUnc)
                    {
                        iconLocation = XmlParser.ConvertToWindowsPath(iconLocation, true);
                        iconLocation = XmlParser.GetEncodedPath(iconLocation);
                    }
                    iconStream = isUnc
                        ? new FileStream(iconLocation, FileMode.Open, FileAccess.Read)
                        : ZipExtractor.Extract(m_appvFileLocation, iconLocation);
                    if (iconStream != null)
                    {
                        // The check is case-sensitive, so "a.ico" is read as raw bytes while
                        // "a.ICO" or "a.exe" goes to ExtractIcon.
                        if (iconLocation.Substring(iconLocation.Length - 4, 4).Equals(".ico"))
                        {
                            icon = ReadFully(iconStream);
                        }
                        else
                        {
                            // Only the first image ExtractIcon returns is used; a null or empty
                            // list leaves icon null.
                            IList<byte[]> icons = ExtractIcon.FromStream(iconStream, Array.Empty<int>());
                            if (icons != null && icons.Any())
                            {
                                icon = icons[0];
                            }
                        }
                    }
                }
            }
            // Only a FileStream opened for a UNC location is closed here.
            if (isUnc && iconStream != null)
            {
                iconStream.Close();
            }
            return icon;
        }

        /// <summary>
        /// Says whether a manifest path exists inside the package archive. With no archive path,
        /// and for UNC paths, it returns true without checking.
        /// </summary>
        public bool TargetExistsInPackage(string targetPath)
        {
            if (string.IsNullOrEmpty(m_appvFileLocation))
            {
                return true;
            }
            if (IsUnc(targetPath))
            {
                return true;
            }
            // Uses the same conversion as the icon lookups, so both map a manifest path to an
            // archive entry the same way.
            targetPath = XmlParser.ConvertToWindowsPath(targetPath, true);
            targetPath = XmlParser.GetEncodedPath(targetPath);
            return ZipExtractor.FileExists(m_appvFileLocation, targetPath);
        }

        /// <summary>
        /// Gets the icon of an application from its icon file, its target executable
        /// or, when no icon is listed, from the target path itself
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public byte[] GetIcon(string appId)
        {
            Logger.LogEntry("GetIcon");
            // Stays null unless some branch finds an image; it is also the value returned when a
            // DirectoryNotFoundException is swallowed below.
            byte[] icon = null;
            try
            {
                // Declared outside the branches because the shared ExtractIcon step further down
                // uses it to decide whether to close the stream.
                bool isUnc = false;
                // Loaded once; the flag is set even for a null or empty result, so later calls
                // skip the parser.
                if (!m_bIconLocations)
                {
                    m_iconLocations = m_xmlParser.GetIcons();
                    m_bIconLocations = true;
                }
                // With no icon table at all, nothing is tried and null is returned. An id missing
                // from a non-empty table is different: it falls back to the target path in the
                // else branch.
                if (m_iconLocations != null && m_iconLocations.Count != 0)
                {
                    string iconLocation = "";
                    // A listed id uses its icon location, and an empty location falls to the
                    // executable branch.
                    if (m_iconLocations.TryGetValue(appId, out iconLocation))
                    {
                        Stream iconStream = null;
                        // A value that is not a valid absolute URI counts as a non-UNC path.
                        isUnc = IsUnc(iconLocation);
                        if (!string.IsNullOrEmpty(iconLocation))
                        {
                            if (!isUnc)
                            {
                                Logger.LogMessage("GetIcon #1", "GetIcon");
                                iconLocation = XmlParser.ConvertToWindowsPath(iconLocation, true);
                                iconLocation = XmlParser.GetEncodedPath(iconLocation);
                                Logger.LogMessage(string.Format(CultureInfo.CurrentCulture, "Retrieving icon data from local path '{0}'", iconLocation), "GetIcon");
                            }
                            else
                            {
                                Logger.LogMessage("GetIcon #2", "GetIcon");
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data from unc path '{0}'", iconLocation), "GetIcon");
                            }
                            // Last four characters of the converted path, compared
                            // case-sensitively with ".ico" below.
                            string extension = iconLocation.Substring(iconLocation.Length - 4, 4);
                            if (extension.Equals(".ico"))
                            {
                                // Any exception while opening the stream is caught, and the same
                                // iconLocation is then tried through the archive extractor
                                // instead.
                                try
                                {
                                    if (isUnc)
                                    {
                                        Logger.LogMessage("GetIcon #3", "GetIcon");
                                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from unc path '{0}'", iconLocation), "GetIcon");
                                        iconStream = new FileStream(iconLocation, FileMode.Open, FileAccess.Read);
                                    }
                                    else
                                    {
                                        Logger.LogMessage("GetIcon #4", "GetIcon");
                                        FileLogger.TraceMsg("PkgManifest::GetIcon #4", Globals.ModuleName);
                                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from local path '{0}'", iconLocation), "GetIcon");
                                        iconStream = ZipExtractor.Extract(m_appvFileLocation, iconLocation);
                                    }
                                }
                                catch (Exception)
                                {
                                    Logger.LogMessage("GetIcon #5", "GetIcon");
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from local path '{0}'", iconLocation), "GetIcon");
                                    iconStream = ZipExtractor.Extract(m_appvFileLocation, iconLocation);
                                }
                                // A .ico stream that was obtained is returned as raw bytes,
                                // without ExtractIcon.
                                if (iconStream != null)
                                {
                                    Logger.LogMessage("Getting Icon from .ico file", "GetIcon");
                                    icon = ReadFully(iconStream);
                                    if (isUnc)
                                    {
                                        Logger.LogMessage("GetIcon #6", "GetIcon");
                                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Closing icon data stream from unc path '{0}'", iconLocation), "GetIcon");
                                        iconStream.Close();
                                    }
                                    return icon;
                                }
                            }
                            // Reached for non-.ico locations, or when the .ico stream came back
                            // null. A UNC location is reopened as a file, while an archive
                            // location switches to extracting the application's target path.
                            if (iconStream == null || !extension.Equals(".ico"))
                            {
                                Logger.LogMessage("iconStream is null or file type is not .ico", "GetIcon");
                                string targetPath = m_xmlParser.GetTargetPath(appId);
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "appid is '{0}' and strIconLocation path is '{1}'", appId, iconLocation), "GetIcon");
                                if (isUnc)
                                {
                                    Logger.LogMessage("GetIcon #7", "GetIcon");
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from unc path '{0}'", targetPath), "GetIcon");
                                    iconStream = new FileStream(iconLocation, FileMode.Open, FileAccess.Read);
                                }
                                else
                                {
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from local path '{0}'", targetPath), "GetIcon");
                                    targetPath = m_xmlParser.GetTargetPath(appId);
                                    // Only GetEncodedPath is applied to the target path here, not
                                    // ConvertToWindowsPath.
                                    iconStream = ZipExtractor.Extract(m_appvFileLocation, XmlParser.GetEncodedPath(targetPath));
                                }
                            }
                        }
                        else
                        {
                            Logger.LogMessage("Extracting icon from .exe", "GetIcon");
                            string targetPath = m_xmlParser.GetTargetPath(appId);
                            string streamPath = string.Empty;
                            if (isUnc)
                            {
                                Logger.LogMessage("GetIcon #8", "GetIcon");
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from unc path '{0}'", targetPath), "GetIcon");
                                streamPath = targetPath;
                                // The position is set to 0 before ExtractIcon reads the stream.
                                iconStream = new FileStream(streamPath, FileMode.Open, FileAccess.Read) { Position = 0L };
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Length of stream is {0}", iconStream.Length), "GetIcon");
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Stream supports reading = {0}", iconStream.CanRead), "GetIcon");
                            }
                            else
                            {
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Retrieving icon data stream from local path '{0}'", targetPath), "GetIcon");
                                targetPath = m_xmlParser.GetTargetPath(appId);
                                streamPath = XmlParser.GetEncodedPath(targetPath);
                                iconStream = ZipExtractor.Extract(m_appvFileLocation, streamPath);
                            }
                        }
                        // Whatever stream the branches above chose goes through ExtractIcon. The
                        // first image is returned, and a null or empty result returns null.
                        if (iconStream != null)
                        {
                            IList<byte[]> icons = ExtractIcon.FromStream(iconStream, Array.Empty<int>());
                            if (icons != null && icons.Count() > 0)
                            {
                                icon = icons[0];
                                if (isUnc)
                                {
                                    Logger.LogMessage("GetIcon #9", "GetIcon");
                                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Closing icon data stream from unc path '{0}'", iconLocation), "GetIcon");
                                    iconStream.Close();
                                }
                                return icon;
                            }
                            if (isUnc)
                            {
                                Logger.LogMessage("GetIcon #10", "GetIcon");
                                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Closing icon data stream from unc path '{0}'", iconLocation), "GetIcon");
                                iconStream.Close();
                            }
                            return null;
                        }
                        // A null stream from the branches above ends here with icon still null.
                        Logger.LogMessage("GetIcon #11", "GetIcon");
                    }
                    else
                    {
                        Logger.LogMessage("GetIcon #12", "GetIcon");
                        // This id has no icon entry, so its target path decides where the icon
                        // comes from.
                        string targetPath = m_xmlParser.GetTargetPath(appId);
                        if (targetPath != null)
                        {
                            // A ':' as the second character, as in "C:\app.exe", marks an absolute
                            // local path, so the icon is read from that file directly rather than
                            // from the archive.
                            if (targetPath.Substring(1, 1).Equals(":"))
                            {
                                Logger.LogMessage("Handling cases like Internet Explorer where targetinpackage is false", "GetIcon");
                                IList<byte[]> fileIcons = ExtractIcon.FromFile(targetPath, Array.Empty<int>());
                                if (fileIcons != null && fileIcons.Count() > 0)
                                {
                                    icon = fileIcons[0];
                                    return icon;
                                }
                                return null;
                            }
                            // Otherwise only targets ending in ".exe", in any case, are extracted
                            // from the archive; any other target leaves icon null.
                            if (targetPath.Substring(targetPath.Length - 4, 4).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.LogMessage("Handling cases where applications doesn't have any shortcuts like XmlEditor", "GetIcon");
                                string encodedPath = XmlParser.GetEncodedPath(targetPath);
                                Stream exeStream = ZipExtractor.Extract(m_appvFileLocation, encodedPath);
                                if (exeStream != null)
                                {
                                    IList<byte[]> exeIcons = ExtractIcon.FromStream(exeStream, Array.Empty<int>());
                                    if (exeIcons != null && exeIcons.Count() > 0)
                                    {
                                        Logger.LogMessage("IconList is not null", "GetIcon");
                                        icon = exeIcons[0];
                                        return icon;
                                    }
                                    return null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only DirectoryNotFoundException is swallowed, and the method then returns
                // whatever icon holds; every other exception is logged and rethrown.
                Logger.LogError("Exception occurred in GetIcon", ex, "GetIcon", null);
                if (!(ex is DirectoryNotFoundException))
                {
                    throw;
                }
            }
            finally
            {
                Logger.LogExit("GetIcon");
            }
            return icon;
        }

        public string GetAppVersion(string appId)
        {
            Logger.LogEntry("GetAppVersion");
            try
            {
                // Passes straight through to the parser, with no caching.
                return m_xmlParser.GetAppVersion(appId);
            }
            finally
            {
                Logger.LogExit("GetAppVersion");
            }
        }

        public bool GetTargetInPackage(string appId)
        {
            Logger.LogEntry("GetTargetInPackage");
            try
            {
                // Passes straight through to the parser, with no caching.
                return m_xmlParser.GetTargetInPackage(appId);
            }
            finally
            {
                Logger.LogExit("GetTargetInPackage");
            }
        }

        /// <summary>
        /// Gets the executable path; paths inside the package are prefixed
        /// with the package and version guids
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public string GetExecutablePath(string appId)
        {
            Logger.LogEntry("GetExecutablePath");
            try
            {
                // For a target inside the package the result is package guid, version guid and
                // target joined by backslashes; with guids P and V, target "bin\app.exe" becomes
                // "P\V\bin\app.exe".
                StringBuilder executablePath = new StringBuilder();
                Logger.LogMessage("Getting Executable Path.", "GetExecutablePath");
                string targetPath = m_xmlParser.GetTargetPath(appId);
                // A null target gives an empty string, not null.
                if (targetPath != null)
                {
                    // Absolute local paths such as "C:\app.exe" are returned unchanged.
                    if (targetPath.Substring(1, 1).Equals(":"))
                    {
                        executablePath.Append(targetPath);
                    }
                    else
                    {
                        executablePath.Append(m_packageGuid).Append("\\").Append(m_packageVersionGuid).Append("\\").Append(targetPath);
                    }
                }
                return executablePath.ToString();
            }
            finally
            {
                Logger.LogExit("GetExecutablePath");
            }
        }

        public string GetCmdLineArgs(string appId)
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
                string cmdLineArgs = null;
                // A null id throws, and an empty id or an unknown id returns null.
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetCmdLineArgs.", null, "GetCmdLineArgs", null);
                    throw new ArgumentNullException("appId", "appId cannot be null");
                }
                if (appId.Length != 0)
                {
                    // The table is loaded on the first call with a non-empty id and is kept even
                    // when the parser returned null.
                    if (!m_bCmdArgs)
                    {
                        Logger.LogMessage("Fetching Cmd Line Args", "GetCmdLineArgs");
                        m_cmdArgsTable = m_xmlParser.GetCmdLineArgs();
                        m_bCmdArgs = true;
                    }
                    string value;
                    // Only null is tested, so an empty table simply misses and null is returned.
                    if (m_cmdArgsTable != null && m_cmdArgsTable.TryGetValue(appId, out value))
                    {
                        cmdLineArgs = value;
                        Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Cmd Line is:{0}", cmdLineArgs), "GetCmdLineArgs");
                    }
                }
                return cmdLineArgs;
            }
            finally
            {
                Logger.LogExit("GetCmdLineArgs");
            }
        }

        public string GetWorkingDirectory(string appId)
        {
            Logger.LogEntry("GetWorkingDirectory");
            try
            {
                if (appId == null)
                {
                    Logger.LogError("Argument Null Exception occurred in GetWorkingDirectory.", null, "GetWorkingDirectory", null);
                    throw new ArgumentNullException("appId", "appId cannot be null");
                }
                // Read from the parser on every call; null or empty means no directory is
                // configured and is returned as it is.
                string workingDirectory = m_xmlParser.GetWorkingDirectory(appId);
                if (string.IsNullOrEmpty(workingDirectory))
                {
                    Logger.LogMessage("No working directory is configured", "GetWorkingDirectory");
                }
                else
                {
                    Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Working directory is '{0}'", workingDirectory), "GetWorkingDirectory");
                }
                return workingDirectory;
            }
            finally
            {
                Logger.LogExit("GetWorkingDirectory");
            }
        }

        public Dictionary<string, string> GetApplications()
        {
            Logger.LogEntry("GetApplications");
            try
            {
                // A null or empty result leaves m_bAppMappings false, so the parser is asked again
                // next time and this call returns null.
                if (!m_bAppMappings)
                {
                    m_appIdAndNames = m_xmlParser.GetApplications();
                    if (m_appIdAndNames != null && m_appIdAndNames.Count != 0)
                    {
                        m_bAppMappings = true;
                    }
                }
                if (m_bAppMappings)
                {
                    // Returns the cached dictionary itself, so a caller's changes are seen by
                    // later calls.
                    return m_appIdAndNames;
                }
                return null;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in GetApplications", ex, "GetApplications", null);
                throw;
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Exception occurred in GetApplications", ex, "GetApplications", null);
                throw;
            }
            finally
            {
                Logger.LogExit("GetApplications");
            }
        }

        public IEnumerable<Shortcut> GetShortcuts()
        {
            Logger.LogEntry("GetShortcuts");
            try
            {
                // Loading depends on emptiness rather than a flag, so a manifest without shortcuts
                // is queried again on each call; a non-empty result is kept and returned as it is.
                if (!m_Shortcuts.Any())
                {
                    Logger.LogMessage("Fetching application ID mappings ", "GetShortcuts");
                    m_Shortcuts = m_xmlParser.GetShortcuts();
                }
                return m_Shortcuts;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in GetShortcuts", ex, "GetShortcuts", null);
                throw;
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Exception occurred in GetShortcuts", ex, "GetShortcuts", null);
                throw;
            }
            finally
            {
                Logger.LogExit("GetShortcuts");
            }
        }

        public IEnumerable<ManifestApplication> GetApplications2()
        {
            Logger.LogEntry("GetApplications2");
            try
            {
                // Same emptiness-based caching as GetShortcuts.
                if (!m_richApplications.Any())
                {
                    m_richApplications = m_xmlParser.GetApplications2();
                }
                return m_richApplications;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError("Null Reference Exception occurred in GetApplications2", ex, "GetApplications2", null);
                throw;
            }
            catch (XmlException ex)
            {
                Logger.LogError("Xml Exception occurred in GetApplications2", ex, "GetApplications2", null);
                throw;
            }
            finally
            {
                Logger.LogExit("GetApplications2");
            }
        }

        #region Properties
        /// <summary>
        /// These values are copied at construction, so reading them never touches the parser.
        /// </summary>
        public string PackageGuid => m_packageGuid;

        public string PackageVersionGuid => m_packageVersionGuid;

        public string PackageVersion => m_packageVersion;

        public Dictionary<string, string> PackageProperties => m_packageProperties;
        #endregion

        public override string ToString()
        {
            // Delegates to the parser's own text form.
            return m_xmlParser.ToString();
        }

        #region Private Methods
        /// <summary>
        /// A string that Uri cannot parse, such as a relative path, throws UriFormatException and
        /// counts as non-UNC. "\\server\share\a.ico" gives true, and "C:\a.ico" parses as a file
        /// URI that is not UNC.
        /// </summary>
        private static bool IsUnc(string path)
        {
            try
            {
                Uri uri = new Uri(path);
                return uri.IsUnc;
            }
            catch (UriFormatException)
            {
                return false;
            }
        }
        #endregion
    }
}
