/*
 * Holds the installer's options as one XML-serializable object that WriteToXmlFile saves and
 * ReadFromXmlFile loads back through XmlSerializer. The constructor creates every backing
 * collection and then calls Reset to fill in defaults. IsServerVdi and IsHdxMsiUpgrade have no
 * backing field: they read and write values under the ProductRegistryKeyPath of the installation
 * manager's MetaInstallerComponent, so serializing touches the registry too. ToString builds a
 * multi-line log dump and GetProductOptionsHexString builds a fixed-width analytics code. In both,
 * product-specific sections are chosen from the manager's ProductName and
 * CoreUtilities.IsVdaMetaInstaller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Management.Automation;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Singleton class representing options provided by the User or retrieved from registry.
    /// The members of this class map to command-line options understood by us.
    /// </summary>
    [XmlRoot]
    [XmlInclude(typeof(Obrotro.MetaInstaller.UI.WizardState))]
    public class UserPreferences
    {
        #region fields and properties

        /// <summary>
        /// The file name is appended to PreferencesFolder, so the full path is
        /// CommonApplicationData\Obrotro\RalveVan Setup\UserPrefs.xml.
        /// </summary>
        private const string PreferencesFileName = "UserPrefs.xml";
        /// <summary>
        /// Backing list for PreselectedComponents; the property hands out this same instance, so
        /// changes made through it land here.
        /// </summary>
        private readonly IList<IInstallableComponentGroup> preselectedGroups;
        /// <summary>
        /// Like the other collection fields below, assigned once in the constructor and exposed
        /// through a get-only property, so only their contents ever change; of these, Reset clears
        /// only _metadata.
        /// </summary>
        private Collection<string> resumingGroups;
        private Collection<object> _metadata;
        private Collection<ComponentAlternatePath> componentAlternatePaths;
        private Collection<string> excludeComponentsList;
        private Collection<string> includeAdditionalComponentsList;
        /// <summary>
        /// Backing field for InstallWebStudio, set to true by Reset.
        /// </summary>
        private bool _installWebStudio;
        /// <summary>
        /// Detected virtual-machine flag as stored by the IsVirtualMachine setter; the getter does
        /// not return it directly but combines it with the two user override flags.
        /// </summary>
        private bool isVirtualMachine;

        /// <summary>
        /// Machine-wide folder under CommonApplicationData; the literal ends in a backslash so
        /// PreferencesFilePath can append the file name by plain concatenation.
        /// </summary>
        private static string PreferencesFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro\\RalveVan Setup\\"); }
        }

        /// <summary>
        /// Plain concatenation, which depends on PreferencesFolder ending in a separator.
        /// </summary>
        private static string PreferencesFilePath
        {
            get { return PreferencesFolder + PreferencesFileName; }
        }

        /// <summary>
        /// The property initializer runs before the constructor body, so this starts as
        /// NoSelection; Reset never changes it.
        /// </summary>
        [XmlElement]
        public LicenseServerTelemetryData LicenseServerTelemetryData { get; set; } = LicenseServerTelemetryData.NoSelection;

        /// <summary>
        /// The collections must exist before Reset runs because Reset calls _metadata.Clear(); at
        /// this point NoPrerequisites is still false, so InstallSqlServer starts out true.
        /// </summary>
        public UserPreferences()
        {
            preselectedGroups = new List<IInstallableComponentGroup>();
            resumingGroups = new Collection<string>();
            componentAlternatePaths = new Collection<ComponentAlternatePath>();
            _metadata = new Collection<object>();
            excludeComponentsList = new Collection<string>();
            includeAdditionalComponentsList = new Collection<string>();
            Reset();
        }

        /// <summary>
        /// Reset derives InstallSqlServer from this flag, so Reset has to run after it is set for
        /// the two to agree.
        /// </summary>
        public bool NoPrerequisites { get; set; }

        [XmlElement]
        public string CDRoot { get; set; }

        [XmlElement]
        public string PostInstallTask { get; set; }

        [XmlElement]
        public bool ShowUI { get; set; }

        private bool installSql;

        /// <summary>
        /// Backed by installSql; Reset sets it to the opposite of NoPrerequisites.
        /// </summary>
        [XmlElement]
        public bool InstallSqlServer
        {
            get { return installSql; }
            set { installSql = value; }
        }

        [XmlElement]
        public bool IgnoreSiteTestFailure { get; set; }

        [XmlElement]
        public bool NoPendingRebootCheck { get; set; }

        [XmlElement]
        public bool ChangeFirewall { get; set; }

        [XmlElement]
        public bool ConfigureRemoteAssistance { get; set; }

        [XmlElement]
        public bool InstallRemoteAssistance { get; set; }

        [XmlElement]
        public bool InstallWebStudio
        {
            get { return _installWebStudio; }
            set { _installWebStudio = value; }
        }

        [XmlElement]
        public bool InstallSRPolicyConsole { get; set; }

        [XmlElement]
        public bool InstallSRServer { get; set; }

        [XmlElement]
        public bool InstallSRLogging { get; set; }

        [XmlElement]
        public bool InstallSRDatabase { get; set; }

        [XmlElement]
        public string SRDatabaseInstanceName { get; set; }

        [XmlElement]
        public string SRDatabaseName { get; set; }

        [XmlElement]
        public string SRDatabaseFailoverPartner { get; set; }

        [XmlElement]
        public string SRServerName { get; set; }

        [XmlElement]
        public string SRLoggingDatabaseName { get; set; }

        [XmlElement]
        public string SRLoggingDatabaseFailoverPartner { get; set; }

        [XmlElement]
        public bool EnableSRLogging { get; set; }

        [XmlElement]
        public bool EnableForcedSRLogging { get; set; }

        [XmlElement]
        public string SRServerNameForAgent { get; set; }

        [XmlElement]
        public string SRProtocolForAgent { get; set; }

        [XmlElement]
        public string SRPortForAgent { get; set; }

        [XmlElement]
        public bool ConfigureUdpPorts { get; set; }

        [XmlElement]
        public bool InstallMcsioWriteCachingDriver { get; set; }

        [XmlElement]
        public bool ConfigureHdxUdpPorts { get; set; }

        [XmlElement]
        public bool ConfigureUpsServerPrinterPorts { get; set; }

        /// <summary>
        /// Registry-backed: the getter is true only when the HdxMsiUpgrade value under the product
        /// key equals 1, and the setter writes 1 as a DWORD for true or deletes the value for
        /// false. Because it carries [XmlElement], serializing reads the registry and deserializing
        /// writes it.
        /// </summary>
        [XmlElement]
        public bool IsHdxMsiUpgrade
        {
            get { return RegistryUtilities.CheckRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade", 1); }
            set
            {
                // Creating or opening the key first makes sure it exists before the value is set
                // or deleted; the returned key handle is only disposed.
                using (Registry.LocalMachine.CreateSubKey(IsHdxMsiUpgradeRegistryPath))
                {
                    if (value)
                    {
                        RegistryUtilities.SetRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        RegistryUtilities.DeleteRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade");
                    }
                }
            }
        }

        // We need two properties to store the state of Optimize VDA checkbox:
        // OptimizeVirtualMachine will keep the 'effective' value (for command line this coresponds to /optimize or /nooptimize),
        // while NooptimizeVirtualMachine - will indicate if we have an explicit '/nooptimize' instruction
        // If both of them are true/false, it means undetrmined stage - we will redetermine it in CorePage.

        [XmlElement]
        public bool OptimizeVirtualMachine { get; set; }

        /// <summary>
        /// Logged by ToString on the VDA installer but not encoded by GetProductOptionsHexString,
        /// which carries only OptimizeVirtualMachine.
        /// </summary>
        [XmlElement]
        public bool NooptimizeVirtualMachine { get; set; }

        [XmlElement]
        public bool OptionalComponentAPPvComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUpmComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUpmVdaPluginComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentMpsComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUplComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentSupportabilityTools { get; set; }

        /// <summary>
        /// A virtual override wins outright; otherwise the detected value counts unless the
        /// physical override is set. Example: detected true with the physical override set gives
        /// false, and the virtual override set gives true whatever else holds. The setter stores
        /// only the detected value, so reading back can differ from what was set.
        /// </summary>
        [XmlElement]
        public bool IsVirtualMachine
        {
            get { return this.UserOverridenVirtualMachine || (this.isVirtualMachine && !this.UserOverridenPhysicalMachine); }
            set { this.isVirtualMachine = value; }
        }

        /// <summary>
        /// Resolved on every access from the manager's MetaInstallerComponent;
        /// IsHdxMsiUpgradeRegistryPath returns the same ProductRegistryKeyPath, so ServerVDI and
        /// HdxMsiUpgrade are values under one key.
        /// </summary>
        private static string IsServerVdiRegistryPath
        {
			get { return (InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath; }
        }

        private static string IsHdxMsiUpgradeRegistryPath
        {
			get { return (InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath; }
        }

        [XmlElement]
        public bool DisableOSCheck { get; set; }

        [XmlElement]
        public bool IgnoreHWCheckFailure { get; set; }

        [XmlElement]
        public bool UserOverridenMediaFeature { get; set; }

        /// <summary>
        /// Nullable so that not specified is distinct from false; ToString prints an unset value as
        /// False through GetValueOrDefault.
        /// </summary>
        [XmlElement]
        public bool? SendExperienceMetrics { get; set; }

        /// <summary>
        /// Registry-backed in the same way as IsHdxMsiUpgrade, using the ServerVDI value: true only
        /// when it equals 1, and false deletes the value.
        /// </summary>
        [XmlElement]
        public bool IsServerVdi
        {
            get { return RegistryUtilities.CheckRegValue(IsServerVdiRegistryPath, "ServerVDI", 1); }
            set
            {
                using (Registry.LocalMachine.CreateSubKey(IsServerVdiRegistryPath))
                {
                    if (value)
                    {
                        RegistryUtilities.SetRegValue(IsServerVdiRegistryPath, "ServerVDI", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        RegistryUtilities.DeleteRegValue(IsServerVdiRegistryPath, "ServerVDI");
                    }
                }
            }
        }

        /// <summary>
        /// Read by IsVirtualMachine together with UserOverridenPhysicalMachine; Reset clears both.
        /// </summary>
        [XmlElement]
        public bool UserOverridenVirtualMachine { get; set; }

        [XmlElement]
        public bool UserOverridenPhysicalMachine { get; set; }

        [XmlElement]
        public bool IsVMWareVirtualMachine { get; set; }

        public bool InstallationResuming { get; set; }

        /// <summary>
        /// Get-only; the list instance is fixed, and Reset leaves its contents alone.
        /// </summary>
        public Collection<string> ResumingGroups { get { return resumingGroups; } }

        /// <summary>
        /// The only collection that Reset empties; the component lists and preselected groups keep
        /// their contents across a Reset.
        /// </summary>
        [XmlElement]
        public Collection<object> Metadata { get { return _metadata; } }

        [XmlElement]
        public bool NoReboot { get; set; }

        /// <summary>
        /// Reset pairs this true default with VdaEnvironmentMode MasterImageMcs.
        /// </summary>
        public bool MasterImage { get; set; }

        [XmlElement]
        public VdaEnvironment VdaEnvironmentMode { get; set; }

        [XmlElement]
        public InstallUIMode UIMode { get; set; }

        [XmlElement]
        public string LogPath { get; set; }

        [XmlElement]
        public bool VerboseLog { get; set; }

        [XmlElement]
        public bool DoNotEnableDesktopExperienceRole { get; set; }

        /// <summary>
        /// [XmlIgnore] keeps the temporary working folder out of the saved file; Reset rebuilds it
        /// under Path.GetTempPath().
        /// </summary>
        [XmlIgnore]
        public string WorkingDirectory { get; set; }

        [XmlElement]
        public string InstallDirectory { get; set; }

        /// <summary>
        /// Computed from InstallDirectory on every read, so it follows later changes to that
        /// property.
        /// </summary>
        public string InstallDirectoryX86
        {
            get { return ApiUtilities.ConvertPathToProgramFilesX86(InstallDirectory); }
        }

        [XmlElement]
        public string SessionGuid { get; set; }

        [XmlElement]
        public string FarmGuid { get; set; }

        /// <summary>
        /// Treated as a space-separated list: GetProductOptionsHexString splits it on single
        /// spaces, counts the entries and probes each one.
        /// </summary>
        [XmlElement]
        public string ControllerNames { get; set; }
        /// <summary>
        /// GetProductOptionsHexString recomputes this on InstallationEnvironment.UserPrefs when
        /// ControllerNames is non-empty: it sets the count to zero, then adds one for each
        /// non-empty address whose TestAddress result is not Success.
        /// </summary>
        public int NumControllerFailedToConnect { get; set; }

        /// <summary>
        /// Encoded at position 38 of the analytics string only when between 1 and 15; any other
        /// value gives '0'.
        /// </summary>
        public int ControllerAddressType { get; set; }

        /// <summary>
        /// Nullable; ToString prints an unset port as an empty value, because concatenating a null
        /// int? adds nothing.
        /// </summary>
        [XmlElement]
        public int? WcfPort { get; set; }

        [XmlElement]
        public bool EnableUpl { get; set; }

        [XmlElement]
        public bool Upgrading { get; set; }

        [XmlElement]
        public bool AllowClientHostedAppsUrl { get; set; }

        /// <summary>
        /// Holds group objects rather than names; ToString lists their Name values, and the
        /// analytics code writes their count.
        /// </summary>
        public IList<IInstallableComponentGroup> PreselectedComponents { get { return preselectedGroups; } }

        [XmlElement]
        public Collection<ComponentAlternatePath> ComponentAlternatePaths { get { return componentAlternatePaths; } }

        [XmlElement]
        public bool NoResume { get; set; }

        [XmlElement]
        public bool NoSplashScreen { get; set; }

        public Collection<string> ExcludeComponentsList { get { return excludeComponentsList; } }

        public Collection<string> IncludeAdditionalComponentsList { get { return includeAdditionalComponentsList; } }

        [XmlElement]
        public MetaInstallerApplication.MetainstallerApplicationType ApplicationType { get; set; }

        /// <summary>
        /// Reset sets this to 443, the same port Reset gives SRPortForAgent.
        /// </summary>
        [XmlElement]
        public int? ConnectorPort { get; set; }

        #endregion

        #region methods

        /// <summary>
        /// Resets the preferences to their defaults.
        /// </summary>
        public void Reset()
        {
            // Both folders are rebuilt from the environment, so calling Reset after loading a
            // saved file overwrites the loaded install directory.
            WorkingDirectory = Path.Combine(Path.GetTempPath(), "Obrotro\\RalveVan Installer\\");
            InstallDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro");

            // Only the metadata list is cleared here; the other collections are not touched.
            _metadata.Clear();
            InstallationResuming = false;
            EnableUpl = false;
            InstallMcsioWriteCachingDriver = false;

            //if InstallSql is not explcitly specified, we will assume user wants bootstrap to install sql for him.
            // This must occur after templateWizard.ParseCommandArgs();
            //because if we are not installating from CD and InstallSql is ture, part of SqlServerPage will be ignored.
            this.InstallSqlServer = !this.NoPrerequisites;

            // This default pairs with VdaEnvironmentMode MasterImageMcs below, and ToString logs
            // both on the VDA installer.
            MasterImage = true;

            VdaEnvironmentMode = VdaEnvironment.MasterImageMcs;

            UserOverridenVirtualMachine = false;
            UserOverridenPhysicalMachine = false;

            //if InstallRemoteAssistance is not explcitly specified, we will assume user wants bootstrap to install remote assistance.
            InstallRemoteAssistance = true;
            InstallWebStudio = true;

            PostInstallTask = string.Empty;

            // Meta installer refuses to install on unknown OSes.
            // If this is turned to true, the meta installer will continue execution on untested OSes.
            DisableOSCheck = false;

            IgnoreHWCheckFailure = false;

            // Unknown until the application type is set explicitly; ToString logs it as is.
            ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.Unknown;

            // Setup the default properties for Connector
            this.ConnectorPort = 443;

            // All four SR parts and both SR logging switches default to on, and the agent
            // connection defaults to HTTPS on port 443.
            this.InstallSRPolicyConsole = true;
            this.InstallSRServer = true;
            this.InstallSRLogging = true;
            this.InstallSRDatabase = true;
            this.EnableSRLogging = true;
            this.EnableForcedSRLogging = true;
            this.SRProtocolForAgent = "HTTPS";
            this.SRPortForAgent = "443";
            // Default database names come from the resource table, not from literals.
            this.SRDatabaseName = Properties.Resources.SRDefaultDbName;
            this.SRLoggingDatabaseName = Properties.Resources.SRDefaultLoggingDbName;

            this.IgnoreSiteTestFailure = false;
        }

        /// <summary>
        /// Logs the current user options.
        /// </summary>
        public void LogAllUserPreferences(string stage)
        {
            // Writes two separate trace messages: a header naming the stage, then the whole
            // multi-line dump from ToString.
            Log.TraceMsg("Current User Preferences follows state: {0}", stage);
            Log.TraceMsg(this.ToString());
        }

        /// <summary>
        /// Writes the user preferences to an XML file.
        /// </summary>
        /// <param name="preferences"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool WriteToXmlFile(UserPreferences preferences, string filePath)
        {
            // The method returns only true: on any failure the error is logged and the exception
            // rethrown, so the false default is never returned.
            bool result = false;
            TextWriter writer = null;
            try
            {
                // create folders
                string directory = Path.GetDirectoryName(filePath);
                // Creating the folder first lets a first save into a new location succeed;
                // filePath needs a directory part, otherwise the empty directory name reaches
                // CreateDirectory, which throws, and the exception is logged and rethrown.
                if (Directory.Exists(directory) == false)
                {
                    Directory.CreateDirectory(directory);
                }

                // StreamWriter replaces any existing file. The XmlInclude on the class lets this
                // serializer handle WizardState objects held in the object-typed Metadata list.
                writer = new StreamWriter(filePath);
                XmlSerializer serializer = new XmlSerializer(typeof(UserPreferences));
                serializer.Serialize(writer, preferences);

                result = true;
            }
            catch (Exception exc)
            {
                Log.TraceErr("An error occurred whilst attempting to write user preferences to file. {0}", exc.ToString());
                throw;
            }
            finally
            {
                // Closing in finally releases the file handle even when serialization throws.
                if (writer != null)
                {
                    writer.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the user preferences from an XML file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static UserPreferences ReadFromXmlFile(string filePath)
        {
            // Opens the file read-only; a missing file or malformed XML is logged with the
            // exception message and rethrown, so a failed read ends in an exception, not a null
            // result.
            FileStream fileStream = null;

            UserPreferences preferences = null;
            try
            {
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                XmlSerializer serializer = new XmlSerializer(typeof(UserPreferences));

                // XmlSerializer runs the parameterless constructor, and so Reset, before applying
                // the saved elements. Settings absent from the file therefore keep their Reset
                // defaults, and saved IsServerVdi or IsHdxMsiUpgrade values are written to the
                // registry.
                preferences = (UserPreferences)serializer.Deserialize(fileStream);
            }
            catch (Exception exc)
            {
                Log.TraceErr("Unable to read user preferences from '{0}'. {1}", filePath, exc.Message);
                throw;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

            return preferences;
        }

        /// <summary>
        /// Render the object in a human readable string
        /// </summary>
        public override string ToString()
        {
            // Common settings come first, then sections chosen by product: the site-test flag for
            // Server, VDA options when IsVdaMetaInstaller is true, SR options for SR and printer
            // ports for PrintServer. The component-list lines are added only when their list is
            // non-empty.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("ShowUI = " + this.ShowUI);
            builder.AppendLine("NoReboot = " + this.NoReboot);
            builder.AppendLine("NoPrerequisites = " + this.NoPrerequisites);
            builder.AppendLine("UIMode = " + this.UIMode);
            builder.AppendLine("LogPath = " + this.LogPath);
            builder.AppendLine("VerboseLog = " + this.VerboseLog);
            builder.AppendLine("WorkingDirectory = " + this.WorkingDirectory);
            builder.AppendLine("InstallDirectory = " + this.InstallDirectory);
            builder.AppendLine("CDRoot = " + this.CDRoot);
            builder.AppendLine("InstallationResuming = " + this.InstallationResuming);
            builder.AppendLine("ChangeFirewall = " + this.ChangeFirewall);
            builder.AppendLine("ConfigureRemoteAssistance = " + this.ConfigureRemoteAssistance);
            builder.AppendLine("InstallRemoteAssistance = " + this.InstallRemoteAssistance);
            builder.AppendLine("InstallWebStudio = " + this.InstallWebStudio);
            builder.AppendLine("IsVirtualMachine = " + this.IsVirtualMachine);
            builder.AppendLine("IsVMWareVirtualMachine = " + this.IsVMWareVirtualMachine);
            builder.AppendLine("ControllerNames = " + this.ControllerNames);
            builder.AppendLine("WcfPort = " + this.WcfPort);
            builder.AppendLine("DoNotEnableDesktopExperience = " + this.DoNotEnableDesktopExperienceRole);
            builder.AppendLine("User overriden virtual machine = " + this.UserOverridenVirtualMachine);
            builder.AppendLine("User overriden physical machine = " + this.UserOverridenPhysicalMachine);
            builder.AppendLine("NoResume = " + this.NoResume);
            builder.AppendLine("Support Unknown OS = " + this.DisableOSCheck);
            builder.AppendLine("Ignore HW Check Failure = " + this.IgnoreHWCheckFailure);
            builder.AppendLine("Send Experience Metrics CIS Upload = " + this.SendExperienceMetrics.GetValueOrDefault());
            builder.AppendLine("Application Type = " + this.ApplicationType);
            builder.AppendLine("Connector HTTPS Port = " + this.ConnectorPort);

            if (InstallationEnvironment.Manager.ProductName == ProductName.Server)
            {
                builder.AppendLine("Ignore Site Test Failure = " + this.IgnoreSiteTestFailure);
            }

            if (CoreUtilities.IsVdaMetaInstaller)
            {
                builder.AppendLine("AllowClientHostedAppsUrl (LAA) = " + this.AllowClientHostedAppsUrl);
                builder.AppendLine("MasterImage = " + this.MasterImage);
                builder.AppendLine("VdaEnvironmentMode = " + this.VdaEnvironmentMode);
                builder.AppendLine("FarmGuid = " + this.FarmGuid);
                builder.AppendLine("EnableUPL = " + this.EnableUpl);
                builder.AppendLine("OptimizeVirtualMachine = " + this.OptimizeVirtualMachine);
                builder.AppendLine("NooptimizeVirtualMachine =" + this.NooptimizeVirtualMachine);
                builder.AppendLine("ConfigureUdpPorts = " + this.ConfigureUdpPorts);
                builder.AppendLine("InstallMcsioWriteCachingDriver = " + this.InstallMcsioWriteCachingDriver);
                builder.AppendLine("ConfigureHdxUdpPorts = " + this.ConfigureHdxUdpPorts);
                // Reading IsHdxMsiUpgrade here queries the registry.
                builder.AppendLine("IsHdxMsiUpgrade = " + this.IsHdxMsiUpgrade);
            }

            if (InstallationEnvironment.Manager.ProductName == ProductName.SR)
            {
                builder.AppendLine("InstallSRPolicyConsole = " + this.InstallSRPolicyConsole);
                builder.AppendLine("InstallSRServer = " + this.InstallSRServer);
                builder.AppendLine("InstallSRLogging = " + this.InstallSRLogging);
                builder.AppendLine("InstallSRDatabase = " + this.InstallSRDatabase);
                builder.AppendLine("SRDatabaseInstanceName = " + this.SRDatabaseInstanceName);
                builder.AppendLine("SRDatabaseName = " + this.SRDatabaseName);
                builder.AppendLine("SRDatabaseFailoverPartner = " + this.SRDatabaseFailoverPartner);
                builder.AppendLine("SRServerName = " + this.SRServerName);
                builder.AppendLine("SRLoggingDatabaseName = " + this.SRLoggingDatabaseName);
                builder.AppendLine("SRLoggingDatabaseFailoverPartner = " + this.SRLoggingDatabaseFailoverPartner);
                builder.AppendLine("EnableSRLogging = " + this.EnableSRLogging);
                builder.AppendLine("EnableForcedSRLogging = " + this.EnableForcedSRLogging);
                builder.AppendLine("SRServerNameForAgent = " + this.SRServerNameForAgent);
                builder.AppendLine("SRProtocolForAgent = " + this.SRProtocolForAgent);
                builder.AppendLine("SRPortForAgent = " + this.SRPortForAgent);
            }

            if (InstallationEnvironment.Manager.ProductName == ProductName.PrintServer)
            {
                builder.AppendLine("ConfigureUpsServerPrinterPorts = " + this.ConfigureUpsServerPrinterPorts);
            }

            // Entries are joined with a comma and a space; for example, two entries A and B give
            // the line "Excluded components: A, B".
            if (this.ExcludeComponentsList.Count > 0)
            {
                builder.Append("Excluded components: ");
                builder.AppendLine(string.Join(", ", this.ExcludeComponentsList.Select(x => x).ToArray()));
            }
            if (this.IncludeAdditionalComponentsList.Count > 0)
            {
                builder.Append("Include additional components: ");
                builder.AppendLine(string.Join(", ", this.IncludeAdditionalComponentsList.Select(x => x).ToArray()));
            }
            if (this.PreselectedComponents.Count > 0)
            {
                builder.Append("Preselected components: ");
                builder.AppendLine(string.Join(", ", this.PreselectedComponents.Select(x => x.Name).ToArray()));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes selected positions of a fixed-width template, and positions never written keep
        /// their template character. An exception stops the filling at that point, and the partly
        /// filled string is still returned.
        /// </summary>
        public string GetProductOptionsHexString()
        {
            var output = "0x00====00000000================================================".ToCharArray(); // Unknow (Other)
            try
            {
                // Positions 8 to 11 each get one character from Analytics.Utils.GetHexChar over
                // four flags, with false in every unused slot.
                output[8] = Analytics.Utils.GetHexChar(new[] { this.NoReboot, this.NoPrerequisites, this.NoResume, false });
                output[9] = Analytics.Utils.GetHexChar(new[] { this.ChangeFirewall, this.InstallRemoteAssistance, false, false });
                output[10] = Analytics.Utils.GetHexChar(new[] { this.IsVMWareVirtualMachine, false, false, false });
                output[11] = Analytics.Utils.GetHexChar(new[] { false, false, false, false }); // Reserved for future use.
                // Position 16 holds the number of controller entries, and no configured
                // controllers gives '0' (char 48).
                if (string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    output[16] = (char)(0 + 48);
                }
                else
                {
                    // Splitting on single spaces turns consecutive spaces into empty entries.
                    // Those entries count toward Length but are skipped when probing, so "a  b"
                    // counts as 3 entries with two probes.
                    var addrs = InstallationEnvironment.UserPrefs.ControllerNames.Split(' ');
                    // Fewer than 16 entries index the digit table, so 3 gives '3' and 14 gives
                    // 'E'. From 16 up the character is Length + 55, which continues the same
                    // sequence: 16 gives 71, 'G'.
                    if (addrs.Length < 16)
                    {
                        output[16] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[addrs.Length]; // 14 -> E
                    }
                    else
                    {
                        output[16] = (char)(addrs.Length + 55);
                    }
                    // The failure count is written to InstallationEnvironment.UserPrefs, while
                    // position 39 below reads NumControllerFailedToConnect from this instance.
                    InstallationEnvironment.UserPrefs.NumControllerFailedToConnect = 0;
                    foreach (var controller in addrs)
                    {
                        string namedPipeName;
                        if (!string.IsNullOrEmpty(controller) && CoreUtilities.TestAddress(controller, out namedPipeName) != CoreUtilities.ConnectControllerResult.Success)
                        {
                            InstallationEnvironment.UserPrefs.NumControllerFailedToConnect++;
                        }
                    }
                }
                // Positions 17 to 19 hold the list sizes through Analytics.Utils.AsciiChar, with
                // '0' for an empty list.
                if (this.ExcludeComponentsList.Count > 0)
                {
                    output[17] = Analytics.Utils.AsciiChar(this.ExcludeComponentsList.Count);
                }
                else
                {
                    output[17] = (char)(0 + 48);
                }
                if (this.IncludeAdditionalComponentsList.Count > 0)
                {
                    output[18] = Analytics.Utils.AsciiChar(this.IncludeAdditionalComponentsList.Count);
                }
                else
                {
                    output[18] = (char)(0 + 48);
                }
                if (this.PreselectedComponents.Count > 0)
                {
                    output[19] = Analytics.Utils.AsciiChar(this.PreselectedComponents.Count);
                }
                else
                {
                    output[19] = (char)(0 + 48);
                }
                // On the VDA installer, position 19 is overwritten with the VdaEnvironmentMode
                // value used as an index into the digit table, which replaces the
                // preselected-component count.
                if (CoreUtilities.IsVdaMetaInstaller)
                {
                    output[19] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[(int)this.VdaEnvironmentMode];
                    output[20] = Analytics.Utils.GetHexChar(new[] { this.IsServerVdi, false, false, false });
                    output[21] = Analytics.Utils.GetHexChar(new[] { this.ConfigureRemoteAssistance, this.DoNotEnableDesktopExperienceRole, false, false });
                    output[22] = Analytics.Utils.GetHexChar(new[] { this.IsVirtualMachine, this.OptimizeVirtualMachine, this.UserOverridenVirtualMachine, this.UserOverridenPhysicalMachine });
                    output[23] = Analytics.Utils.GetHexChar(new[] { this.ConfigureUdpPorts, false, this.ConfigureHdxUdpPorts, false }); // true if we use the option
                    output[24] = Analytics.Utils.GetHexChar(new[] { false, this.AllowClientHostedAppsUrl, this.InstallMcsioWriteCachingDriver, this.EnableUpl });
                    // Fixed '0' placeholder.
                    output[25] = (char)(0 + 48); // Reserved for future use
                    output[26] = Analytics.Utils.GetHexChar(new[] { this.OptionalComponentAPPvComponent, false, this.OptionalComponentMpsComponent, this.OptionalComponentSupportabilityTools });
                    output[27] = Analytics.Utils.GetHexChar(new[] { this.OptionalComponentUpmComponent, this.OptionalComponentUpmVdaPluginComponent, false, false });
                }
                // Server and PrintServer share positions 32 and 33, and SR uses 36; for other
                // products these keep their template characters.
                if (InstallationEnvironment.Manager.ProductName == ProductName.Server || InstallationEnvironment.Manager.ProductName == ProductName.PrintServer)
                {
                    output[32] = Analytics.Utils.GetHexChar(new[] { this.InstallSqlServer, this.InstallWebStudio, false, false });
                    output[33] = Analytics.Utils.GetHexChar(new[] { this.IgnoreSiteTestFailure, false, false, false });
                }
                if (InstallationEnvironment.Manager.ProductName == ProductName.SR)
                {
                    output[36] = Analytics.Utils.GetHexChar(new[] { this.InstallSRPolicyConsole, this.InstallSRServer, this.InstallSRDatabase, this.InstallSRLogging });
                }
                // Types 1 to 15 become one digit-table character, so 10 gives 'A'; zero, negative
                // values and 16 or more give '0'.
                if (this.ControllerAddressType > 0 && this.ControllerAddressType < 16)
                {
                    output[38] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[this.ControllerAddressType];
                }
                else
                {
                    output[38] = (char)(0 + 48);
                }
                // Counts from 0 to 70 go through AsciiChar; anything outside that range is marked
                // with '!' (char 33).
                if (this.NumControllerFailedToConnect >= 0 && this.NumControllerFailedToConnect < 71)
                {
                    output[39] = Analytics.Utils.AsciiChar(this.NumControllerFailedToConnect);
                }
                else
                {
                    output[39] = (char)(33);
                }
            }
            catch(Exception)
            {
                // Ignore exceptions.
                // We should not let analytics code crash IMSC
            }

            // Reached even after an exception, so callers always get a string as long as the
            // template.
            return new string(output);
        }
        #endregion
    }
}
