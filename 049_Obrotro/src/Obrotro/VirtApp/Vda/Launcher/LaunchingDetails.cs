/*
 * Holds the state for one launch: the launching mode, the command-line arguments and an
 * ApplicationWrapper built from them. The wrapper's PackageGuid and VersionGuid locate the package
 * version folder under the client catalog, and the manifest and deployment configuration paths are
 * built from that folder. ApplicationIdsAndNames reads the manifest through PkgManifest and caches
 * the id-to-name map. The GUIDs must be set on the wrapper before the manifest members are read,
 * because the manifest path is computed once and then kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Obrotro.VirtApp.Studio.PowerShellManager;
using Obrotro.VirtApp.Vda.Common;
using System.Resources;
using System.Text;

namespace Obrotro.VirtApp.Vda.Launcher
{
    /// <summary>
    /// Class to handle all the information regarding the launching
    /// </summary>
    public class LaunchingDetails : PowerShellRunner
    {
        /// <summary>
        /// Fixed at construction; ApplicationWrapper gets the same mode, and IsShortcut depends on
        /// it.
        /// </summary>
        public LaunchingMode LaunchingMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Cache for ApplicationIdsAndNames; only a non-empty map counts as cached, so a manifest
        /// with no applications is parsed again on every read.
        /// </summary>
        private Dictionary<string, string> _applicationIdMappings = new Dictionary<string, string>();
        /// <summary>
        /// Empty until ManifestPath first computes it; after that the value is reused even if the
        /// package GUIDs change.
        /// </summary>
        private string _manifestPath = string.Empty;
        /// <summary>
        /// Expanded once when the type is initialized, so it reflects ProgramData at that moment.
        /// </summary>
        private static readonly string MachineConfigRoot =
            Environment.ExpandEnvironmentVariables(@"%ProgramData%\Microsoft\AppV\Client\Catalog");

        /// <summary>
        /// Class to initiate the details of the launcher
        /// </summary>
        /// <param name="runScript">The run script.</param>
        /// <param name="launchingMode">The launching mode.</param>
        /// <param name="cmdLineParameters">The cmd line parameters</param>
        public LaunchingDetails(RunScript runScript, LaunchingMode launchingMode, IList<String> cmdLineParameters)
            : base(runScript)
        {
            LaunchingMode = launchingMode;
            CmdLineParameters = new List<string>(cmdLineParameters);
            // The wrapper receives every argument except the first, each passed through
            // EnsureQuoted and joined with commas; for example [app, a b, 'x'] gives "a b",'x'.
            ApplicationWrapper = new ApplicationWrapper(RunScript, LaunchingMode) { CmdLineParameters = string.Join(",", cmdLineParameters.Skip(1).Select(o => EnsureQuoted(o))) };
        }
        public IReadOnlyList<string> CmdLineParameters { get; }

        /// <summary>
        /// Gets or sets the application wrapper that has useful application properties
        /// </summary>
        /// <value>The has application wrapper.</value>
        public ApplicationWrapper ApplicationWrapper { get; private set; }

        public Shortcut Shortcut { get; set; }
        /// <summary>
        /// True only in DualAdmin mode with a Shortcut assigned; a Shortcut set in any other mode
        /// does not count here.
        /// </summary>
        public bool IsShortcut => LaunchingMode == LaunchingMode.DualAdmin && Shortcut != null;

        public string PublishingServerAddress { get; set; }

        public bool SyncCompleted { get; set; } = false;

        /// <summary>
        /// Returns the application ids and names listed in the package manifest
        /// </summary>
        /// <returns>The application ids and names, or null if the manifest cannot be found</returns>
        public Dictionary<string, string> ApplicationIdsAndNames
        {
            get
            {
                Logger.LogEntry();
                try
                {
                    // Returns the cached map without touching the file when an earlier read found
                    // at least one application.
                    if (_applicationIdMappings.Count > 0)
                    {
                        return _applicationIdMappings;
                    }
                    _applicationIdMappings = new Dictionary<string, string>();
                    // Falls back to ManifestPath, which builds the path from the wrapper's GUIDs
                    // and stores it.
                    _manifestPath = string.IsNullOrEmpty(_manifestPath) ? ManifestPath : _manifestPath;
                    if (File.Exists(_manifestPath))
                    {
                        using (FileStream fs = File.OpenRead(_manifestPath))
                        {
                            PkgManifest manifest = new PkgManifest(fs);
                            _applicationIdMappings = manifest.GetApplications();
                            foreach (var strAppIds in _applicationIdMappings)
                            {
                                Logger.LogMessage($"{strAppIds.Key} added to the list of appIds");
                            }
                        }
                        Logger.LogMessage("Exit Method");
                        return _applicationIdMappings;
                    }
                    // A missing or inaccessible manifest yields null rather than an empty map, and
                    // the cache stays empty, so the next read tries the file again.
                    Logger.LogMessage($"The file {_manifestPath} doesn not exist or unable to access it.");
                    Logger.LogMessage("Exit Method");
                    return null;
                }
                catch (NullReferenceException ex)
                {
                    // Only null-reference and XML errors are logged here before being rethrown
                    // unchanged; other exceptions pass up without these messages, and the finally
                    // block logs the exit either way.
                    Logger.LogMessage("Exception Caught");
                    Logger.LogMessage($"ex.Message-{ex.Message} ex.TARGETSITE-{ex.TargetSite}");
                    throw;
                }
                catch (XmlException ex)
                {
                    Logger.LogMessage("Exception Caught");
                    Logger.LogMessage($"ex.Message-{ex.Message} ex.TARGETSITE-{ex.TargetSite}");
                    throw;
                }
                finally
                {
                    Logger.LogExit();
                }
            }
        }

        /// <summary>
        /// Manifest path
        /// </summary>
        public string ManifestPath
        {
            get
            {
                if (string.IsNullOrEmpty(_manifestPath))
                {
                    Logger.LogEntry();
                    try
                    {
                        // For PackageGuid P and VersionGuid V this gives <catalog
                        // root>\Packages\{P}\{V}\Manifest.xml, stored so later reads skip the
                        // rebuild.
                        _manifestPath = Path.Combine(PackageRootPath(), "Manifest.xml");
                        Logger.LogMessage($"The path to xml file is {_manifestPath}");
                        return _manifestPath;
                    }
                    finally
                    {
                        Logger.LogExit();
                    }
                }
                return _manifestPath;
            }
        }

        /// <summary>
        /// Adds the braces itself, so the GUIDs are expected without them; a null GUID appends
        /// nothing and leaves an empty "{}" segment.
        /// </summary>
        private string PackageRootPath()
        {
            StringBuilder path = new StringBuilder();
            path.Append(MachineConfigRoot);
            path.Append("\\Packages\\");
            path.Append('{');
            path.Append(ApplicationWrapper.PackageGuid);
            path.Append('}');
            path.Append("\\");
            path.Append('{');
            path.Append(ApplicationWrapper.VersionGuid);
            path.Append('}');

            return path.ToString();
        }

        /// <summary>
        /// Returns the path for deployment configuration
        /// </summary>
        public string DeploymentConfigurationPath
        {
            get
            {
                Logger.LogEntry();
                try
                {
                    // Unlike ManifestPath, this is rebuilt on every read, so it follows the
                    // current GUIDs.
                    string deploymentConfifFilePath = Path.Combine(PackageRootPath(), "DeploymentConfiguration.xml");
                    Logger.LogMessage($"The path to xml file is {deploymentConfifFilePath}");
                    return deploymentConfifFilePath;
                }
                finally
                {
                    Logger.LogExit();
                }
            }
        }

        /// <summary>
        /// Leaves a value alone when it is already wrapped in matching double or single quotes;
        /// otherwise it wraps the value in double quotes and leaves any quote inside unescaped.
        /// </summary>
        private static string EnsureQuoted(string value)
        {
            if ((value.StartsWith("\"", StringComparison.OrdinalIgnoreCase) && value.EndsWith("\"", StringComparison.OrdinalIgnoreCase))
                | (value.StartsWith("'", StringComparison.OrdinalIgnoreCase) && value.EndsWith("'", StringComparison.OrdinalIgnoreCase))
                )
                return value;
            // For example abc becomes "abc", while 'abc' is returned as it is.
            return string.Format(CultureInfo.InvariantCulture, "\"{0}\"", value);
        }
    }
}
/*********************** End of File ************************/
