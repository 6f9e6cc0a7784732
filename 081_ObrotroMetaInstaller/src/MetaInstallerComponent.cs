/*
 * Gives each metainstaller edition a shared component that records its own install under HKLM and
 * removes it again. Install copies the running installer into a folder under the user's install
 * directory, writes the version and directory under the product key, and then writes an Add/Remove
 * Programs entry. Remove reads those same values back to decide what to delete. Subclasses must
 * set ProductRegistryKeyPath, ArpRegistryKeyPath and Manager before any of this runs, since every
 * registry read and write is built on them. Static helpers let the UI and the removal flow check
 * every edition through the current InstallationManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Resources;
using System.Reflection;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Linq;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// The MetaInstaller Component is intended to give all components in the metainstaller
    /// a place to share common code that they need.  In particular, the metainstaller
    /// component provides the ability to check for install/uninstall conditions for each
    /// component.
    /// </summary>
    public abstract class MetaInstallerComponent : IInstallableComponent
    {
        /// <summary>
        /// When true, CreateArpEntry writes NoModify=1 and leaves out ModifyPath, so the entry
        /// offers no change option.
        /// </summary>
        protected bool ArpNoModify { get; set; }

        /// <summary>
        /// Set only at the start of Install. Both the copy step and CreateArpEntry build their
        /// paths from it, so neither can run before Install has set it.
        /// </summary>
        string installPath;
        /// <summary>
        /// HKLM subkey that holds the ProductInstalled, UpdateInstalled and InstallDir values.
        /// Subclasses fill it through the protected ProductRegistryKeyPath setter.
        /// </summary>
        string productRegistryKeyPath;

        /// <summary>
        /// Tells whether any other component is dependent on this component. Prevents them from being removed by another product
        /// </summary>
        public bool IsShared { get { return false; } }

        /// <summary>
        /// This event is fired when and update to the progress is finished.
        /// </summary>
        public event EventHandler<EventArgs> ProgressChanged;

        /// <summary>
        /// Backing value for Progress. It starts at 0.
        /// </summary>
        private int _progress;

        /// <summary>
        /// The progress of an installation component.
        /// </summary>
        public int Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                // Setting the same value again raises no event, so handlers see only real changes.
                if (_progress != value)
                {
                    _progress = value;
                    UpdateProgress();
                }
            }
        }

        /// <summary>
        /// Updates the progress of the component and calls the progress changed event.
        /// </summary>
        private void UpdateProgress()
        {
            // The handler list is checked for null because raising an event that has no
            // subscribers would throw.
            if (ProgressChanged != null)
            {
                ProgressChanged(this, EventArgs.Empty);
            }
        }

        public string Name
        {
            // Taken from the manager's product, so Manager must be set before this is read.
            get { return Manager.ProductName.ToString(); }
        }

        public bool AlreadyInstalled
        {
            // True when the registry version is this build's version or a later one;
            // UpgradeIsAvailable is built on it.
            get { return InstalledProductVersion >= ThisProductVersion; }
        }

        public bool ThisVersionInstalled
        {
            get { return InstalledProductVersion == ThisProductVersion; }
        }

        public bool AVersionIsInstalled
        {
            // ProductVersion.None is what InstalledProductVersion returns when the key is missing
            // or unreadable, so any other value means something is recorded.
            get { return InstalledProductVersion > ProductVersion.None; }
        }

        public bool UpgradeIsAvailable
        {
            // True only when an older version is recorded. Example: registry 7.1 against this
            // build's 7.2 gives true; 7.2 against 7.2 gives false.
            get { return AVersionIsInstalled && !AlreadyInstalled; }
        }

        public bool IsDownload
        {
            get { return false; }
        }

        public bool NeedsConfiguring
        {
            get { return false; }
        }

        public virtual double InstallCost
        {
            // Relative weights for the manager's progress accounting. Installing counts 1;
            // configuring and uninstalling count nothing unless a subclass overrides them.
            get { return 1; }
        }

        public virtual double ConfigureCost
        {
            get { return 0; }
        }

        public virtual double UninstallCost
        {
            get { return 0; }
        }

        public string Information
        {
            get { return string.Empty; }
        }

        public bool IsPrerequisite
        {
            get { return false; }
        }

        public bool IsRedistributed
        {
            get { return true; }
        }

        public string ProductRegistryKeyPath
        {
            get { return productRegistryKeyPath; }
            // Protected so that only the edition subclasses choose where their product values
            // live.
            protected set { productRegistryKeyPath = value; }
        }

        public virtual bool PerformsRemoval
        {
            get { return false; }
        }

        // This shortcut allows usage from the UI, without having to count on an Installation Environment
        public static bool IsAnyVersionOfMetainstallerInstalled()
        {
            try
            {
                // When a live manager exists, its own MetaInstallerComponent is asked first, and a
                // hit returns at once.
                InstallationManager manager = InstallationEnvironment.Manager;
                if (manager != null)
                {
                    if (manager.GetComponent<MetaInstallerComponent>().AVersionIsInstalled)
                    {
                        return true;
                    }
                }
                else
                {
                    // If there's no manager, it must make a fake to make this test; again, not common
                    manager = new InstallationManager(ProductName.Server);
                }

                // Every edition is queried in turn; an edition whose GetComponent returns null
                // counts as not installed.
                ServerMetaInstallerComponent server = manager.GetComponent<ServerMetaInstallerComponent>();
                VdaMetaInstallerComponent vda = manager.GetComponent<VdaMetaInstallerComponent>();
                PrintServerMetaInstallerComponent printserver =
                    manager.GetComponent<PrintServerMetaInstallerComponent>();
                UserCredentialMetaInstallerComponent usercred =
                    manager.GetComponent<UserCredentialMetaInstallerComponent>();
                RemotePCMetaInstallerComponent remotepc = manager.GetComponent<RemotePCMetaInstallerComponent>();
                SRMetaInstallerComponent sr = manager.GetComponent<SRMetaInstallerComponent>();
                ConnectorMetaInstallerComponent connector = manager.GetComponent<ConnectorMetaInstallerComponent>();

                // Null-conditional compares make an edition that GetComponent did not return count
                // as false rather than throw.
                return server?.AVersionIsInstalled == true ||
                       vda?.AVersionIsInstalled == true ||
                       printserver?.AVersionIsInstalled == true ||
                       usercred?.AVersionIsInstalled == true ||
                       remotepc?.AVersionIsInstalled == true ||
                       sr?.AVersionIsInstalled == true ||
                       connector?.AVersionIsInstalled == true;
            }
            catch (Exception e)
            {
                // Any failure in the lookup, including building the temporary manager, is logged
                // and reported as not installed.
                Log.TraceErr("Error detecting Any Version of metainstaller: {0}", e);
                return false;
            }
        }

        public void Install(InstallationContext context)
        {
            // The copy target is a per-product subfolder of the chosen install directory. Example:
            // an install directory D plus the product's metainstaller folder name F gives D\F.
            installPath = Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory,
                Manager.ProductName.MetaInstallerInstallationDirectory);

            CopyMetaInstallerToObrotroFolder();

            // The version and directory are written before the ARP entry. If CreateArpEntry
            // throws, the product key still records the install, so Remove can clean it up later.
            InstalledProductVersion = ThisProductVersion;
            InstalledDirectory = InstallationEnvironment.UserPrefs.InstallDirectory;

            //Add a registry subkey to indicate that this component needs to be configured.
            using (RegistryKey subkey = Registry.LocalMachine.CreateSubKey(productRegistryKeyPath + @"\NeedsConfiguring"))
            {
            }

            CreateArpEntry();
        }

        public virtual void Reconfigure(InstallationContext context)
        {
            // Configure does nothing here, so reconfiguring has no effect unless a subclass
            // overrides this method.
            Configure(context);
        }

        public void Remove(InstallationContext context)
        {
            // AVersionIsInstalled reads the product key, so a machine without that key returns
            // here without touching any folders or keys.
            if (!AVersionIsInstalled) // Nothing to do
                return;

            // Remove version repository
            try // Ignore any exceptions from version repository
            {
                // Only runs when this product's repository name matches the Vda edition name; the
                // other editions skip the repository step.
                if (ProductName.Vda.ToString() == Manager.ProductName.MetaInstallerVersionRepositoryName)
                {
                    VersionRepositoryManage.RemoveProductVersionEntry(Manager.ProductName.MetaInstallerVersionRepositoryName);
                    Log.TraceMsg("Remove Product Version Entry (Version Repository) and Destroy Version Repository");
                    VersionRepositoryManage.DestroyVersionRepository(false);
                }
            }
            catch(Exception e)
            {
                Log.TraceErr("Error {0} while removing the version repository for the VDA component", e.Message);
            }

            // Read before the product key is deleted further down, because InstallDir is stored
            // under that key and would read as null afterwards.
            string installationPath = InstalledDirectory;
            string pathToBeRemoved = null;

            // The metainstaller directory is removed together with its parent directory
            // when it is the only directory left there.
            string metaInstallerPath = Path.Combine(installationPath, Manager.ProductName.MetaInstallerInstallationDirectory);
            bool foundMetaInstallerDirectory = Directory.Exists(metaInstallerPath);
            if (Directory.Exists(installationPath))
            {
                if (foundMetaInstallerDirectory)
                {
                    // GetDirectories counts only subfolders. If the metainstaller folder is the
                    // sole subfolder, the whole install directory goes; otherwise only the
                    // metainstaller folder is removed and sibling products stay.
                    if (Directory.GetDirectories(installationPath).GetLength(0) == 1)
                        pathToBeRemoved = installationPath;
                    else
                        pathToBeRemoved = metaInstallerPath;
                }
                if (!string.IsNullOrEmpty(pathToBeRemoved))
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(pathToBeRemoved);
            }

            // Remove in reverse order of creation
            try
            {
                if (RegistryUtilities.CheckRegKeyExists(ProductRegistryKeyPath))
                {
                    Log.TraceMsg("Removing Product Registry key: '{0}'", ProductRegistryKeyPath);
                    // Deletion errors on both keys are rethrown after logging, so the failure
                    // reaches the caller and the ARP entry is left in place for another attempt.
                    Registry.LocalMachine.DeleteSubKeyTree(ProductRegistryKeyPath);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to remove RalveVan setup registry keys. {0}", ex.Message);
                throw;
            }

            try
            {
                if (RegistryUtilities.CheckRegKeyExists(ArpRegistryKeyPath))
                {
                    Log.TraceMsg("Removing ARP Registry key: '{0}'", ArpRegistryKeyPath);
                    Registry.LocalMachine.DeleteSubKeyTree(ArpRegistryKeyPath);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Unable to remove RalveVan ARP entry. {0}", ex.Message);
                throw;
            }

            // Clears the application type once both keys are gone, so later code does not treat
            // this run as an install of any particular edition.
            MetaInstallerApplication.ApplicationType = MetaInstallerApplication.MetainstallerApplicationType.Unknown;
        }

        public InstallState InstallationStatus(bool takeDependenciesIntoAccount)
        {
            throw new NotImplementedException();
        }

        public void PrepareUpgrade()
        {
        }

        public bool CanInstallOnThisMachine()
        {
            // The only install condition checked here is whether the OS is supported.
            return InstallationEnvironment.IsSupportedOS;
        }

        public bool IsReconfigurable()
        {
            return false;
        }

        public void ChangeDefaultPath(string alternatePath)
        {
            throw new NotImplementedException();
        }

        public virtual IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // Null means there are no modules to check for being in use before removal.
            return null;
        }

        public virtual string FailureReason(int errorCode)
        {
            return null;
        }

        public void Dispose()
        {
            // Standard dispose pattern. Suppressing finalization is harmless here because the
            // class declares no finalizer.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Initialize(InstallationManager manager)
        {
        }

        public void Configure(InstallationContext context)
        {
        }

        public void Clean(InstallationContext context)
        {
        }

        public IList<IInstallableComponent> Dependencies
        {
            get { 
                // Each call returns a new empty list, so whatever a caller adds to it never
                // changes the component.
                return new List<IInstallableComponent>();
            }
        }

        public IList<Type> RequiredGroups
        {
            get 
            {
                return new List<Type>();
            }
        }

        public IList<IInstallableComponent> AllDependencies
        {
            get 
            { 
                return new List<IInstallableComponent>();
            }
        }

        public virtual ProductVersion ThisProductVersion
        {
            // Subclasses may override this. It is the reference point for AlreadyInstalled,
            // UpgradeIsAvailable and the downgrade check in InstalledProductVersion.
            get { return ProductVersion.CurrentVersion; }
        }

        /// <summary>
        /// Gets a reference to the installation manager
        /// </summary>
        protected InstallationManager Manager { get; set; }

        /// <summary>
        /// Full HKLM path of the Add/Remove Programs entry. CreateArpEntry writes it, Remove
        /// deletes it, and GetMediaVersion reads its version values in UI mode.
        /// </summary>
        protected string ArpRegistryKeyPath { get; set; }

        public string InstalledDirectory
        {
            get
            {
                try
                {
                    string installDir = null;
                    // Opened read-only. A missing key leaves installDir null, which the caller
                    // receives as is.
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(this.productRegistryKeyPath, false))
                    {
                        if (regKey != null)
                            installDir = (string)regKey.GetValue(installDirectoryValueName, null);
                    }

                    return installDir;
                }
                catch (ArgumentException)
                {
                    Log.TraceErr("Cannot find existing installation directory for RalveVan setup.");
                    return null;
                }
                catch (InvalidCastException)
                {
                    Log.TraceErr("Invalid installation directory for RalveVan has been found, ignoring.");
                    return null;
                }
            }

            private set
            {
                try
                {
                    // CreateSubKey opens the key or creates it, so this setter also works on a
                    // first install. Errors are rethrown so Install stops.
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(this.productRegistryKeyPath))
                    {
                        regKey.SetValue(installDirectoryValueName, value,
                            RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    Log.TraceErr("Error setting registry key for installation directory. " + ex.Message);
                    throw;
                }
            }
        }
        

        public ProductVersion InstalledProductVersion
        {
            get
            {
                try
                {
                    ProductVersion installedVersion = ProductVersion.None;
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(productRegistryKeyPath, false))
                    {
                        if (regKey != null)
                        {
                            // Missing values default to 0. A value stored as a non-integer kind
                            // fails the cast and the getter returns ProductVersion.None.
                            int major = (int)regKey.GetValue(_productInstalledValueName, 0);
                            int minor = (int)regKey.GetValue(_updateInstalledValueName, 0);
                            ProductVersion versionFromRegistry = new ProductVersion(major, minor);
                            // Example: registry 8.0 against this build's 7.2 reports UnknownNewer,
                            // not 8.0. A version from a later build is never treated as a real
                            // version number.
                            if (versionFromRegistry > ThisProductVersion) // We are downgrading; product version installed is higher than what we have
                            {
                                installedVersion = ProductVersion.UnknownNewer;
                            }
                            else
                            {
                                installedVersion = versionFromRegistry;
                            }
                        }
                    }

                    return installedVersion;
                }
                catch (ArgumentException)
                {
                    Log.TraceErr("Cannot find an existing version of RalveVan installed.");
                    return ProductVersion.None;
                }
                catch (InvalidCastException)
                {
                    Log.TraceErr("An unknown RalveVan product version has been found, ignoring.");
                    return ProductVersion.None;
                }
            }

            private set
            {
                using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(productRegistryKeyPath))
                {
                    // Store the version using the Version class structure instead of our version class.
                    regKey.SetValue(_productInstalledValueName, value.Version.Major,
                        RegistryValueKind.DWord);
                    regKey.SetValue(_updateInstalledValueName, value.Version.Minor,
                        RegistryValueKind.DWord);
                }
            }
        }

        #region INSTALL_HELPER_FUNCTIONS

        private const string publisher = "Obrotro Systems, Inc.";
        private const string publisherUrl = "http://www.publisher.example";
        private const string supportUrl = "http://support.publisher.example";

        private const string _productInstalledValueName = "ProductInstalled";
        private const string _updateInstalledValueName = "UpdateInstalled";

        private const string installDirectoryValueName = "InstallDir";

        private void CopyMetaInstallerToObrotroFolder()
        {
            CoreUtilities.CopyMetaInstallerToFolder(installPath);
        }

        private static Version ReadProductVersionTxt()
        {
            // ProductVersion.txt is looked up in the parent directory of CDRoot, and only its
            // first line is used.
            string installDir = Path.GetDirectoryName(InstallationEnvironment.CDRoot);
            string productVersionFile = installDir + @"\ProductVersion.txt";

            using (StreamReader reader = new StreamReader(productVersionFile))
            {
                string versionString = reader.ReadLine();

                // A missing file, an empty first line or badly formed text throws here. The only
                // caller, GetMediaVersion, catches it and falls back to the assembly version.
                return new Version(versionString);
            }
        }

        public static Version GetMediaVersion(bool forArpEntry)
        {
            Version version;
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                // Silent Mode.
                try
                {
                    // Always use the ARP entry version during install.
                    if (forArpEntry)
                    {
                        version = ReadProductVersionTxt();
                    }
                    else
                    {
                        // In quiet mode, a request that is not for the ARP entry uses the running
                        // executable's assembly version.
                        version = Assembly.GetEntryAssembly().GetName().Version;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr(
                        "Unable to read RalveVan version details from file ProductVersion.txt {0}",
                        e.Message);
                    Log.TraceErr(
                        "Unable to retrieve RalveVan version number from ProductVersion.txt. Returning assembly version instead!");
                    version = Assembly.GetEntryAssembly().GetName().Version;
                }
            }
            else
            {
                // UI Installer mode.

                try
                {
                    // In UI mode, the version comes from the ARP entry this class wrote earlier.
                    // If the key is missing, OpenSubKey yields null and the GetValue call throws,
                    // which the catch below turns into the assembly version.
                    MetaInstallerComponent comp = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();

                    using (RegistryKey metaInstallerARPRegistryKey =
                        Registry.LocalMachine.OpenSubKey(comp.ArpRegistryKeyPath, RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        // Only the two ARP DWORDs are known here, so build and revision are padded
                        // with zero. Example: VersionMajor 7 and VersionMinor 2 give 7.2.0.0.
                        version =
                            new Version(Convert.ToString(metaInstallerARPRegistryKey.GetValue("VersionMajor"), CultureInfo.InvariantCulture) + "." +
                                        Convert.ToString(metaInstallerARPRegistryKey.GetValue("VersionMinor"), CultureInfo.InvariantCulture) + ".0.0");
                    }
                }
                catch (Exception)
                {
                    Log.TraceMsg(
                        "Unable to retrieve RalveVan version number from registry. Returning assmbly version instead!");
                    version = Assembly.GetEntryAssembly().GetName().Version;
                }
            }

            return version;
        }

        private void CreateArpEntry()
        {
            // The entry points at the copy made by Install, so only the running executable's file
            // name is kept and it is joined to installPath.
            string exeName = Path.GetFileName(
                    Process.GetCurrentProcess().MainModule.FileName);

            string uninstallStringOnly = Path.Combine(installPath, exeName);
            // The path is quoted so that spaces in the install directory survive. Example: install
            // path P and exe name E give "P\E" /removeall.
            string uninstallString = "\"" + uninstallStringOnly + "\"" + " /removeall";
            string modifyString = "\"" + uninstallStringOnly + "\"";

            if (InstallationEnvironment.UserPrefs.IsServerVdi)
            {
                // The server VDI switch is added to both commands so that a later uninstall or
                // modify runs in the same mode.
                uninstallString += " /serverVDI";
                modifyString += " /serverVDI";
            }

            using (RegistryKey metaInstallerARPRegistryKey = Registry.LocalMachine.CreateSubKey(ArpRegistryKeyPath))
            {
                metaInstallerARPRegistryKey.SetValue("DisplayIcon", uninstallStringOnly, RegistryValueKind.String);
                // DisplayIcon reuses the unquoted executable path, so the icon is taken from the
                // installer itself.
                metaInstallerARPRegistryKey.SetValue("DisplayName", Manager.ProductName.MetaInstallerArpName, RegistryValueKind.String);

                try
                {
                    Version version = GetMediaVersion(true);
                    string major = version.Major.ToString(CultureInfo.CurrentCulture);
                    string minor = version.Minor.ToString(CultureInfo.CurrentCulture);
                    string build = version.Build.ToString(CultureInfo.CurrentCulture);
                    string revision = version.Revision.ToString(CultureInfo.CurrentCulture);
                    // DisplayVersion shows all four parts, while VersionMajor and VersionMinor
                    // store only the first two as DWORDs. Those two are what GetMediaVersion reads
                    // back in UI mode.
                    metaInstallerARPRegistryKey.SetValue("DisplayVersion", major + "." + minor + "." + build + "." + revision, RegistryValueKind.String);
                    metaInstallerARPRegistryKey.SetValue("VersionMajor", Convert.ToInt32(major), RegistryValueKind.DWord);
                    metaInstallerARPRegistryKey.SetValue("VersionMinor", Convert.ToInt32(minor), RegistryValueKind.DWord);
                    metaInstallerARPRegistryKey.SetValue("HelpLink", supportUrl, RegistryValueKind.String);

                    if (this.ArpNoModify)
                    {
                        metaInstallerARPRegistryKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        metaInstallerARPRegistryKey.SetValue("ModifyPath", modifyString, RegistryValueKind.String);
                        metaInstallerARPRegistryKey.SetValue("NoModify", 0, RegistryValueKind.DWord);
                    }

                    metaInstallerARPRegistryKey.SetValue("NoRemove", 0, RegistryValueKind.DWord);
                    // NoRepair is always set, and NoRemove is always cleared, so removal is
                    // offered and repair is not.
                    metaInstallerARPRegistryKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    metaInstallerARPRegistryKey.SetValue("Publisher", publisher, RegistryValueKind.String);
                    metaInstallerARPRegistryKey.SetValue("UninstallString", uninstallString, RegistryValueKind.String);
                    metaInstallerARPRegistryKey.SetValue("URLInfoAbout", publisherUrl, RegistryValueKind.String);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Unable to read product version details from file ProductVersion.txt {0}",
                        e.Message);

                    // The values written before the failure stay in the key. Rethrowing makes
                    // Install fail instead of leaving a half-written entry unnoticed.
                    throw;
                }
            }
        }

        private void RemoveProductRegistryKeys(ProductName productName)
        {
            // Deletes the key only when it exists but no longer yields a version. A key that still
            // records an installed product is kept.
            if (!AVersionIsInstalled && RegistryUtilities.CheckRegKeyExists(ProductRegistryKeyPath))
            {
                try
                {
                    Log.TraceMsg("Removing registry keys for product: '{0}', Product Keys: '{1}'", productName.ToString(), ProductRegistryKeyPath);
                    Registry.LocalMachine.DeleteSubKeyTree(ProductRegistryKeyPath);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to delete Registry keys for {0}. Registry Key: '{1}'", productName.ToString(), ProductRegistryKeyPath);
                    // Failures are logged and swallowed, so one edition's leftover key cannot stop
                    // the others from being cleaned.
                    Log.TraceException(e);
                }
            }
        }

        public static void RemoveProductRegistryKeysOfUninstalledProducts()
        {
            // Runs only during removal or uninstall; any other mode returns without touching the
            // registry.
            if (InstallationEnvironment.InstallationMode == InstallMode.Remove ||
                InstallationEnvironment.InstallationMode == InstallMode.Uninstall)
            {
                // Remove product specific keys if the product is not available anymore. Also, do this
                // for Low level products only if the products in a higher level are not there because
                // the keys from these low level products are still needed for the removal to happen.

                InstallationEnvironment.Manager?.GetComponent<ServerMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Server);
                // The null-conditional chain skips an edition when there is no manager or the
                // manager has no such component.
                InstallationEnvironment.Manager?.GetComponent<VdaMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Vda);
                InstallationEnvironment.Manager?.GetComponent<UserCredentialMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.UserCredential);
                InstallationEnvironment.Manager?.GetComponent<RemotePCMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.RemotePC);
                InstallationEnvironment.Manager?.GetComponent<PrintServerMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.PrintServer);
                InstallationEnvironment.Manager?.GetComponent<SRMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.SR);
                InstallationEnvironment.Manager?.GetComponent<ConnectorMetaInstallerComponent>()?.RemoveProductRegistryKeys(ProductName.Connector);
                // The shared ProductType value is cleared only once no edition reports an
                // installed version, because the editions still installed depend on it.
                if (!IsAnyVersionOfMetainstallerInstalled())
                {
                    try
                    {
                        using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\", true))
                        {
                            var keys = regKey.GetValueNames();
                            if (keys != null)
                            {
                                // The name is matched case-insensitively before deleting, because
                                // DeleteValue with a single argument throws when the value is
                                // absent.
                                if (keys.Any((x) => string.Equals(x, "ProductType", StringComparison.OrdinalIgnoreCase)))
                                {
                                    Log.TraceMsg("Removing ProductType value from 'SOFTWARE\\Obrotro\\'");
                                    regKey.DeleteValue("ProductType");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure here, including a missing shared key, is logged without
                        // being rethrown, so the removal flow goes on.
                        Log.TraceErr("Failed to delete Product type from registry.");
                        Log.TraceException(e);
                    }
                }
            }
        }

        #endregion
    }
}
