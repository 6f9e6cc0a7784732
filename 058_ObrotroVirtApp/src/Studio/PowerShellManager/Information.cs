/*
 * Models packages and their applications and assembles per-application data on request.
 * AppVServerPackage builds one AppVServerApplication per app id at construction and gives each a
 * back-reference. Through it the application later asks the package for command-line arguments,
 * file type associations and entitled users, which come from the deployment and user configs added
 * through AddDeploymentConfig and AddUserConfig. GetRequestedData takes a bit mask of Data flags,
 * loads each requested item once from the package or the manifest, caches it with a fetched bit
 * and returns an AppVAppData holding those items plus the target-in-package flag. LauncherArg and
 * AppFta are plain carriers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// One application inside a package. Values fetched on demand are kept in the fields below and
    /// flagged in m_DataFetched, so later requests reuse them instead of asking the package or the
    /// manifest again.
    /// </summary>
    public class AppVServerApplication
    {
        private string m_packageId;
        private string m_appId;
        private string m_appVersionGuid;
        private string m_packageDescription;
        private string m_version;
        private string m_packageVersion;
        private string m_name;
        private string m_packageLocation;
        private string m_cmdLineArgs;
        private string[] m_userEntitlements;
        private byte[] m_icon;
        private string m_workingDir;
        private string m_execuatblePath;
        private string m_packageName;
        private AppFta[] m_fta;
        /// <summary>
        /// Bit set of Data flags for values already loaded. The constructor marks PACKAGE_NAME and
        /// SEQ_LOC, and each successful fetch in GetRequestedData ORs in its own flag. A fetch that
        /// fails leaves its bit clear, so the next request tries again.
        /// </summary>
        private int m_DataFetched;
        /// <summary>
        /// Parsed manifest for PackageLocation, loaded on the first GetRequestedData call and
        /// reused afterwards. The icon, executable path, working directory, versions and
        /// target-in-package flag all come from it.
        /// </summary>
        private PkgManifest m_appxManifest;
        /// <summary>
        /// Owning package, asked for command-line arguments, file type associations, entitled users
        /// and the description.
        /// </summary>
        private AppVServerPackage appVServerPackage;

        /// <summary>
        /// Cached target-in-package answer; it is valid only once the TARGETINPACKAGE bit is set in
        /// m_DataFetched.
        /// </summary>
        private bool m_targetInPackage = false;

        public AppVServerApplication()
        { }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string PackageId
        {
            get { return m_packageId; }
            set { m_packageId = value; }
        }

        public string AppId
        {
            get { return m_appId; }
            set { m_appId = value; }
        }

        public string Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }

        public string PackageDescription
        {
            get
            {
                return m_packageDescription;
            }
            set
            {
                m_packageDescription = value;
            }
        }

        public string PackageVersionGuid
        {
            get
            {
                return m_appVersionGuid;
            }
            set
            {
                m_appVersionGuid = value;
            }
        }

        public string PackageLocation
        {
            get
            {
                return m_packageLocation;
            }
            set
            {
                m_packageLocation = value;
            }
        }

        public string PackageVersion
        {
            get
            {
                return m_packageVersion;
            }
            set
            {
                m_packageVersion = value;
            }
        }

        public string[] GetUsers()
        {
            return m_userEntitlements;
        }

        public void SetUsers(string[] users)
        {
            m_userEntitlements = users;
        }

        public AppFta[] GetFta()
        {
            return m_fta;
        }

        public void SetFta(AppFta[] fta)
        {
            m_fta = fta;
        }

        public byte[] GetIcon()
        {
            return m_icon;
        }

        public void SetIcon(byte[] iconData)
        {
            m_icon = iconData;
        }

        public string WorkingDir
        {
            get
            {
                return m_workingDir;
            }
            set
            {
                m_workingDir = value;
            }
        }

        public string PackageName
        {
            get { return m_packageName; }
            set { m_packageName = value; }
        }

        /// <summary>
        /// Replaces any file type associations with count new, empty AppFta objects. Zero gives an
        /// empty array, and a negative count throws OverflowException from the array creation. The
        /// OutOfMemoryException handler only rethrows it unchanged.
        /// </summary>
        public void InitFta(int count)
        {
            try
            {
                AppFta[] fta = new AppFta[count];
                for (int i = 0; i < count; i++)
                    fta[i] = new AppFta();
                SetFta(fta);
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
        }

        /// <summary>
        /// Command Line arguments of an app if any
        /// </summary>
        public string CmdLineArg
        {
            get { return m_cmdLineArgs; }
            set { m_cmdLineArgs = value; }
        }

        public string ExecPath
        {
            get
            {
                return m_execuatblePath;
            }
            set
            {
                m_execuatblePath = value;
            }
        }

        /// <summary>
        /// parentAppVServerPackage must not be null, since its PackageName and Description are read
        /// here. The package constructors assign both before creating applications, so each
        /// application copies the final values.
        /// </summary>
        public AppVServerApplication(string appId, string appName, string packageLocation, string packageKey,
                                              string versionGuid, string packageVersion, AppVServerPackage parentAppVServerPackage)
        {
            Logger.LogEntry(".ctor");

            AppId = appId;
            Name = appName;
            PackageLocation = packageLocation;
            PackageId = packageKey;

            this.appVServerPackage = parentAppVServerPackage;
            PackageVersionGuid = versionGuid;
            PackageVersion = packageVersion;
            PackageName = parentAppVServerPackage.PackageName;
            // Package name and sequence location count as fetched because they are set from
            // arguments here; GetRequestedData copies them directly and never reloads them.
            m_DataFetched = Data.PACKAGE_NAME | Data.SEQ_LOC;
            PackageDescription = parentAppVServerPackage.Description;

            Logger.LogExit(".ctor");
        }

        /// <summary>
        /// Gets the specified app data and also saves it as the current info.
        /// If the data has already been fetched, then this data object is
        /// generated directly from the current data.
        /// </summary>
        /// <param name="request">Specified data to fetch for the application</param>
        /// <returns>Populated data object. Contains only the requested members.</returns>
        public AppVAppData GetRequestedData(int request)
        {
            // Each requested block follows one pattern. If its bit is in m_DataFetched, the cached
            // value is copied; otherwise the value is loaded, cached and then flagged. Example:
            // with only the constructor's bits set, a request of ICON | NAME loads the icon from
            // the manifest and sets ICON. A second identical request then copies the cached icon
            // without touching the manifest.
            Logger.LogEntry("GetRequestedData");
            AppVAppData appInfo = null;

            try
            {
                appInfo = new AppVAppData();
                // The manifest is loaded before any flag is checked, so even a request for cached
                // fields needs a readable package location on the first call. A failure is logged
                // and rethrown, and the field stays null, so the next call retries.
                if (m_appxManifest == null)
                {
                    m_appxManifest = PkgManifest.GetPkgManifest(this.PackageLocation);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("General Exception occurred while calling constructor.", e, "GetRequestedData");
                throw;
            }

            // A NullReferenceException or XmlException while reading command-line arguments is
            // logged and swallowed. One such case is a package with no deployment config, where
            // GetCmdLineArgs dereferences a null config. Args then stays null and the bit stays
            // clear, and the rest of the request still completes.
            if ((request & Data.CMD_LINE_ARG) != 0)
            {
                Logger.LogMessage("Fetching Args", "GetRequestedData");
                if ((m_DataFetched & Data.CMD_LINE_ARG) != 0)
                {
                    appInfo.Args = this.CmdLineArg;
                }
                else
                {
                    try
                    {
                        this.CmdLineArg = this.appVServerPackage.GetCmdLineArgs(AppId);
                        appInfo.Args = this.CmdLineArg;
                        m_DataFetched |= Data.CMD_LINE_ARG;
                    }
                    catch (NullReferenceException  e)
                    {
                        Logger.LogError("Null Reference Exception occurred while fetching command line args.", e, "GetRequestedData");
                    }
                    catch (XmlException e)
                    {
                        Logger.LogError("Xml Exception occurred while fetching command line args.", e, "GetRequestedData");
                    }
                }
            }

            // File type associations come from the package's deployment config. With no config
            // added the result is null, which is still cached and flagged. Any exception is logged
            // and rethrown.
            if ((request & Data.FTA) != 0)
            {
                Logger.LogMessage("Fetching Fta", "GetRequestedData");
                if ((m_DataFetched & Data.FTA) != 0)
                {
                    appInfo.Fta = this.GetFta();
                }
                else
                {
                    try
                    {
                        this.SetFta(appVServerPackage.GetFta(AppId));
                        appInfo.Fta = this.GetFta();
                        m_DataFetched |= Data.FTA;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching ftas.", e, "GetRequestedData");
                        throw;
                    }
                }
            }

            // Entitled users come from GetEntitlements, which returns null when no deployment
            // config exists or no user qualifies. That null is cached as a valid answer.
            if ((request & Data.USER_ENTITLEMENT) != 0)
            {
                Logger.LogMessage("Fetching users", "GetRequestedData");
                if ((m_DataFetched & Data.USER_ENTITLEMENT) != 0)
                {
                    appInfo.Users = this.GetUsers();
                }
                else
                {
                    try
                    {
                        this.SetUsers(appVServerPackage.GetEntitlements(AppId));
                        appInfo.Users = this.GetUsers();
                        m_DataFetched |= Data.USER_ENTITLEMENT;

                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching users.", e, "GetRequestedData");
                        throw;
                    }
                }
            }

            // Icon bytes come from the manifest for this app id; errors are logged and rethrown,
            // leaving the bit clear.
            if ((request & Data.ICON) != 0)
            {
                Logger.LogMessage("Fetching Icon", "GetRequestedData");
                if ((m_DataFetched & Data.ICON) != 0)
                {
                    appInfo.Icon = this.GetIcon();
                }
                else
                {
                    try
                    {
                        this.SetIcon(m_appxManifest.GetIcon(AppId));
                        appInfo.Icon = this.GetIcon();
                        m_DataFetched |= Data.ICON;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("General Exception occurred while fetching Icon.", e, "GetRequestedData");
                        throw;
                    }
                }
            }
            // This block and the manifest-based blocks after it have no handler. A manifest
            // exception therefore propagates to the caller and the partly filled AppVAppData is
            // lost, although values already cached on this object stay cached.
            if ((request & Data.EXEC_PATH) != 0)
            {
                Logger.LogMessage("Fetching Exec Path", "GetRequestedData");
                if ((m_DataFetched & Data.EXEC_PATH) != 0)
                {
                    appInfo.ExecPath = this.ExecPath;
                }
                else
                {
                    this.ExecPath = m_appxManifest.GetExecutablePath(AppId);
                    appInfo.ExecPath = this.ExecPath;
                    m_DataFetched |= Data.EXEC_PATH;
                }
            }
            if ((request & Data.WORK_DIR) != 0)
            {
                Logger.LogMessage("Fetching Working Directory", "GetRequestedData");
                if ((m_DataFetched & Data.WORK_DIR) != 0)
                {
                    appInfo.WorkingDir = this.WorkingDir;
                }
                else
                {
                    this.WorkingDir = m_appxManifest.GetWorkingDirectory(AppId);
                    appInfo.WorkingDir = this.WorkingDir;
                    m_DataFetched |= Data.WORK_DIR;
                }
            }
            if ((request & Data.VERSION) != 0)
            {
                Logger.LogMessage("Fetching Version", "GetRequestedData");
                if ((m_DataFetched & Data.VERSION) != 0)
                {
                    appInfo.Version = this.Version;
                }
                else
                {
                    this.Version = m_appxManifest.GetAppVersion(AppId);
                    appInfo.Version = this.Version;
                    m_DataFetched |= Data.VERSION;
                }
            }
            if ((request & Data.PACKAGE_VERSION) != 0)
            {
                Logger.LogMessage("Fetching PackageVersion", "GetRequestedData");
                if ((m_DataFetched & Data.PACKAGE_VERSION) != 0)
                {
                    appInfo.PackageVersion = this.PackageVersion;
                }
                else
                {
                    this.PackageVersion = m_appxManifest.PackageVersion;
                    appInfo.PackageVersion = this.PackageVersion;
                    m_DataFetched |= Data.PACKAGE_VERSION;
                }
            }
            if ((request & Data.PACKAGE_VERSION_ID) != 0)
            {
                Logger.LogMessage("Fetching PackageVersionGuid", "GetRequestedData");
                if ((m_DataFetched & Data.PACKAGE_VERSION_ID) != 0)
                {
                    appInfo.PackageVersionGuid = this.PackageVersionGuid;
                }
                else
                {
                    this.PackageVersionGuid = m_appxManifest.PackageVersionGuid;
                    appInfo.PackageVersionGuid = this.PackageVersionGuid;
                    m_DataFetched |= Data.PACKAGE_VERSION_ID;
                }
            }
            // The description is copied from the owning package on the first request only. A later
            // change to the package's Description is not seen after that.
            if ((request & Data.PACKAGE_DESCRIPTION) != 0)
            {
                Logger.LogMessage("AppVServerPackage::GetRequestedData - Fetching PackageDescription", "GetRequestedData");
                if ((m_DataFetched & Data.PACKAGE_DESCRIPTION) != 0)
                {
                    appInfo.PackageDescription = this.PackageDescription;
                }
                else
                {
                    this.PackageDescription = appVServerPackage.Description;
                    appInfo.PackageDescription = this.PackageDescription;
                    m_DataFetched |= Data.PACKAGE_DESCRIPTION;
                }
            }
            // Unlike the other items, the target-in-package flag is filled on every call whatever
            // the request holds, so AppVAppData.TargetInPackage is always set by this method.
            Logger.LogMessage("Fetching TargetInPackage", "GetRequestedData");
            if ((m_DataFetched & Data.TARGETINPACKAGE) != 0)
            {
                appInfo.TargetInPackage = this.m_targetInPackage;
            }
            else
            {
                this.m_targetInPackage = m_appxManifest.GetTargetInPackage(AppId);
                appInfo.TargetInPackage = this.m_targetInPackage;
                m_DataFetched |= Data.TARGETINPACKAGE;
            }
            // Name, package name and sequence location were set at construction, so they are
            // copied without any fetch or flag check.
            if ((request & Data.PACKAGE_NAME) != 0)
            {
                Logger.LogMessage("Fetching Pkg Name", "GetRequestedData");
                appInfo.PackageName = this.PackageName;
            }
            if ((request & Data.SEQ_LOC) != 0)
            {
                Logger.LogMessage("Fetching Sequence Location", "GetRequestedData");
                appInfo.SeqLoc = this.PackageLocation;
            }
            if ((request & Data.NAME) != 0)
            {
                Logger.LogMessage("Fetching Name", "GetRequestedData");
                appInfo.Name = this.Name;
            }
            Logger.LogExit("GetRequestedData");
            return appInfo;
        }
    }


    /// <summary>
    /// Holds package identity, the parsed deployment config, user configs and the applications
    /// keyed by app id. Derived classes fill AppIdsApplications. The configs can be added at any
    /// point, but an application that has already cached a value keeps it.
    /// </summary>
    public class AppVPackageBase
    {
        /// <summary>
        /// dictionary of PkgUserConfig objects keyed by PackageGuid
        /// </summary>
        private readonly Dictionary<string, PkgUserConfig> _pkgUserConfig;

        /// <summary>
        /// Deploy Config for this Package
        /// </summary>
        public PkgDeploymentConfig PkgDeploymentConfig
        {
            get;
            private set;
        }

        /// <summary>
        /// dictionary of Application Objects keyed by application Id
        /// </summary>
        public Dictionary<string, AppVServerApplication> AppIdsApplications
        {
            get;
            private set;
        }

        public AppVPackageBase()
        {
            _pkgUserConfig = new Dictionary<string, PkgUserConfig>();
            AppIdsApplications = new Dictionary<string, AppVServerApplication>();
        }
        public string PackageLocation
        {
            get;
            set;
        }

        public string PackageGuid
        {
            get;
            set;
        }

        public string VersionGuid
        {
            get;
            set;
        }

        public string PackageName
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string PackageVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Does the package have a deploy config?
        /// </summary>
        public bool DeployConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Does the package have a user config?
        /// </summary>
        public bool UserConfig
        {
            get;
            set;
        }

        /// <summary>
        /// Entries are keyed by the userGroup passed to AddUserConfig, and GetEntitlements looks
        /// them up by each of the package's user names.
        /// </summary>
        public Dictionary<string, PkgUserConfig> PkgUserConfig
        {
            get { return _pkgUserConfig; }
        }

        /// <summary>
        /// Returns a new array of the applications in the dictionary's enumeration order; later
        /// additions to or removals from the dictionary do not change it.
        /// </summary>
        public AppVServerApplication[] GetApplications()
        {
            return AppIdsApplications.Values.ToArray();
        }

        /// <summary>
        /// Parses deployConfig and replaces any earlier deployment config. The text is written
        /// through a StreamWriter (UTF-8 by default) into a MemoryStream, then flushed so the bytes
        /// reach the stream and rewound to position 0 so the parser reads from the start. Returns
        /// true on success. InvalidConfigFileException passes through unchanged, and any other
        /// failure is wrapped in InternalException.
        /// </summary>
        public bool AddDeploymentConfig(string deployConfig)
        {
            Logger.LogEntry("AddDeploymentConfig");
            try
            {
                var memStream = new MemoryStream();
                var sw = new StreamWriter(memStream);
                sw.Write(deployConfig);
                sw.Flush();
                memStream.Position = 0;
                this.PkgDeploymentConfig = new PkgDeploymentConfig(memStream);
                return true;
            }
            catch (InvalidConfigFileException e)
            {
                Logger.LogError("Error occurred while reading deploy config stream", e, "AddDeploymentConfig");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("Error occurred while adding deploy config stream", e, "AddDeploymentConfig");
                throw  new InternalException("Error occurred while adding deploy config stream", e);
            }
            finally
            {
                Logger.LogExit("AddDeploymentConfig");
            }
        }

        /// <summary>
        /// gets the file type association information for the application with
        /// the appId given.
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public AppFta[] GetFta(string appId)
        {
            Logger.LogEntry("GetFta");
            try
            {
                if (this.PkgDeploymentConfig != null)
                {
                    Logger.LogMessage("Fetching Fta", "GetFta");
                    return this.PkgDeploymentConfig.GetFta(appId);
                }
                return null;
            }
            catch (ArgumentNullException e)
            {
                Logger.LogError("Argument Null Exception  occurred ", e, "GetFta");
                throw;
            }
            finally
            {
                Logger.LogExit("GetFta");
            }
        }

        /// <summary>
        /// Unlike GetFta there is no null check, so without a deployment config this throws
        /// NullReferenceException, which GetRequestedData catches. An ArgumentNullException from
        /// the lookup instead yields null.
        /// </summary>
        public string GetCmdLineArgs(string appId)
        {
            Logger.LogEntry("GetCmdLineArgs");
            try
            {
                Logger.LogMessage("Fetching Cmd Line Args", "GetCmdLineArgs");
                return this.PkgDeploymentConfig.GetCmdLineArgs(appId);
            }
            catch (ArgumentNullException e)
            {
                Logger.LogError("Argument Null Exception occurred .", e, "GetCmdLineArgs");
                return null;
            }
            finally
            {
                Logger.LogExit("GetCmdLineArgs");
            }
        }

        /// <summary>
        /// Parses userConfig the same way as AddDeploymentConfig and stores it under userGroup.
        /// Parsing happens before insertion, so a userGroup that is already present, or a null one,
        /// fails only at Add. Add then throws an ArgumentException, which the general handler wraps
        /// in InternalException.
        /// </summary>
        public bool AddUserConfig(string userConfig, string userGroup)
        {
            Logger.LogEntry("AddUserConfig");
            try
            {
                var memStream = new MemoryStream();
                var sw = new StreamWriter(memStream);

                sw.Write(userConfig);
                sw.Flush();
                memStream.Position = 0;
                var pkgUserConfig = new PkgUserConfig(memStream, userGroup);
                this.PkgUserConfig.Add(userGroup, pkgUserConfig);
                return true;
            }
            catch (InvalidConfigFileException e)
            {
                Logger.LogError("Invalid Config File Exception  occurred.", e, "AddUserConfig");
                throw;
            }
            catch (Exception e)
            {
                Logger.LogError("Error occurred while adding user config stream", e, "AddUserConfig");
                throw new InternalException("Error occurred while adding user config stream", e);
            }
            finally
            {
                Logger.LogExit("AddUserConfig");
            }
        }
    }

    /// <summary>
    /// A package with its user list and a key built from its GUID and id. Both constructors set
    /// identity first and build the applications last, because each application copies PackageName
    /// and Description from this object.
    /// </summary>
    public class AppVServerPackage : AppVPackageBase
    {
        /// <summary>
        /// Package-wide user names; GetEntitlements filters them per app using the deployment and
        /// user configs.
        /// </summary>
        private readonly string[] _users;

        /// <summary>
        /// Set by the constructors to packageGuid + "_" + packageId, e.g. "abc" and "12" give
        /// "abc_12"; the parameterless constructor leaves it null.
        /// </summary>
        public string PackageKey { get; set; }

        public string Id { get; set; }

        public string Size { get; set; }

        public string[] GetUsers()
        {
            return _users;
        }

        public bool Enabled { get; set; }

        public AppVServerPackage()
        {
            
        }

        /// <summary>
        /// setAppNamesIds maps app id (key) to app name (value). A Dictionary enumerates Keys and
        /// Values in matching order, so index i of both arrays below describes the same app.
        /// </summary>
        public AppVServerPackage(string packageName, string packageGuid, string versionGuid, string packageVersion, string packageId, string packageLocation,
            Dictionary<string, string> setAppNamesIds, string[] packageUsers, string description)
        {
            Logger.LogEntry(".ctor");
            try
            {
                PackageName = packageName;
                PackageGuid = packageGuid;
                VersionGuid = versionGuid;
                PackageVersion = packageVersion;
                Id = packageId;
                PackageLocation = packageLocation;
                Description = description;
                _users = packageUsers;
                DeployConfig = false;
                UserConfig = false;
                var sb = new StringBuilder();
                sb.Append(packageGuid).Append("_").Append(packageId);
                string[] packageAppNames = null;
                string[] packageAppIds = null;
                PackageKey = sb.ToString();

                // ArgumentNullException derives from ArgumentException, so this is caught below
                // and rethrown as InternalException.
                if (setAppNamesIds == null)
                {
                    string errorMessage = "Dictionary<> parameters to constructor of AppVServerPackage is null";
                    Logger.LogError(errorMessage, null, ".ctor");
                    throw new ArgumentNullException("setAppNamesIds", errorMessage );
                }
                packageAppNames = setAppNamesIds.Values.ToArray();
                packageAppIds = setAppNamesIds.Keys.ToArray();
                AppIdsApplications.Clear();
                // The builder's string equals PackageKey, so every application receives the
                // package key as its PackageId.
                CreateApplications(sb.ToString(), VersionGuid, PackageVersion, PackageLocation, packageAppNames,
                    packageAppIds);
                return;
            }
            catch (ArgumentException e)
            {
                Logger.LogError("Duplicate entries in dictionary", e, ".ctor");
                throw new InternalException("Duplicate entries in dictionary", e);
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// appNames and appIds are parallel arrays. CreateApplications walks appNames, so appIds
        /// must be at least as long. A shorter appIds throws IndexOutOfRangeException, which the
        /// ArgumentException handler does not catch.
        /// </summary>
        public AppVServerPackage(string packageName, string packageGuid, string versionGuid, string packageVersion,
            string packageId, string packageLocation,
            string[] appNames, string[] appIds, string[] packageUsers, string description)
        {
            Logger.LogEntry(".ctor");
            try
            {
                PackageName = packageName;
                PackageGuid = packageGuid;
                VersionGuid = versionGuid;
                PackageVersion = packageVersion;
                Id = packageId;
                PackageLocation = packageLocation;
                Description = description;
                _users = packageUsers;
                DeployConfig = false;
                UserConfig = false;
                var sb = new StringBuilder();
                sb.Append(packageGuid).Append("_").Append(packageId);
                PackageKey = sb.ToString();
                AppIdsApplications.Clear();
                CreateApplications(sb.ToString(), VersionGuid, packageVersion, PackageLocation, appNames,
                                   appIds);
                return;
            }
            catch (ArgumentException e)
            {
                Logger.LogError("Duplicate entries in dictionary", e, ".ctor");
                throw new InternalException("Duplicate entries in dictionary", e);
            }
            finally
            {
                Logger.LogExit(".ctor");
            }
        }

        /// <summary>
        /// Returns the users entitled to run a given app
        /// </summary>
        /// <returns></returns>
        public string[] GetEntitlements(string appId)
        {
            Logger.LogEntry("GetEntitlements");

            try
            {
                if (this.PkgDeploymentConfig != null)
                {
                    bool deployConfigDisabled = false;
                    Logger.LogMessage("Fetching  Deploy Config Disabled Apps", "GetEntitlements");
                    string[] disabledAppIds = this.PkgDeploymentConfig.GetDisabledAppIds();
                    // A null list of disabled ids means the app is not disabled at deployment
                    // level.
                    if (disabledAppIds != null)
                        deployConfigDisabled = Array.Exists(disabledAppIds, element => element == appId);

                    if (this.PkgUserConfig == null)
                    {
                        if (deployConfigDisabled)
                            return null;

                        return _users.ToArray();
                    }

                    PkgUserConfig cfg;
                    var enabledUsers = new List<string>();

                    foreach (string user in _users)
                    {
                        bool isUserDisabledExplictly = false;
                        bool isUserEnabledExplictly = false;

                        if (PkgUserConfig.TryGetValue(user, out cfg))
                        {
                            if (cfg == null )
                            {
                                if (!deployConfigDisabled)
                                {
                                    enabledUsers.Add(user);
                                }
                                continue;
                            }
                            else
                            {
                                Logger.LogMessage("Fetching User Config Disabled Apps", "GetEntitlements");
                                string[] userConfigDisabledIds = cfg.GetDisabledAppIds();
                                Logger.LogMessage("Fetching User Config Enabled Apps", "GetEntitlements");
                                string[] userConfigEnabledIds = cfg.GetEnabledAppIds();
                                // The explicit-enable check wins over both disable checks, so an
                                // id found in both lists of one config counts as enabled.
                                if (userConfigDisabledIds != null)
                                    isUserDisabledExplictly = Array.Exists(userConfigDisabledIds, element => element == appId);

                                if (userConfigEnabledIds != null)
                                    isUserEnabledExplictly = Array.Exists(cfg.GetEnabledAppIds(), element => element == appId);

                                // User is either explictly enabled
                                // or [he wasn't explictly disabled and deploy config allowed it]
                                if (isUserEnabledExplictly || (!isUserDisabledExplictly && !deployConfigDisabled))
                                {
                                    enabledUsers.Add(user);
                                }
                            }

                        }
                        // we have no config for this user
                        else if (!deployConfigDisabled)
                        {
                            enabledUsers.Add(user);
                            continue;
                        }
                    }

                    // An empty result is reported as null rather than an empty array, the same
                    // answer as having no deployment config.
                    if (enabledUsers.Count() != 0)
                        return enabledUsers.ToArray();
                    else
                        return null;
                }

                return null;
            }
            catch (Exception e)
            {
                Logger.LogError("General Exception occurred.", e, "GetEntitlements");
                throw;
            }
            finally
            {
                Logger.LogExit("GetEntitlements");
            }
        }

        /// <summary>
        /// Helper function for constructing this object
        /// </summary>
        /// <param name="packageKey"></param>
        /// <param name="versionGuid"></param>
        /// <param name="packageVersion"></param>
        /// <param name="packageLocation"></param>
        /// <param name="packageAppNames"></param>
        /// <param name="packageAppIds"></param>
        protected void CreateApplications(string packageKey, string versionGuid, string packageVersion, string packageLocation,
                                          string[] packageAppNames, string[] packageAppIds)
        {
            Logger.LogEntry("CreateApplications");
            try
            {
                AppVServerApplication app = null;
                for (int i = 0; i < packageAppNames.Length; i++)
                {
                    app = new AppVServerApplication(packageAppIds[i], packageAppNames[i],
                                                    packageLocation, packageKey, versionGuid, packageVersion, this);

                    AppIdsApplications.Add(packageAppIds[i], app);
                }
                return;
            }
            catch (ArgumentException e)
            {
                Logger.LogError("Duplicate entries in dictionary", e, "CreateApplications");
                throw new InternalException("Duplicate entries in dictionary", e);
            }
            finally
            {
                Logger.LogExit("CreateApplications");
            }
        }
    }

    /// <summary>
    /// One file type association: name, description, extension and MIME type.
    /// </summary>
    public class AppFta
    {
        /// <summary>
        /// Name of the File Type.
        /// </summary>
        private string m_Name;
        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        /// <summary>
        /// Description of the File Type.
        /// </summary>
        private string m_Description;
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        /// <summary>
        /// Extension
        /// </summary>
        private string m_Extension;
        public string Extension
        {
            get { return m_Extension; }
            set { m_Extension = value; }
        }
        /// <summary>
        /// MIME Type.
        /// </summary>
        private string m_MimeType;
        public string MimeType
        {
            get { return m_MimeType; }
            set { m_MimeType = value; }
        }

        /// <summary>
        /// Empty ctor.
        /// </summary>
        public AppFta()
        {
        }

        /// <summary>
        /// Specific ctor to populate the data.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="extension"></param>
        /// <param name="mimeType"></param>
        public AppFta(string name, string description, string extension, string mimeType)
        {
            m_Name = name;
            m_Description = description;
            m_Extension = extension;
            m_MimeType = mimeType;
        }

        /// <summary>
        /// Shows only the extension; e.g. an AppFta with Extension ".txt" prints ".txt", and a null
        /// extension formats as an empty string.
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.CurrentCulture, "{0}", Extension);
        }
    }

    /// <summary>
    /// Arguments for launching one app; the target-in-package flag arrives as text and is stored as
    /// a bool.
    /// </summary>
    public class LauncherArg
    {
        #region Variables

        private string m_AppId;
        private string m_PackageId;
        private string m_Url;
        private string m_SeqLoc;
        private string m_Arg;
        private bool m_TargetInPackage;

        #endregion

        #region Properties

        public string AppId
        {
            get { return m_AppId; }
            set { m_AppId = value; }
        }

        public string PackageId
        {
            get { return m_PackageId; }
            set { m_PackageId = value; }
        }

        public string AppVPublishingServer
        {
            get { return m_Url; }
            set { m_Url = value; }
        }

        public string Args
        {
            get { return m_Arg; }
            set { m_Arg = value; }
        }

        public string SeqLoc
        {
            get { return m_SeqLoc; }
            set { m_SeqLoc = value; }
        }

        public bool TargetInPackage
        {
            get { return m_TargetInPackage; }
            set { m_TargetInPackage = value;}
        } 

        #endregion

        public LauncherArg(string appId, string packageId, string appVPublishingServer,
                           string seqLocation, string targetInPackage, string arg)
        {
            Logger.LogEntry(".ctor");
            this.AppId = appId;
            this.PackageId = packageId;
            this.AppVPublishingServer = appVPublishingServer;
            this.SeqLoc = seqLocation;
            this.Args = arg;
            // The comparison ignores case, so "True" and "TRUE" give true and any other text gives
            // false. A null targetInPackage throws NullReferenceException at this call.
            if (targetInPackage.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                this.TargetInPackage = true;
            }
            else
            {
                this.TargetInPackage = false;
            }
            Logger.LogExit(".ctor");
        }
    }

    /// <summary>
    /// Result object filled by GetRequestedData. Members that were not requested stay null, except
    /// TargetInPackage, which that method sets on every call.
    /// </summary>
    public class AppVAppData
    {
        private AppFta[] m_FTA;
        private byte[] m_Icon;
        private string m_Args;
        private string m_SeqLoc;
        private string[] m_Users;
        private string m_PackageName;
        private string m_WorkingDir;
        private string m_AppVersion;
        private string m_PackageVersion;
        private string _mPackageVersionGuid;
        private string m_Name;
        private string m_ExecutablePath;
        private bool m_TargetInPackage;
        private string _mPackageDescription;

        public string Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public string[] Users
        {
            get { return m_Users; }
            set { m_Users = value; }
        }

        public AppFta[] Fta
        {
            get { return m_FTA; }
            set { m_FTA = value; }
        }

        public byte[] Icon
        {
            get { return m_Icon; }
            set { m_Icon = value; }
        }

        public string WorkingDir
        {
            get { return m_WorkingDir; }
            set { m_WorkingDir = value; }
        }

        public string PackageName
        {
            get { return m_PackageName; }
            set { m_PackageName = value; }
        }

        public string Args
        {
            get { return m_Args; }
            set { m_Args = value; }
        }

        public string Version
        {
            get { return m_AppVersion; }
            set { m_AppVersion = value; }
        }

        public string PackageVersion
        {
            get { return m_PackageVersion; }
            set { m_PackageVersion = value; }
        }

        public string PackageVersionGuid
        {
            get { return _mPackageVersionGuid; }
            set { _mPackageVersionGuid = value; }
        }

        public string ExecPath
        {
            get { return m_ExecutablePath; }
            set { m_ExecutablePath = value; }
        }

        public string SeqLoc
        {
            get { return m_SeqLoc; }
            set { m_SeqLoc = value; }
        }
        
        public bool TargetInPackage
        {
            get { return m_TargetInPackage; }
            set { m_TargetInPackage = value;}
        }

        public string PackageDescription
        {
            get { return _mPackageDescription; }
            set { _mPackageDescription = value; }
        }

    }
}
