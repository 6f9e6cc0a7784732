/*
 * Reads the XML of an App-V package (a package manifest, a deployment configuration or a user
 * configuration) from a stream and answers queries about its applications, shortcuts, icons, file
 * type associations, command-line arguments, working directories and enabled state. The
 * constructor loads the document once, picks namespaces by the AppVXmlType, and caches the root
 * and identity nodes in fields. Each query checks that type first and returns null, an empty
 * collection or a default when the document kind does not carry the data. Most queries catch
 * NullReferenceException and XmlException from missing elements, log them and return that same
 * default. GetIcons and GetCmdLineArgs rank competing shortcuts through PriorityFinder, and
 * ConvertToWindowsPath turns tokenized paths into package-relative or local paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Linq;
using Obrotro.VirtApp.Vda.Common;
using Obrotro.IconConverter;


namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// An instance is bound to one document and one AppVXmlType for its lifetime. Several element
    /// fields are reused as scratch by the query methods. Each method assigns them before reading
    /// them, so the query methods can be called in any order and any number of times.
    /// </summary>
    public class XmlParser
    {
        /// <summary>
        /// Keeps the caller's stream. The constructor wraps it in a StreamReader inside a using
        /// block, and disposing that reader closes the underlying stream, so the stream is fully
        /// consumed and closed once construction finishes.
        /// </summary>
        private Stream m_stream;
        /// <summary>
        /// Decides which query methods return data. The manifest-only, config-only and mixed
        /// methods all compare against this value before touching any element field.
        /// </summary>
        private AppVXmlType m_xmlType;
        /// <summary>
        /// The parsed document. If the stream held a root element named "string", this is the inner
        /// document parsed from that element's text, not the outer wrapper.
        /// </summary>
        private XDocument m_xDoc;
        /// <summary>
        /// Main namespace for the document kind. For a manifest it qualifies Package, Identity and
        /// Properties. For deployment and user configs it qualifies every element the queries read.
        /// </summary>
        private XNamespace m_xmlns;
        /// <summary>
        /// For a manifest, this is the App-V namespace whose VersionId and PackageId attributes
        /// were found on Identity. Applications and Extensions are read in it. For a user config it
        /// equals m_xmlns, and for a deployment config it stays null.
        /// </summary>
        private XNamespace m_xmlns_appv;
        /// <summary>
        /// Package root of a manifest. It is null for the two config kinds, which is why every
        /// method that reads it first checks m_xmlType.
        /// </summary>
        private XElement m_xElPackage;
        private XElement m_xElIdentity;
        /// <summary>
        /// Not tied to one element. GetAppVersion, GetApplications and similar methods point it at
        /// the Applications element, the config methods at UserConfiguration/Applications, and
        /// GetShortcuts at the Extensions element.
        /// </summary>
        private XElement m_xElApplications;
        /// <summary>
        /// The three identity attributes are set only for manifests and are exposed through
        /// PackageVersionGuid, PackageVersion and PackageGuid. All three are null for config
        /// documents.
        /// </summary>
        private XAttribute m_packageVersionId;
        private XAttribute m_PackageVersion;
        private XAttribute m_packageId;
        private XElement m_xElDeploymentConfiguration;
        /// <summary>
        /// For a deployment config this is the UserConfiguration child of DeploymentConfiguration.
        /// For a user config it is the document root itself. The config-side queries start every
        /// lookup from here.
        /// </summary>
        private XElement m_xElUserConfiguration;
        /// <summary>
        /// Scratch fields filled by GetFta, GetCmdLineArgs and GetWorkingDirectory just before use.
        /// They hold no state between calls.
        /// </summary>
        private XElement m_xElSubsystems;
        private XElement m_xElFileTypeAssociations;
        private XElement m_xElShortcuts;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlParser"/> class.
        /// </summary>
        /// <param name="inStream">The stream to be passed.</param>
        /// <param name="xmlType">The parser type of the stream.</param>
        /// <exception cref="ArgumentNullException">When input stream is null.</exception>
        /// <exception cref="ArgumentException">When XML is invalid.</exception>
        /// <exception cref="NullReferenceException">When XML is invalid.</exception>
        /// <exception cref="Exception">Unhandled exception.</exception>
        public XmlParser(Stream inStream, AppVXmlType xmlType)
        {
            // LogEntry here is paired with LogExit in the finally block, so the exit is logged
            // whether construction succeeds or throws.
            Logger.LogEntry(".ctor");

            try
            {
                // The null check runs before any field is set, so a null stream leaves nothing
                // half-initialized. The ArgumentNullException it throws passes through the general
                // catch below and is logged there a second time.
                if (inStream == null)
                {
                    Logger.LogError(
                        "null stream was passed to the constructor.",
                        null,
                        ".ctor");
                    throw new ArgumentNullException(
                        "inStream",
                        "Stream must be non-null");
                }

                m_stream = inStream;
                m_xmlType = xmlType;
                // Loading through a reader lets XDocument handle the encoding declaration.
                // Disposing the reader at the end of this block also closes m_stream.
                using (StreamReader reader = new StreamReader(m_stream))
                {
                    m_xDoc = XDocument.Load(reader);
                    // Some sources deliver the package XML serialized as the text of a single
                    // <string> element. Re-parsing the root's text value unwraps it. For example,
                    // a stream whose content is <string>&lt;Package …&gt;</string> ends with
                    // m_xDoc rooted at Package. The name check ignores case and the element's
                    // namespace.
                    if (m_xDoc.Root.Name.LocalName.Equals("string", StringComparison.OrdinalIgnoreCase))
                    {
                        m_xDoc = XDocument.Parse(m_xDoc.Root.Value);
                    }

                    Logger.LogMessage("Parsing userConfig file", ".ctor");
                    // Each case fixes the namespaces and caches the entry elements for its kind.
                    // An AppVXmlType value not listed here leaves every element field null.
                    switch (xmlType)
                    {
                        case AppVXmlType.AppVManifest:
                            m_xmlns = "http://schemas.microsoft.com/appx/2010/manifest";
                            m_xmlns_appv = "http://schemas.microsoft.com/appv/2010/manifest";
                            // Element on the document matches only the root. If the root is not a
                            // Package in this namespace, m_xElPackage is null and the next line
                            // throws NullReferenceException, which the catch below logs and
                            // rethrows.
                            m_xElPackage = m_xDoc.Element(m_xmlns + "Package");
                            m_xElIdentity = m_xElPackage.Element(m_xmlns + "Identity");
                            // VersionId and PackageId are qualified by the App-V namespace, while
                            // Version is an unqualified attribute. Only the first two depend on
                            // which namespace guess is correct.
                            m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                            m_PackageVersion = m_xElIdentity.Attribute("Version");
                            m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");

                            // Fall back logic
                            if (m_packageVersionId == null ||
                                m_PackageVersion == null ||
                                m_packageId == null)
                            {
                                m_xmlns_appv = "http://schemas.microsoft.com/appv/2013/manifest";
                                m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                                m_PackageVersion = m_xElIdentity.Attribute("Version");
                                m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");

                                // Fall back logic
                                if (m_packageVersionId == null ||
                                    m_PackageVersion == null ||
                                    m_packageId == null)
                                {
                                    // Third and last namespace tried. If this also leaves an
                                    // attribute missing, construction fails, because without a
                                    // matching App-V namespace none of the manifest queries could
                                    // find their elements.
                                    m_xmlns_appv = "http://schemas.microsoft.com/appv/2014/manifest";
                                    m_packageVersionId = m_xElIdentity.Attribute(m_xmlns_appv + "VersionId");
                                    m_PackageVersion = m_xElIdentity.Attribute("Version");
                                    m_packageId = m_xElIdentity.Attribute(m_xmlns_appv + "PackageId");

                                    // Throw an exception if it is still null.
                                    if (m_packageVersionId == null ||
                                        m_PackageVersion == null ||
                                        m_packageId == null)
                                    {
                                        Logger.LogMessage("versionId, version or packageId is null", ".ctor");
                                        // Raised inside the try, so the general catch below logs
                                        // it and rethrows the same ArgumentException to the
                                        // caller.
                                        throw new ArgumentException("Invalid AppX Manifest");
                                    }

                                    Logger.LogMessage("Fall back logic succeeded", ".ctor");
                                }
                            }

                            break;

                        case AppVXmlType.DeploymentConfig:
                            m_xmlns = "http://schemas.microsoft.com/appv/2010/deploymentconfiguration";
                            // A root other than DeploymentConfiguration makes this null, and the
                            // following Element call throws NullReferenceException. A present root
                            // without UserConfiguration is reported as ArgumentException instead.
                            m_xElDeploymentConfiguration = m_xDoc.Element(m_xmlns + "DeploymentConfiguration");
                            m_xElUserConfiguration = m_xElDeploymentConfiguration.Element(m_xmlns + "UserConfiguration");
                            if (m_xElUserConfiguration == null)
                            {
                                Logger.LogError("userConfiguration is null", null, ".ctor");
                                throw new ArgumentException("Invalid Deployment Config XML");
                            }

                            break;

                        case AppVXmlType.UserConfig:
                            m_xmlns = "http://schemas.microsoft.com/appv/2010/userconfiguration";
                            // Both namespace fields get the same value so that code reading
                            // m_xmlns_appv still resolves user-config elements.
                            m_xmlns_appv = "http://schemas.microsoft.com/appv/2010/userconfiguration";
                            m_xElUserConfiguration = m_xDoc.Element(m_xmlns + "UserConfiguration");
                            if (m_xElUserConfiguration == null)
                            {
                                Logger.LogError("userConfiguration is null", null, ".ctor");
                                throw new ArgumentException("Invalid User Config XML");
                            }

                            break;
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference Exception occurred in the constructor.",
                    ex,
                    ".ctor");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Exception occurred in the constructor.",
                    ex,
                    ".ctor");
                throw;
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Turns a backslash-separated path into a slash-separated path with each segment
        /// percent-encoded by Uri.EscapeDataString. For example, "Program Files\App" becomes
        /// "Program%20Files/App". A null root yields an empty string. Consecutive backslashes
        /// produce empty segments, so "a\\b" becomes "a//b".
        /// </summary>
        public static string GetEncodedPath(string root)
        {
            Logger.LogEntry("GetEncodedPath");
            try
            {
                var result = new StringBuilder();
                if (root != null)
                {
                    foreach (var dir in root.Split('\\'))
                    {
                        // Each segment is written with a leading slash, including the first, so
                        // the join needs no special case for the first segment.
                        result.Append(@"/").Append(Uri.EscapeDataString(dir));
                    }

                    // Drops the slash written before the first segment. Split always returns at
                    // least one item, so there is always a slash to remove when root is not null.
                    // An empty root gives "/", which becomes "".
                    result.Remove(0, 1);
                }

                return result.ToString();
            }
            finally
            {
                Logger.LogExit("GetEncodedPath");
            }
        }

        /// <summary>
        /// Resolves a tokenized path such as "[{ProgramFilesX86}]\App\a.exe". Inside the package
        /// (targetInPackage true) the result is relative to the package's Root folder. Outside it,
        /// known folder tokens map to local system folders. Input without a leading [{...}] token
        /// returns null. Token names are compared case-insensitively.
        /// </summary>
        public static string ConvertToWindowsPath(
            string virtualPath,
            bool targetInPackage)
        {
            Logger.LogEntry("ConvertToWindowsPath");
            try
            {
                // The result starts as "Root". The local-folder branches clear it and write a
                // system folder instead. The Vfs and AppVPackageRoot branches append to it.
                var appvOutput = new StringBuilder("Root");
                // Group 1 is the whole "[{Name}]" prefix, group 2 is Name (which cannot contain
                // '}'), and group 3 is everything after the closing bracket, including its leading
                // backslash.
                var regex = new Regex(@"^(\[{([^}]*)}\])(.*)");
                var match = regex.Match(virtualPath);
                if (!match.Success)
                {
                    return null;
                }

                // The system-folder branches apply only when targetInPackage is false. For
                // example, "[{ProgramFilesX86}]\App\a.exe" becomes the local x86 Program Files
                // folder from GetSystemPath, followed by "\App\a.exe".
                if (match.Groups[2].Value.Equals("ProgramFilesX86", StringComparison.OrdinalIgnoreCase)
                    && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_PROGRAM_FILESX86));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if ((match.Groups[2].Value.Equals("ProgramFiles", StringComparison.OrdinalIgnoreCase) || match.Groups[2].Value.Equals("ProgramFilesX64", StringComparison.OrdinalIgnoreCase))
                        && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_PROGRAM_FILES));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("System", StringComparison.OrdinalIgnoreCase)
                        && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_SYSTEM));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("SystemX86", StringComparison.OrdinalIgnoreCase)
                        && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_SYSTEMX86));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if ((match.Groups[2].Value.Equals("ProgramFilesCommon", StringComparison.OrdinalIgnoreCase) ||
                            match.Groups[2].Value.Equals("ProgramFilesCommonX64", StringComparison.OrdinalIgnoreCase)) && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_PROGRAM_FILES_COMMON));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if (match.Groups[2].Value.Equals("ProgramFilesCommonX86", StringComparison.OrdinalIgnoreCase)
                   && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_PROGRAM_FILES_COMMONX86));
                    appvOutput.Append(match.Groups[3].Value);
                }

                else if (match.Groups[2].Value.Equals("AppData", StringComparison.OrdinalIgnoreCase)
                   && !targetInPackage)
                {
                    appvOutput.Length = 0;
                    appvOutput.Append(NativeMethods.GetSystemPath(SpecialFolderCSIDL.CSIDL_APPDATA));
                    appvOutput.Append(match.Groups[3].Value);
                }
                else if (!match.Groups[2].Value.Equals("AppVPackageRoot", StringComparison.OrdinalIgnoreCase) & targetInPackage)
                {
                    Logger.LogMessage("adding Root\\Vfs to the path ", "ConvertToWindowsPath");
                    appvOutput.Append(@"\Vfs\");
                    appvOutput.Append(match.Groups[2].Value);
                    appvOutput.Append(match.Groups[3].Value);
                }
                else
                {
                    Logger.LogMessage("entered into AppVPackageRoot section", "ConvertToWindowsPath");
                    appvOutput.Append(match.Groups[3].Value);
                }

                return appvOutput.ToString();
            }
            finally
            {
                Logger.LogExit("ConvertToWindowsPath");
            }
        }

        // Assuming appId of Fta will be same as appId of thte shortcut
        public Dictionary<string, List<AppFta>> GetFta()
        {
            Logger.LogEntry("GetFta");
            if (m_xmlType == AppVXmlType.DeploymentConfig)
            {
                Logger.LogMessage("Fetching Ftas", "GetFta");
                try
                {
                    Dictionary<string, List<AppFta>> output = new Dictionary<string, List<AppFta>>();
                    m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                    m_xElFileTypeAssociations = m_xElSubsystems.Element(m_xmlns + "FileTypeAssociations");
                    // Yields every child of each Extension whose Category is
                    // AppV.FileTypeAssociation. An Extension without a Category attribute throws
                    // NullReferenceException when the query runs, and the outer catch turns that
                    // into a null result.
                    var query = from el in m_xElFileTypeAssociations.Element(m_xmlns + "Extensions").Elements(m_xmlns + "Extension")
                                where el.Attribute("Category").Value.Equals("AppV.FileTypeAssociation")
                                from elt in el.Elements()
                                select elt;
                    if (query.Count() == 0)
                    {
                        Logger.LogError("Number of extensions is zero.", null, "GetFta");
                        return null;
                    }

                    // Each association has its own try, so a malformed entry is logged and skipped
                    // while the rest are still collected.
                    foreach (var fileTypeAssociationElement in query)
                    {
                        try
                        {
                            var xElFtaFileExtension = fileTypeAssociationElement.Element(m_xmlns + "FileExtension");
                            var xElFtaProgId = fileTypeAssociationElement.Element(m_xmlns + "ProgId");

                            // An entry needs both FileExtension and ProgId. Otherwise it is
                            // skipped without logging.
                            if (xElFtaProgId != null && xElFtaFileExtension != null)
                            {
                                AppFta fta = new AppFta();
                                // Missing Name, ContentType or Description children become empty
                                // strings rather than nulls. The Description is read only when the
                                // ProgId has a Name.
                                if (xElFtaFileExtension.Element(m_xmlns + "Name") != null)
                                {
                                    fta.Extension = xElFtaFileExtension.Element(m_xmlns + "Name").Value;
                                }
                                else
                                {
                                    fta.Extension = string.Empty;
                                }

                                if (xElFtaFileExtension.Element(m_xmlns + "ContentType") != null)
                                {
                                    fta.MimeType = xElFtaFileExtension.Element(m_xmlns + "ContentType").Value;
                                }
                                else
                                {
                                    fta.MimeType = string.Empty;
                                }

                                if (xElFtaProgId.Element(m_xmlns + "Name") != null)
                                {
                                    fta.Name = xElFtaProgId.Element(m_xmlns + "Name").Value;
                                    if (xElFtaProgId.Element(m_xmlns + "Description") != null)
                                    {
                                        fta.Description = xElFtaProgId.Element(m_xmlns + "Description").Value;
                                    }
                                    else
                                    {
                                        fta.Description = string.Empty;
                                    }
                                }
                                else
                                {
                                    fta.Name = string.Empty;
                                    fta.Description = string.Empty;
                                }

                                XElement xElFtaShellCommands = xElFtaProgId.Element(m_xmlns + "ShellCommands");
                                if (xElFtaShellCommands != null)
                                {
                                    var xElFtaShellCommand = xElFtaShellCommands.Elements(m_xmlns + "ShellCommand");
                                    if (xElFtaShellCommand != null)
                                    {
                                        // Collects the ApplicationId of every ShellCommand.
                                        // Commands without one are ignored, so an association
                                        // whose commands name no application contributes nothing
                                        // to the output.
                                        var ftaAppIds = new List<string>();
                                        foreach (var shellCommand in xElFtaShellCommand)
                                        {
                                            if (shellCommand.Element(m_xmlns + "ApplicationId") != null)
                                            {
                                                string ftaAppId = shellCommand.Element(m_xmlns + "ApplicationId").Value;
                                                ftaAppIds.Add(ftaAppId);
                                            }
                                        }

                                        // Distinct makes sure one association is added once per
                                        // application even when several of its commands name the
                                        // same id. For example, ids [A, A, B] add it to A's list
                                        // and to B's list once each. The same AppFta object is
                                        // shared between those lists, and keys are compared
                                        // case-sensitively.
                                        foreach (var ftaAppId in ftaAppIds.Distinct().ToList())
                                        {
                                            List<AppFta> currentFtaList;
                                            if (output.TryGetValue(ftaAppId, out currentFtaList))
                                            {
                                                currentFtaList.Add(fta);
                                            }
                                            else
                                            {
                                                output.Add(ftaAppId, new List<AppFta> { fta });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (XmlException ex)
                        {
                            Logger.LogError(
                                            "Xml exception occurred while reading an extension",
                                            ex,
                                            "GetFta");
                        }
                        catch (NullReferenceException ex)
                        {
                            Logger.LogError(
                                "Null Reference exception occurred while reading an extension",
                                ex,
                                "GetFta");
                        }
                    }

                    return output;
                }
                catch (NullReferenceException ex)
                {
                    Logger.LogError(
                                    "Null Reference exception occurred while reading extensions",
                                    ex,
                                    "GetFta");
                }
                catch (XmlException ex)
                {
                    Logger.LogError(
                                    "Xml Exception occurred while reading extensions",
                                    ex,
                                    "GetFta");
                }
                finally
                {
                    Logger.LogExit("GetFta");
                }
            }

            // Reached for every kind except DeploymentConfig, and after either outer catch has
            // logged a failure.
            return null;
        }

        /// <summary>
        /// Classifies a shortcut's File path by its leading [{...}] token into one of the fixed
        /// labels "Common Desktop", "Common Programs", "User Pinned" or "Other". It returns an
        /// empty string when there is no token. A null path throws ArgumentNullException from
        /// Regex.Match.
        /// </summary>
        private static string ExtractShortcutLocation(string shortcutLocation)
        {
            Logger.LogEntry("ExtractShortcutLocation");

            try
            {
                var output = new StringBuilder();
                var regex = new Regex(@"^(\[{([^}]*)}\])(.*)");
                var match = regex.Match(shortcutLocation);
                if (match.Success == true)
                {
                    // The token match ignores case, but the label written out always has the exact
                    // casing shown. PriorityFinder relies on that when it compares labels with
                    // ordinal Equals.
                    if (match.Groups[2].Value.Equals("Common Desktop", StringComparison.OrdinalIgnoreCase))
                    {
                        output.Append(@"Common Desktop");
                    }
                    else if (match.Groups[2].Value.Equals("Common Programs", StringComparison.OrdinalIgnoreCase))
                    {
                        output.Append(@"Common Programs");
                    }
                    else if (match.Groups[2].Value.Equals("User Pinned", StringComparison.OrdinalIgnoreCase))
                    {
                        output.Append(@"User Pinned");
                    }
                    else
                    {
                        output.Append(@"Other");
                    }
                }

                return output.ToString();
            }
            finally
            {
                Logger.LogExit("ExtractShortcutLocation");
            }
        }

        /// <summary>
        /// Decides whether a newly seen shortcut should replace the one already kept for the same
        /// application. Locations rank User Pinned above Common Desktop above Common Programs above
        /// Other. The new shortcut wins only if it has an icon, or if the old one's file had no
        /// recognized token.
        /// </summary>
        private static bool PriorityFinder(string oldIconLocation, string newIconLocation, string oldFile, string newFile)
        {
            Logger.LogEntry("PriorityFinder");
            try
            {
                bool result = false;
                string newState = ExtractShortcutLocation(newFile);

                // A new file without a leading token never wins, whatever the icons are. If only
                // the old file lacks a token, the new one always wins.
                if (!string.IsNullOrEmpty(newState))
                {
                    string oldState = ExtractShortcutLocation(oldFile);
                    if (!string.IsNullOrEmpty(oldState))
                    {
                        // The four checks only ever set the result to true, so together they act
                        // as an OR. For example, an old "[{Common Programs}]" shortcut with an
                        // icon loses to a new "[{Common Desktop}]" one with an icon, but a new
                        // Programs shortcut does not beat an old Desktop one.
                        if (newState.Equals("User Pinned") && !(string.IsNullOrEmpty(newIconLocation)) && !oldState.Equals("User Pinned"))
                        {
                            result = true;
                        }

                        if (newState.Equals("Common Desktop") && !(string.IsNullOrEmpty(newIconLocation)) &&
                            (oldState.Equals("Common Programs") || oldState.Equals("Other")))
                        {
                            result = true;
                        }

                        if (newState.Equals("Common Programs") && !(string.IsNullOrEmpty(newIconLocation)) &&
                             oldState.Equals("Other"))
                        {
                            result = true;
                        }

                        // Any icon beats no icon regardless of location. Two shortcuts at the same
                        // location that both have icons keep the first one seen.
                        if (!(string.IsNullOrEmpty(newIconLocation)) && string.IsNullOrEmpty(oldIconLocation))
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        result = true;
                    }
                }

                return result;
            }
            finally
            {
                Logger.LogExit("PriorityFinder");
            }
        }

        /// <summary>
        /// Manifest only. Maps each AppV.Shortcut entry's File value to its Icon value, and skips
        /// entries missing either element. It returns null when there are no entries, for other
        /// document kinds, or when the Extensions section is missing.
        /// </summary>
        public Dictionary<string, string> GetShortcutIconsLocations()
        {
            Logger.LogEntry("GetShortcutIconsLocations");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                Dictionary<string, string> result = new Dictionary<string, string>();
                var query = from el in m_xElPackage.Element(m_xmlns_appv + "Extensions").Elements(m_xmlns_appv + "Extension")
                            where el.Attribute("Category").Value.Equals("AppV.Shortcut")
                            from elt in el.Elements()
                            select elt;
                // The query is materialized once, so the Any check and the loop do not each re-run
                // the LINQ query over the XML.
                var iconQuery = query as IList<XElement> ?? query.ToList();
                if (!iconQuery.Any())
                {
                    return null;
                }

                foreach (var iconElement in iconQuery)
                {
                    XElement xElAppvFile = iconElement.Element(m_xmlns_appv + "File");
                    XElement xElAppvIcon = iconElement.Element(m_xmlns_appv + "Icon");
                    if (xElAppvFile != null && xElAppvIcon != null)
                    {
                        // Two shortcuts with the same File value make Add throw ArgumentException.
                        // Neither catch block handles that, so it reaches the caller.
                        result.Add(xElAppvFile.Value, xElAppvIcon.Value);
                    }
                }

                return result;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading an extension",
                    ex,
                    "GetShortcutIconsLocations");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading an extension",
                    ex,
                    "GetShortcutIconsLocations");
            }
            finally
            {
                Logger.LogExit("GetShortcutIconsLocations");
            }

            return null;
        }

        // Returns AppId & Icon
        public Dictionary<string, string> GetIcons()
        {
            Logger.LogEntry("GetIcons");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                Logger.LogMessage("Fetching Icons", "GetIcons");
                Dictionary<string, string> output = new Dictionary<string, string>();
                // Holds the File path of the shortcut whose icon is currently kept for each id.
                // PriorityFinder needs the old location as well as the old icon to compare
                // candidates.
                Dictionary<string, string> finalIconLocationAppIdAssociation = new Dictionary<string, string>();

                var query = from el in m_xElPackage.Element(m_xmlns_appv + "Extensions").Elements(m_xmlns_appv + "Extension")
                            where el.Attribute("Category").Value.Equals("AppV.Shortcut")
                            from elt in el.Elements()
                            select elt;

                var shortcutQuery = query as IList<XElement> ?? query.ToList();
                if (!shortcutQuery.Any())
                {
                    Logger.LogMessage("Number of extensions is zero.", "GetIcons");
                    return null;
                }

                foreach (var shortcutElement in shortcutQuery)
                {
                    XElement xElAppvFile = shortcutElement.Element(m_xmlns_appv + "File");
                    XElement xElAppvAppId = shortcutElement.Element(m_xmlns_appv + "ApplicationId");
                    XElement xElAppvIcon = shortcutElement.Element(m_xmlns_appv + "Icon");

                    if (xElAppvFile != null && xElAppvAppId != null && xElAppvIcon != null)
                    {
                        string appvFile = xElAppvFile.Value;
                        string appvAppId = xElAppvAppId.Value;
                        string appvIcon = xElAppvIcon.Value;
                        string storedIconLocation;
                        string storedFileLocation;
                        // Both dictionaries are always written together, so an id is either in
                        // both or in neither. This branch is the already-seen case and the else-if
                        // is the first sighting. For example, A first seen at Common Programs with
                        // icon i1 is replaced by a later Common Desktop shortcut with icon i2.
                        if (output.TryGetValue(appvAppId, out storedIconLocation) &&
                            finalIconLocationAppIdAssociation.TryGetValue(appvAppId, out storedFileLocation))
                        {
                            if (PriorityFinder(storedIconLocation, appvIcon, storedFileLocation, appvFile))
                            {
                                output[appvAppId] = appvIcon;
                                finalIconLocationAppIdAssociation[appvAppId] = appvFile;
                            }
                        }
                        else if (!output.TryGetValue(appvAppId, out storedIconLocation) &&
                                !finalIconLocationAppIdAssociation.TryGetValue(appvAppId, out storedFileLocation))
                        {
                            output.Add(appvAppId, appvIcon);
                            finalIconLocationAppIdAssociation.Add(appvAppId, appvFile);
                        }
                    }
                }

                return output;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading an extension",
                    ex,
                    "GetIcons");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading an extension",
                    ex,
                    "GetIcons");
            }
            finally
            {
                Logger.LogExit("GetIcons");
            }

            return null;
        }

        /// <summary>
        /// Maps application ids to shortcut Arguments for manifests and deployment configs.
        /// Shortcut selection follows the same PriorityFinder rules as GetIcons. It returns null
        /// for user configs, when no shortcut entries exist, or when a section on the path is
        /// missing.
        /// </summary>
        public Dictionary<string, string> GetCmdLineArgs()
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
                if (
                    !(m_xmlType == AppVXmlType.DeploymentConfig ||
                    m_xmlType == AppVXmlType.AppVManifest))
                {
                    return null;
                }

                Dictionary<string, string> output = new Dictionary<string, string>();

                Dictionary<string, string> outputFileLocation = new Dictionary<string, string>();
                Dictionary<string, string> outputIconLocation = new Dictionary<string, string>();
                IEnumerable<XElement> query;
                XNamespace ns;
                // Deployment configs keep shortcuts under
                // UserConfiguration/Subsystems/Shortcuts/Extensions in the config namespace.
                // Manifests keep them under Package/Extensions in the App-V namespace. ns records
                // which namespace the per-entry lookups must use.
                if (m_xmlType == AppVXmlType.DeploymentConfig)
                {
                    m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                    m_xElShortcuts = m_xElSubsystems.Element(m_xmlns + "Shortcuts");
                    XElement xElAppvExtensions = m_xElShortcuts.Element(m_xmlns + "Extensions");
                    query = from el in xElAppvExtensions.Elements(m_xmlns + "Extension")
                            where el.Attribute("Category").Value.Equals("AppV.Shortcut")
                            from elt in el.Elements()
                            select elt;

                    ns = m_xmlns;
                }
                else
                {
                    XElement xElAppvExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                    query = from el in xElAppvExtensions.Elements(m_xmlns_appv + "Extension")
                            where el.Attribute("Category").Value.Equals("AppV.Shortcut")
                            from elt in el.Elements()
                            select elt;
                    ns = m_xmlns_appv;
                }

                if (query.Count() == 0)
                {
                    Logger.LogMessage("Number of extensions is zero.", "GetCmdLineArgs");
                    return null;
                }

                foreach (var extensionElement in query)
                {
                    var xElAppvFile = extensionElement.Element(ns + "File");
                    var xElAppvIcon = extensionElement.Element(ns + "Icon");
                    var xElAppvApplicationId = extensionElement.Element(ns + "ApplicationId");
                    var xElAppvArguments = extensionElement.Element(ns + "Arguments");
                    // Icon, File and Arguments are required. A shortcut without Arguments is
                    // ignored even when it would otherwise outrank another shortcut of the same
                    // application.
                    if (xElAppvIcon != null && xElAppvFile != null && xElAppvArguments != null)
                    {
                        string strFile = xElAppvFile.Value;
                        // Without an ApplicationId the File value becomes the key, so such a
                        // shortcut is grouped only with other shortcuts that have the same path
                        // and no id.
                        string strAppId = xElAppvApplicationId == null ? xElAppvFile.Value
                            : xElAppvApplicationId.Value;
                        string strAppArguments = xElAppvArguments.Value;
                        string strIconLocation = xElAppvIcon.Value;
                        Logger.LogMessage(
                                          string.Format(
                                                CultureInfo.InvariantCulture,
                                                "Found Extension. strFile:{0}, strAppId: {1}, strAppArguments:{2}, strIconLocation:{3}",
                                                strFile,
                                                strAppId,
                                                strAppArguments,
                                                strIconLocation),
                                          "GetCmdLineArgs");
                        string tempFileLocation;
                        string tempIconLocation;

                        // File and icon location are tracked per key so that PriorityFinder can
                        // compare each new candidate against the current winner. All three
                        // dictionaries change together on a replacement.
                        if (outputIconLocation.TryGetValue(strAppId, out tempIconLocation) &&
                            outputFileLocation.TryGetValue(strAppId, out tempFileLocation))
                        {
                            if (PriorityFinder(tempIconLocation, strIconLocation, tempFileLocation, strFile))
                            {
                                output[strAppId] = strAppArguments;
                                outputFileLocation[strAppId] = strFile;
                                outputIconLocation[strAppId] = strIconLocation;
                            }
                        }
                        else if (!outputIconLocation.TryGetValue(strAppId, out tempIconLocation) &&
                                 !outputFileLocation.TryGetValue(strAppId, out tempFileLocation))
                        {
                            output.Add(strAppId, strAppArguments);
                            outputFileLocation.Add(strAppId, strFile);
                            outputIconLocation.Add(strAppId, strIconLocation);
                        }
                    }
                }

                return output;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading an extension",
                    ex,
                    "GetCmdLineArgs");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml exception occurred while reading an extension",
                    ex,
                    "GetCmdLineArgs");
            }
            finally
            {
                Logger.LogExit("GetCmdLineArgs");
            }

            return null;
        }

        /// <summary>
        /// Manifest only. Returns the VisualElements/Version text of the first Application whose Id
        /// equals appId (case-sensitive). It returns null when none matches, when the matching
        /// Application has no Version, or on error.
        /// </summary>
        public string GetAppVersion(string appId)
        {
            Logger.LogEntry("GetAppVersion");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Application")
                            select el;

                if (query != null)
                {
                    foreach (var rqElement in query)
                    {
                        XAttribute xAttrAppvId = rqElement.Attribute("Id");
                        // An Application without VisualElements throws NullReferenceException
                        // here. The catch below then returns null even if a later Application
                        // would have matched.
                        XElement xElAppvVersion = rqElement.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Version");

                        if (xAttrAppvId != null && xElAppvVersion != null)
                        {
                            if (xAttrAppvId.Value.Equals(appId))
                            {
                                return xElAppvVersion.Value;
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetAppVersion");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetAppVersion");
            }
            finally
            {
                Logger.LogExit("GetAppVersion");
            }

            return null;
        }

        /// <summary>
        /// Reports whether an application's target lies inside the package. It defaults to true for
        /// non-manifest documents, a missing attribute, no matching Id, or any caught error.
        /// </summary>
        public bool GetTargetInPackage(string appId)
        {
            Logger.LogEntry("GetTargetInPackage");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return true;
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Application")
                            select el;

                if (query != null)
                {
                    foreach (var rqElement in query)
                    {
                        XAttribute xAttrAppvId = rqElement.Attribute("Id");
                        XAttribute xAttrAppvIsInDefaultPackage = rqElement.Attribute("TargetInPackage");

                        if (xAttrAppvId != null)
                        {
                            if (xAttrAppvId.Value.Equals(appId))
                            {
                                if (xAttrAppvIsInDefaultPackage == null)
                                {
                                    return true;
                                }

                                Logger.LogMessage(
                                    "Reading the TargetinPackge value",
                                    "GetTargetInPackage");
                                // Only "true" in any letter case counts as true. Any other present
                                // value, such as "1" or "yes", returns false. GetTargetPath
                                // instead parses the same attribute with bool.TryParse and treats
                                // unparsable values as true.
                                if (xAttrAppvIsInDefaultPackage.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.LogMessage(
                                        "TargetinPackge is true",
                                        "GetTargetInPackage");
                                    return true;
                                }

                                Logger.LogMessage(
                                    "TargetinPackge is false",
                                    "GetTargetInPackage");
                                return false;
                            }
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetTargetInPackage");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetTargetInPackage");
            }
            finally
            {
                Logger.LogExit("GetTargetInPackage");
            }

            return true;
        }

        /// <summary>
        /// Returns the WorkingDirectory of the first shortcut whose ApplicationId matches appId
        /// ignoring case, converted with ConvertToWindowsPath as a package path. The result is
        /// therefore "Root\…" or "Root\Vfs\…", or null if the stored value has no leading token.
        /// Works for manifests and deployment configs.
        /// </summary>
        public string GetWorkingDirectory(string appId)
        {
            Logger.LogEntry("GetWorkingDirectory");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest && m_xmlType != AppVXmlType.DeploymentConfig)
                {
                    return null;
                }

                // These diagnostics record which cached roots exist. For a manifest
                // m_xElUserConfiguration is null, and for a deployment config m_xElPackage is
                // null.
                Logger.LogMessage(
                                string.Format(
                                CultureInfo.InvariantCulture,
                                "m_xElUserConfiguration IsNull = {0}",
                                m_xElUserConfiguration == null),
                              "GetWorkingDirectory");
                Logger.LogMessage(
                                string.Format(
                                CultureInfo.InvariantCulture,
                                "m_xElPackage IsNull = {0}",
                                m_xElPackage == null),
                              "GetWorkingDirectory");
                Logger.LogMessage(
                                string.Format(
                                CultureInfo.InvariantCulture,
                                "xmlType ={0}",
                                m_xmlType),
                              "GetWorkingDirectory");

                // The inner try turns null-reference and XML errors into a null result. Any other
                // exception is logged and rethrown, and the outer finally still logs the exit.
                try
                {
                    XElement xElAppvExtensions;
                    XNamespace ns;
                    // Same element path and namespace choice as GetCmdLineArgs: shortcuts under
                    // Subsystems/Shortcuts in the config namespace, or Package/Extensions in the
                    // App-V namespace.
                    if (m_xmlType == AppVXmlType.DeploymentConfig)
                    {
                        m_xElSubsystems = m_xElUserConfiguration.Element(m_xmlns + "Subsystems");
                        m_xElShortcuts = m_xElSubsystems.Element(m_xmlns + "Shortcuts");
                        xElAppvExtensions = m_xElShortcuts.Element(m_xmlns + "Extensions");
                        ns = m_xmlns;
                    }
                    else
                    {
                        xElAppvExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                        ns = m_xmlns_appv;
                    }

                    Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "Extensions Element Name = {0}",
                                    ns + "Extensions"),
                                "GetWorkingDirectory");
                    Logger.LogMessage(
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "xElAppvExtensions IsNull = {0}",
                                    xElAppvExtensions == null),
                                "GetWorkingDirectory");
                    // A missing Extensions element makes the source expression throw
                    // NullReferenceException, which the inner catch turns into a null result.
                    var xElAppvExtensionList = from el in xElAppvExtensions.Elements(ns + "Extension")
                                               where el.Attribute("Category").Value.Equals("AppV.Shortcut")
                                               from elt in el.Elements()
                                               select elt;
                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "xElAppvExtensionList IsNull = {0}",
                            xElAppvExtensionList == null),
                        "GetWorkingDirectory");

                    if (xElAppvExtensionList == null || (!xElAppvExtensionList.Any()))
                    {
                        Logger.LogMessage(
                            "No Extensions were found",
                            "GetWorkingDirectory");
                        return null;
                    }

                    Logger.LogMessage(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "ns IsNull = {0}",
                            ns == null),
                        "GetWorkingDirectory");
                    foreach (var rqElement in xElAppvExtensionList)
                    {
                        XElement xElApplicationId = rqElement.Element(ns + "ApplicationId");
                        XElement xElWorkingDir = rqElement.Element(ns + "WorkingDirectory");
                        Logger.LogMessage(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "xElApplicationId IsNull = {0} xElWorkingDir IsNull = {1}",
                                        xElApplicationId == null,
                                        xElWorkingDir == null),
                                    "GetWorkingDirectory");

                        if (xElApplicationId != null && xElWorkingDir != null)
                        {
                            Logger.LogMessage(
                                    "Found WorkingDirectory Element",
                                    "GetWorkingDirectory");

                            // The only application-id comparison in this class that ignores case.
                            // GetTargetPath, GetAppVersion and the dictionary-based lookups
                            // compare ids exactly.
                            if (xElApplicationId.Value.Equals(appId, StringComparison.OrdinalIgnoreCase))
                            {
                                string strWorkingDirectory = xElWorkingDir.Value;
                                Logger.LogMessage(
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "strWorkingDirectory = {0} ",
                                        strWorkingDirectory),
                                    "GetWorkingDirectory");
                                // Always converted as a package path. A token such as
                                // [{AppVPackageRoot}] becomes Root, and other tokens go under
                                // Root\Vfs, independent of the application's TargetInPackage
                                // attribute.
                                strWorkingDirectory = ConvertToWindowsPath(
                                                    strWorkingDirectory,
                                                    true);
                                Logger.LogMessage(
                                                string.Format(
                                                    CultureInfo.InvariantCulture,
                                                    "strWorkingDirectory = {0} ",
                                                    strWorkingDirectory),
                                                "GetWorkingDirectory");
                                return strWorkingDirectory;
                            }
                        }
                    }
                }
                catch (NullReferenceException ex)
                {
                    Logger.LogError(
                        "Null Reference exception occurred while reading an extension",
                        ex,
                        "GetWorkingDirectory");
                }
                catch (XmlException ex)
                {
                    Logger.LogError(
                        "Xml Reference exception occurred while reading an extension",
                        ex,
                        "GetWorkingDirectory");
                }
                catch (Exception ex)
                {
                    Logger.LogError(
                                "An exception occurred while reading an extension",
                                ex,
                                "GetWorkingDirectory");
                    throw;
                }
            }
            finally
            {
                Logger.LogExit("GetWorkingDirectory");
            }

            return null;
        }

        /// <summary>
        /// Manifest only. Returns one ManifestApplication per Application element, with missing Id,
        /// Name, Version, Target or Icon becoming empty strings. Non-manifest documents and errors
        /// both yield an empty sequence, never null.
        /// </summary>
        public IEnumerable<ManifestApplication> GetApplications2()
        {
            Logger.LogEntry("GetApplications2");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return new Collection<ManifestApplication>();
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Application")
                            select el;
                var result = new List<ManifestApplication>();
                foreach (var rqElement in query)
                {
                    var xAttrAppvId = rqElement.Attribute("Id");
                    var xAttrAppvIsInDefaultPackage = rqElement.Attribute("TargetInPackage");
                    // VisualElements is required. One Application without it throws
                    // NullReferenceException and discards the whole result in favour of the empty
                    // sequence below.
                    var xElAppvAppName = rqElement.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Name");
                    var xElAppvVersion = rqElement.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Version");
                    var xElTarget = rqElement.Element(m_xmlns_appv + "Target");
                    // Icon is read as a direct child of Application, not from VisualElements.
                    var xElIcon = rqElement.Element(m_xmlns_appv + "Icon");
                    var application = new ManifestApplication
                    {
                        Id = xAttrAppvId == null ? string.Empty : xAttrAppvId.Value,
                        Name = xElAppvAppName == null ? string.Empty : xElAppvAppName.Value,
                        Version = xElAppvVersion == null ? string.Empty : xElAppvVersion.Value,
                        Target = xElTarget == null ? string.Empty : xElTarget.Value,
                        TargetInPackage = (xAttrAppvIsInDefaultPackage == null)
                            ? true
                            : xAttrAppvIsInDefaultPackage.Value.Equals("true", StringComparison.OrdinalIgnoreCase),
                        IconPath = (xElIcon == null) ? string.Empty : xElIcon.Value
                    };
                    result.Add(application);
                }

                return result;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetApplications2");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetApplications2");
            }
            finally
            {
                Logger.LogExit("GetApplications2");
            }

            return Enumerable.Empty<ManifestApplication>();
        }

        /// <summary>
        /// Manifest only. Maps Application Id to VisualElements Name and skips applications missing
        /// either. An Application without VisualElements makes the whole result null through the
        /// catch.
        /// </summary>
        public Dictionary<string, string> GetApplications()
        {
            Logger.LogEntry("GetApplications");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                Dictionary<string, string> output = new Dictionary<string, string>();

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Application")
                            select el;
                if (query != null)
                {
                    foreach (var rqElement in query)
                    {
                        XAttribute xAttrAppvId = rqElement.Attribute("Id");
                        XElement xElAppvAppName = rqElement.Element(m_xmlns_appv + "VisualElements").Element(m_xmlns_appv + "Name");

                        if (xAttrAppvId != null && xElAppvAppName != null)
                        {
                            // A repeated Id makes Add throw ArgumentException. That exception is
                            // not one of the two caught types, so it propagates to the caller.
                            output.Add(xAttrAppvId.Value, xElAppvAppName.Value);
                        }
                    }
                }

                return output;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetApplications");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetApplications");
            }
            finally
            {
                Logger.LogExit("GetApplications");
            }

            return null;
        }

        /// <summary>
        /// Manifest only. Maps each application id to FileTypeAssociation records expanded from
        /// AppV.FileTypeAssociation extensions. Unlike the other queries, this method has no catch
        /// blocks, so a FileExtension or ProgId without a Name child throws NullReferenceException
        /// straight to the caller.
        /// </summary>
        public Dictionary<string, List<FileTypeAssociation>> GetFileTypeAssociation()
        {
            Logger.LogEntry("GetFileTypeAssociation");
            // Created before the try so that non-manifest documents get an empty dictionary
            // instead of null.
            Dictionary<string, List<FileTypeAssociation>> result = new Dictionary<string, List<FileTypeAssociation>>();

            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return result;
                }

                var xElAppvExtensions = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                if (xElAppvExtensions != null)
                {
                    // The anonymous projection lets Extension elements without a Category
                    // attribute be filtered out instead of throwing. GetFta has no such guard.
                    var query = from extentionElement in
                                    xElAppvExtensions.Elements(m_xmlns_appv + "Extension")
                                select new { extentionElement, xAttrAppvExtension = extentionElement.Attribute("Category") } into x
                                where x.xAttrAppvExtension != null && x.xAttrAppvExtension.Value.Equals("AppV.FileTypeAssociation")
                                from fileTypeAssociationElement in x.extentionElement.Elements()
                                select fileTypeAssociationElement;

                    foreach (var fileTypeAssociationElement in query)
                    {
                        var xElAppvFileExtension = fileTypeAssociationElement.Element(m_xmlns_appv + "FileExtension");
                        var xElAppvProgId = fileTypeAssociationElement.Element(m_xmlns_appv + "ProgId");
                        if (xElAppvProgId != null && xElAppvFileExtension != null)
                        {
                            var xElAppvShellCommands = xElAppvProgId.Element(m_xmlns_appv + "ShellCommands");

                            // Associations without ShellCommands are skipped entirely, since no
                            // application id could own them.
                            if (xElAppvShellCommands != null)
                            {
                                var xElAppvExtension = xElAppvFileExtension.Element(m_xmlns_appv + "Name");
                                var xElAppvContentType = xElAppvFileExtension.Element(m_xmlns_appv + "ContentType");
                                var xElAppvFtaName = xElAppvProgId.Element(m_xmlns_appv + "Name");
                                var xElAppvFtaDescription = xElAppvProgId.Element(m_xmlns_appv + "Description");

                                // modify to add "." before the extension.
                                var extensions = xElAppvExtension.Value.Split(';')
                                                           .Select(o => o.StartsWith(".", StringComparison.OrdinalIgnoreCase) ? o : "." + o)
                                                           .ToArray();

                                // If the number of friendly names is less than or equal to number of extensions
                                // we just map them.
                                var names = xElAppvFtaName.Value.Split(';');
                                var ftaList = new List<FileTypeAssociation>();
                                for (int i = 0; i < extensions.Count(); i++)
                                {
                                    var fileType = new FileTypeAssociation
                                    {
                                        Extension = extensions.ElementAt(i),
                                        MimeType =
                                            xElAppvContentType == null ? string.Empty : xElAppvContentType.Value,
                                        Description =
                                            xElAppvFtaDescription == null
                                                ? string.Empty
                                                : xElAppvFtaDescription.Value,
                                        Name = (names.Count() - 1 >= i)
                                                   ? names.ElementAt(i)
                                                   : names.Last()
                                    };

                                    ftaList.Add(fileType);
                                }

                                // Every ShellCommand's ApplicationId is collected, and the
                                // expanded list is then attached once to each distinct id.
                                IEnumerable<XElement> xElAppvShellCommand = xElAppvShellCommands.Elements(m_xmlns_appv + "ShellCommand");
                                var appIds = new List<string>();
                                foreach (var shellCommand in xElAppvShellCommand)
                                {
                                    if (shellCommand.Element(m_xmlns_appv + "ApplicationId") != null)
                                    {
                                        var appIdElement = shellCommand.Element(m_xmlns_appv + "ApplicationId");
                                        string appId = appIdElement != null ? appIdElement.Value : string.Empty;
                                        appIds.Add(appId);
                                    }
                                }

                                foreach (var appId in appIds.Distinct().ToList())
                                {
                                    List<FileTypeAssociation> fileTypeAssociations;
                                    if (result.TryGetValue(appId, out fileTypeAssociations))
                                    {
                                        // An application named by several associations accumulates
                                        // all their records. A new key gets its own list copy, but
                                        // the FileTypeAssociation objects are shared between
                                        // applications.
                                        fileTypeAssociations.AddRange(ftaList);
                                    }
                                    else
                                    {
                                        result.Add(appId, new List<FileTypeAssociation>(ftaList));
                                    }
                                }
                            }
                        }
                    }
                }

                return result;
            }
            finally
            {
                Logger.LogExit("GetFileTypeAssociation");
            }
        }

        /// <summary>
        /// Manifest only. Returns a Shortcut for every Shortcut element directly under any
        /// Extension, whatever its Category, with missing children passed as empty strings. Errors
        /// yield an empty sequence.
        /// </summary>
        public IEnumerable<Shortcut> GetShortcuts()
        {
            Logger.LogEntry("GetShortcuts");
            List<Shortcut> shortcutDetails = new List<Shortcut>();
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return shortcutDetails;
                }

                // Stores the Extensions element in m_xElApplications. That field is reassigned by
                // every method that uses it.
                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Extensions");
                if (m_xElApplications != null)
                {
                    var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Extension")
                                select el;
                    foreach (var rqElement in query)
                    {
                        var shortCuts = rqElement.Elements(m_xmlns_appv + "Shortcut");
                        foreach (var shortCut in shortCuts)
                        {
                            XElement xElSceFile = shortCut.Element(m_xmlns_appv + "File");
                            XElement xElSceTarget = shortCut.Element(m_xmlns_appv + "Target");
                            XElement xElSceIcon = shortCut.Element(m_xmlns_appv + "Icon");
                            XElement xElSceArguments = shortCut.Element(m_xmlns_appv + "Arguments");
                            XElement xElSceWorkingDirectory = shortCut.Element(m_xmlns_appv + "WorkingDirectory");
                            XElement xElSceShowCommand = shortCut.Element(m_xmlns_appv + "ShowCommand");
                            XElement xElSceAppId = shortCut.Element(m_xmlns_appv + "ApplicationId");

                            string sceFile = xElSceFile == null ? string.Empty : xElSceFile.Value;
                            string sceTarget = xElSceTarget == null ? string.Empty : xElSceTarget.Value;
                            string sceIcon = xElSceIcon == null ? string.Empty : xElSceIcon.Value;
                            string sceArguments = xElSceArguments == null ? string.Empty : xElSceArguments.Value;
                            string sceWorkingDirectory = xElSceWorkingDirectory == null ? string.Empty : xElSceWorkingDirectory.Value;
                            string sceShowCommand = xElSceShowCommand == null ? string.Empty : xElSceShowCommand.Value;
                            string sceAppId = xElSceAppId == null ? string.Empty : xElSceAppId.Value;

                            Shortcut shortcutItem = new Shortcut(
                                                        sceFile,
                                                        sceTarget,
                                                        sceIcon,
                                                        sceArguments,
                                                        sceWorkingDirectory,
                                                        sceShowCommand,
                                                        sceAppId);
                            shortcutDetails.Add(shortcutItem);
                        }
                    }
                }

                // Distinct is deferred. Duplicates are removed by Shortcut's Equals and
                // GetHashCode when the caller enumerates the result, which happens after this
                // method has already logged its exit.
                return shortcutDetails.Distinct();
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetShortcuts");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetShortcuts");
            }
            finally
            {
                Logger.LogExit("GetShortcuts");
            }

            return Enumerable.Empty<Shortcut>();
        }

        /// <summary>
        /// Manifest only. Finds the Application with an exactly matching Id and returns its Target
        /// converted by ConvertToWindowsPath. The TargetInPackage attribute decides between a
        /// package-relative path and a local system path.
        /// </summary>
        public string GetTargetPath(string appId)
        {
            Logger.LogEntry("GetTargetPath");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                m_xElApplications = m_xElPackage.Element(m_xmlns_appv + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns_appv + "Application")
                            select el;
                if (query == null)
                {
                    return null;
                }

                foreach (var rqElement in query)
                {
                    XAttribute xAttrAppvId = rqElement.Attribute("Id");
                    XAttribute xAttrAppvIsInDefaultPackage = rqElement.Attribute("TargetInPackage");
                    XElement xElAppvTarget = rqElement.Element(m_xmlns_appv + "Target");
                    // The scan stops with null at the first Application, in document order, that
                    // lacks an Id or a Target, even if the requested application appears later.
                    if (xAttrAppvId == null)
                    {
                        return null;
                    }

                    if (xElAppvTarget == null)
                    {
                        return null;
                    }

                    if (xAttrAppvId.Value.Equals(appId))
                    {
                        // An absent attribute is treated as inside the package. For example,
                        // Target "[{ProgramFilesX86}]\App\a.exe" becomes
                        // "Root\Vfs\ProgramFilesX86\App\a.exe".
                        if (xAttrAppvIsInDefaultPackage == null)
                        {
                            return ConvertToWindowsPath(xElAppvTarget.Value, true);
                        }

                        bool isInDefaultpackage = false;

                        // if unable to parse value assume it to be indefaultPAckage.
                        if (bool.TryParse(xAttrAppvIsInDefaultPackage.Value, out isInDefaultpackage))
                        {
                            return ConvertToWindowsPath(xElAppvTarget.Value, isInDefaultpackage);
                        }

                        return ConvertToWindowsPath(xElAppvTarget.Value, true);
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetTargetPath");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetTargetPath");
            }
            finally
            {
                Logger.LogExit("GetTargetPath");
            }

            return null;
        }

        // User and Deployment config only
        public string[] GetDisabledApps()
        {
            Logger.LogEntry("GetDisabledApps");
            try
            {
                if (m_xmlType != AppVXmlType.DeploymentConfig &&
                   m_xmlType != AppVXmlType.UserConfig)
                {
                    return null;
                }

                m_xElApplications = m_xElUserConfiguration.Element(m_xmlns + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns + "Application")
                            select el;
                if (!query.Any())
                {
                    return null;
                }

                List<string> disabledApps = new List<string>();

                foreach (var rqElement in query)
                {
                    XAttribute xAttrAppvId = rqElement.Attribute("Id");
                    XAttribute xAttrEnable = rqElement.Attribute("Enabled");
                    // An Application without an Enabled or Id attribute is neither disabled nor
                    // enabled, so GetEnabledApps leaves it out too.
                    if (xAttrEnable != null && xAttrAppvId != null)
                    {
                        if (xAttrEnable.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        {
                            disabledApps.Add(xAttrAppvId.Value);
                        }
                    }
                }

                if (disabledApps.Any())
                {
                    return disabledApps.ToArray();
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetDisabledApps");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetDisabledApps");
            }
            finally
            {
                Logger.LogExit("GetDisabledApps");
            }

            return null;
        }

        // User and Deployment config only
        public string[] GetEnabledApps()
        {
            Logger.LogEntry("GetEnabledApps");
            try
            {
                if (m_xmlType != AppVXmlType.DeploymentConfig &&
                   m_xmlType != AppVXmlType.UserConfig)
                {
                    return null;
                }

                m_xElApplications = m_xElUserConfiguration.Element(m_xmlns + "Applications");
                var query = from el in m_xElApplications.Elements(m_xmlns + "Application")
                            select el;
                if (!query.Any())
                {
                    return null;
                }

                List<string> enabledApps = new List<string>();

                foreach (var rqElement in query)
                {
                    XAttribute xAttrAppvId = rqElement.Attribute("Id");
                    XAttribute xAttrEnable = rqElement.Attribute("Enabled");
                    if (xAttrEnable == null || xAttrAppvId == null)
                    {
                        continue;
                    }

                    if (xAttrEnable.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        enabledApps.Add(xAttrAppvId.Value);
                    }
                }

                if (enabledApps.Any())
                {
                    return enabledApps.ToArray();
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    "Null Reference exception occurred while reading applications",
                    ex,
                    "GetEnabledApps");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading applications",
                    ex,
                    "GetEnabledApps");
            }
            finally
            {
                Logger.LogExit("GetEnabledApps");
            }

            return null;
        }

        /// <summary>
        /// The package identifier found on Identity during construction. It is null for deployment
        /// and user configs because the attribute is only looked up for manifests.
        /// </summary>
        public string PackageGuid
        {
            get
            {
                if (m_packageId == null)
                {
                    return null;
                }

                return m_packageId.Value;
            }
        }

        /// <summary>
        /// Value of the namespaced VersionId attribute from whichever App-V namespace the
        /// constructor settled on. It is null for config documents.
        /// </summary>
        public string PackageVersionGuid
        {
            get
            {
                if (m_packageVersionId == null)
                {
                    return null;
                }

                return m_packageVersionId.Value;
            }
        }

        /// <summary>
        /// Value of the unqualified Version attribute on Identity. It is null for config documents.
        /// </summary>
        public string PackageVersion
        {
            get
            {
                if (m_PackageVersion == null)
                {
                    return null;
                }

                return m_PackageVersion.Value;
            }
        }

        /// <summary>
        /// Re-serializes the parsed document through XDocument. After unwrapping a "string" root,
        /// this is the inner document's XML, not the raw text of the stream.
        /// </summary>
        public override string ToString()
        {
            return m_xDoc.ToString();
        }

        /// <summary>
        /// Manifest only. Copies every child of Package/Properties into a dictionary keyed by local
        /// name, with namespaces dropped. A missing Properties element gives an empty dictionary,
        /// and other document kinds get null.
        /// </summary>
        public Dictionary<string, string> PackageProperties()
        {
            Logger.LogEntry("PackageProperties");
            try
            {
                if (m_xmlType != AppVXmlType.AppVManifest)
                {
                    return null;
                }

                Dictionary<string, string> properties = new Dictionary<string, string>();
                // Properties is looked up in the main manifest namespace, not the App-V namespace
                // used for Applications and Extensions.
                XElement xElAppvProperties = m_xElPackage.Element(m_xmlns + "Properties");
                if (xElAppvProperties != null)
                {
                    var query = from el in xElAppvProperties.Elements()
                                select el;

                    foreach (var property in query)
                    {
                        // Two properties with the same local name make Add throw
                        // ArgumentException, which the catch blocks below do not handle.
                        properties.Add(property.Name.LocalName, property.Value);
                    }
                }

                return properties;
            }
            catch (NullReferenceException ex)
            {
                Logger.LogError(
                    " Null Reference exception occurred while reading properties",
                    ex,
                    "PackageProperties");
            }
            catch (XmlException ex)
            {
                Logger.LogError(
                    "Xml Reference exception occurred while reading properties",
                    ex,
                    "PackageProperties");
            }
            finally
            {
                Logger.LogExit("PackageProperties");
            }

            return null;
        }
    }
}
