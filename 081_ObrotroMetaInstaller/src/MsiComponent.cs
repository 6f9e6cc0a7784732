namespace Obrotro.MetaInstaller
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Security;
    using Obrotro.Diagnostics;
    using Obrotro.MetaInstaller.Analytics;
    using Obrotro.MetaInstaller.Exceptions;
    using Microsoft.Win32;

    /// <summary>
    /// An InstallableComponent that can be installed by running an MSI file
    /// </summary>
    /// <remarks> This is an abstract base class that is derived by classes like MsiComponentStandard,
    /// MsiComponentDotNet35 etc
    /// </remarks>
    public abstract class MsiComponent : InstallableComponent
    {
        /// <summary>
        /// If we are going to upgrade, this will be true
        /// </summary>
        private bool performingUpgrade;

        /// <summary>
        /// Memoize the version repository initialization flag
        /// </summary>
        private static bool? _versionRepositoryAlreadyInitialized;

        /// <summary>
        /// Store off the current version in the package
        /// </summary>
        private MsiVersion currentVersion;

        /// <summary>
        /// Memoize call to see if the component is alreadyinstalled
        /// </summary>
        private bool? alreadyInstalled;

        /// <summary>
        /// Memoize call to see if a version of the component is existing
        /// </summary>
        private bool? aVersionIsInstalled;

        /// <summary>
        /// Initializes a new instance of the MsiComponent class
        /// </summary>
        /// <param name="manager"> The InstallationManager that has set up this component for installation </param>
        protected MsiComponent(InstallationManager manager)
          : base(manager)
        {
            // Empty rather than null so MsiPath uses the media root until ChangeDefaultPath
            // supplies a directory.
            this.AlternatePath = string.Empty;
        }

        /// <summary>
        /// Gets a value indicating whether the component performing upgrade.
        /// </summary>
        /// <value><c>true</c> if [performing upgrade]; otherwise, <c>false</c> .</value>
        protected bool PerformingUpgrade
        {
            get
            {
                // Only Install sets this. It reads false before the first Install call and
                // afterwards keeps the last Install's decision, which Configure and
                // CalculateConfigCommandLineParams rely on.
                return this.performingUpgrade;
            }
        }

        /// <summary>
        /// Gets the upgrade code that the MSI reports or configures
        /// </summary>
        public string UpgradeCode
        {
            get
            {
                // Follows MsiTarget, so a 32-bit package chosen on a 64-bit machine reports the
                // 32-bit upgrade code. With no package for this machine the code is empty.
                switch (this.MsiTarget)
                {
                    case MsiTargetType.Msi32Bit:
                        return this.UpgradeCode32;
                    case MsiTargetType.Msi64Bit:
                        return this.UpgradeCode64;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the upgrade code for the 32 bit MSI
        /// </summary>
        protected abstract string UpgradeCode32 { get; }

        /// <summary>
        /// Gets the upgrade code for the 64 bit MSI
        /// </summary>
        protected abstract string UpgradeCode64 { get; }

        /// <summary>
        /// Gets the path to the 32-bit MSI
        /// </summary>
        protected abstract string MsiPath32 { get; }

        /// <summary>
        /// Gets the path to the 64-bit MSI
        /// </summary>
        protected abstract string MsiPath64 { get; }

        /// <summary>
        /// Gets a value indicating whether to specify the target for this MSI
        /// </summary>
        protected virtual MsiTargetType MsiTarget
        {
            get
            {
                // A 64-bit machine prefers the 64-bit package and falls back to the 32-bit one. A
                // 32-bit machine never uses the 64-bit package. A null or empty path counts as no
                // package, which gives NoMsi.
                MsiTargetType target;
                bool hasMsi32Path = !string.IsNullOrEmpty(this.MsiPath32);
                bool hasMsi64Path = !string.IsNullOrEmpty(this.MsiPath64);

                if (InstallationEnvironment.IsX64())
                {
                    target = hasMsi64Path ? MsiTargetType.Msi64Bit : (hasMsi32Path ? MsiTargetType.Msi32Bit : MsiTargetType.MsiNotSupported);
                }
                else
                {
                    target = hasMsi32Path == true ? MsiTargetType.Msi32Bit : MsiTargetType.MsiNotSupported;
                }

                return target;
            }
        }

        private string GetInstallDirectoryBasedOnMsiTarget()
        {
            // A 32-bit package on a 64-bit machine goes to the x86 install directory. Every other
            // combination uses the regular one.
            if (InstallationEnvironment.IsX64() && this.MsiTarget == MsiTargetType.Msi32Bit)
            {
                return InstallationEnvironment.UserPrefs.InstallDirectoryX86;
            }

            return InstallationEnvironment.UserPrefs.InstallDirectory;
        }

        /// <summary>
        /// Gets the full path to the MSI
        /// </summary>
        protected virtual string MsiPath
        {
            get
            {
                // Recomputed and logged on every access. Returns an empty string when MsiTarget is
                // NoMsi.
                string msiPathSuffix = string.Empty;
                string msiFullPath = string.Empty;

                switch (this.MsiTarget)
                {
                    case MsiTargetType.Msi32Bit:
                        msiPathSuffix = this.MsiPath32;
                        break;
                    case MsiTargetType.Msi64Bit:
                        msiPathSuffix = this.MsiPath64;
                        break;
                }

                if (!string.IsNullOrEmpty(msiPathSuffix))
                {
                    if (!string.IsNullOrEmpty(this.AlternatePath))
                    {
                        // Only the file name is kept, so any subdirectory in the per-architecture
                        // path is dropped: "Sub\a.msi" with alternate path "D:\Alt" gives
                        // "D:\Alt\a.msi".
                        msiFullPath = Path.Combine(this.AlternatePath, Path.GetFileName(msiPathSuffix));
                    }
                    else
                    {
                        string cdroot = InstallationEnvironment.CDRoot;
                        // Example: root "E:\Media\x64" becomes "E:\Media\", which Path.Combine
                        // then joins with the relative package path.
                        if (this.MsiTarget == MsiTargetType.Msi32Bit && cdroot.EndsWith(@"\x64", StringComparison.OrdinalIgnoreCase))
                        {
                            // If this is a x32 msi on an x64 machine then it is taken from x32 directory if available.
                            cdroot = cdroot.Replace(@"\x64", "\\");
                        }

                        msiFullPath = Path.Combine(cdroot, msiPathSuffix);
                    }

                    Log.TraceMsg("Component: {0}, MSI full path: {1}", this.Name, msiFullPath);
                }

                return msiFullPath;
            }
        }

        /// <summary>
        /// Gets the alternate directory from which the MSI is taken
        /// </summary>
        protected string AlternatePath { get; private set; }

        /// <summary>
        /// Gets a value indicating whether we should override the install directory, which is the base directory
        /// INSTALLDIR, For legacy reasons, some components must pass the location in the INSTALLLOCATION property instead
        /// of to INSTALLDIR property.
        /// </summary>
        protected virtual bool UseInstallDir
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether is special install directory used.
        /// </summary>
        /// <value>The special install directory override.</value>
        protected virtual string SpecialInstallDirectoryOverride
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether we should always hide the component in the add/remove programs
        /// application. By default, we'll pass the parameter ARPSYSTEMCOMPONENT=1, which tells the MSI to hide itself
        /// from the ARP program control panel. Some components should be visible in the control panel, and should
        /// therefore return False for this propert.
        /// </summary>
        protected virtual bool HideFromArp
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the configuration tool should still be run when the component is
        /// being upgraded.
        /// </summary>
        protected virtual bool CallPipcDuringUpgrade
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the latest version found in the appropriate MSI
        /// </summary>
        private MsiVersion CurrentVersion
        {
            get
            {
                // Cache this, so we know what package the version came from
                if (this.currentVersion == null)
                {
                    // Filled from whatever MsiPath is at first access, so a later
                    // ChangeDefaultPath does not change the cached version.
                    this.currentVersion = Msi.GetPackageVersion(this.MsiPath);
                }

                return this.currentVersion;
            }
        }

        /// <summary>
        /// Gets the upgrade codes of other products that should be removed during the install.
        /// </summary>
        protected virtual Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Collection<string>();
            }
        }

        private void RemoveOldProducts(InstallationContext context)
        {
            // The default list is empty, so nothing is removed unless a derived class supplies
            // upgrade codes.
            foreach (string upgradeCode in this.RemoveDuringInstallUpgradeCodes)
            {
                // Only the first related product (index 0) is probed. One hit is enough to hand
                // the whole upgrade code to RemoveProductsWithUpgradeCode.
                uint index = 0;
                if (Msi.EnumRelatedProducts(upgradeCode, index) != null)
                {
                    Log.TraceMsg("Removing product with upgrade code {0}", upgradeCode);
                    Msi.RemoveProductsWithUpgradeCode(context, upgradeCode, this.MsiPath);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether already Installed, This property returns true if the same MSI is already installed
        /// on this machine (we need to seperately check for same versions)
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                /*
                 * - If we're actually installing, does the MSI corresponds to me?
                 *   - If so, then are the product codes the same?
                 * - else we're in maintenance mode
                 *   - Does the product code already exist?
                 */
                if (!this.alreadyInstalled.HasValue)
                {
                    // Counts as installed only when an installed version lies in [package version,
                    // Max], that is, the same or a newer version is present. Remove and Uninstall
                    // modes never consult the package file.
                    if (File.Exists(this.MsiPath)
                        && InstallationEnvironment.InstallationMode != InstallMode.Remove
                        && InstallationEnvironment.InstallationMode != InstallMode.Uninstall)
                    {
                        this.alreadyInstalled = Msi.IsUpgradeCodeInstalled(this.UpgradeCode, this.CurrentVersion, MsiVersion.Max);
                    }
                    else
                    {
                        // In ISOequivalent DVDs, SPLASH resides in ISOROOT so Dotnet installer cannot find the msi file.
                        if (InstallationEnvironment.Upgrading && InstallationEnvironment.MediaType == MediaType.Upgrade)
                        {
                            this.alreadyInstalled = this.AVersionIsInstalled;
                        }
                        else
                        {
                            Log.TraceErr(Properties.Resources.MissingMSIFile, this.MsiPath);
                            return false;
                        }
                    }
                }

                return this.alreadyInstalled.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether A Version Of This MSI is already installed, this property returns true
        /// if a version of this MSI is already installed. We'll use this value to determine if the install is actually
        /// an upgrade
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                if (!this.aVersionIsInstalled.HasValue)
                {
                    // Any version from Min to Max counts. Together with AlreadyInstalled this
                    // separates a fresh install, a reinstall of the same or newer version, and an
                    // upgrade from an older version.
                    this.aVersionIsInstalled = Msi.IsUpgradeCodeInstalled(this.UpgradeCode, MsiVersion.Min, MsiVersion.Max);
                }

                return this.aVersionIsInstalled.Value;
            }
        }

        /// <summary>
        /// Override this method to specify where the programs config tool is to be found
        /// </summary>
        /// <returns> The registry configuration path </returns>
        public virtual string RegistryConfigurationPath()
        {
            return null;
        }

        /// <summary>
        /// Override this method to specify command line parameters
        /// </summary>
        /// <param name="msiParams"> The command line arguument to the MSI that we build up. We pass this into derived classes
        /// so that they can add more parameters </param>
        protected virtual void CalculateMsiParameters(MsiParameters msiParams)
        {
        }

        /// <summary>
        /// Install the MSI. This method will first calculate the correct parameters to pass to the MSI installer, then
        /// install the desired component
        /// </summary>
        /// <param name="context"> The InstallationContext that we can use for logging, Rebooting, etc </param>
        /// <exception cref="MetaInstallerException">This is thrown if we can not find the MSI file since we check
        /// before we install</exception>
        public override void Install(InstallationContext context)
        {
            PkgEvent parentEvt = context.AnalyticsEvent;
            // hInstall is only the enumeration index passed to EnumRelatedProducts, and it is
            // reset to 0 before each use.
            uint hInstall = 0;
            string componentProductName = null;

            // Create an analytics event for this component's installation, or use the parent event.
            if (parentEvt == null)
            {
                parentEvt = Session.Controller.NewPkgEvent("MSIcom", "instal", this.MsiPath);
            }
            else
            {
                /* Prepare for any downstream call to Install/Configure.
                 * This ensures that only one event will be created during
                 * this component's work. */
                context.AnalyticsEvent = null;
            }

            // Fail if there is no MSI available for this machine
            if (string.IsNullOrEmpty(this.MsiPath))
            {
                // The analytics event is closed before throwing so it is not left open. The path
                // in the exception is chosen by OS bitness, not by MsiTarget.
                string osVersion      = InstallationEnvironment.OSVersion.ToString();
                string architectureVersion    = InstallationEnvironment.IsX64() ? "64-bit" : "32-bit";
                string errorMessage   = string.Format(
                                        CultureInfo.CurrentCulture,
                                        "MSI for the component - '{0}' is not avaiable for this machine. Operating System: {1}, CPU Architecture: {2} ",
                                        this.Name,
                                        osVersion,architectureVersion);
                Session.Controller.ClosePkgEvent(parentEvt, 1619, "missing msi");
                throw new MetaInstallerException(errorMessage, "MSIComponent", InstallationEnvironment.IsX64() ? this.MsiPath64 : this.MsiPath32, 1619, string.Empty);
            }

            // If another version of this MSI is installed, but not this one, perform an upgrade
            if (this.AVersionIsInstalled && !this.AlreadyInstalled)
            {
                // An upgrade means some version exists but not the same or a newer one. Both
                // caches still reflect the machine state before this install.
                this.performingUpgrade = true;
            }
            else
            {
                this.performingUpgrade = false;
            }

            // Mirrored so CalculateConfigCommandLineParams sees the same decision.
            this.NeedsUpgrading = this.PerformingUpgrade;
            // Products listed by RemoveDuringInstallUpgradeCodes are removed before this package
            // installs.
            this.RemoveOldProducts(context);

            // Support retrieval of the older component product name for processing the version repository.
            if (performingUpgrade == true)
            {
                hInstall = 0;
                // Read before InstallProduct so the name belongs to the product being replaced.
                // The name is used later to drop its version repository entry.
                componentProductName = Msi.GetProductInfo(Msi.EnumRelatedProducts(this.UpgradeCode, hInstall), "ProductName");
            }

            MsiParameters msiParams = new MsiParameters();

            string installDirectory = GetInstallDirectoryBasedOnMsiTarget();

            // The override wins over the machine-derived directory, and UseInstallDir picks which
            // property receives it. When both are empty, no location property is passed.
            if (!string.IsNullOrEmpty(this.SpecialInstallDirectoryOverride))
            {
                msiParams.Append(this.UseInstallDir ? "INSTALLDIR" : "INSTALLLOCATION", this.SpecialInstallDirectoryOverride);
            }
            else if (!string.IsNullOrEmpty(installDirectory))
            {
                msiParams.Append(this.UseInstallDir ? "INSTALLDIR" : "INSTALLLOCATION", installDirectory);
            }

            if (this.HideFromArp)
            {
                msiParams.Append("ARPSYSTEMCOMPONENT", "1");
            }

            // These fixed properties are appended for every package, and derived classes add
            // theirs afterwards. Append does not deduplicate, so a property repeated by a derived
            // class appears twice.
            msiParams.Append("MSIFASTINSTALL", "1");
            msiParams.Append("MSIRMSHUTDOWN", "2");
            msiParams.Append("METAINSTALLER", "1");

            // Allow derived classes to add more parameters
            this.CalculateMsiParameters(msiParams);

            // We clear both AVersionIsInstall and AlreadyInstalled because installing the component might change the
            // results of these calls, so we need to invalidate their caches
            this.aVersionIsInstalled = null;
            this.alreadyInstalled = null;

            try
            {
                Msi.InstallProduct(context, this.MsiPath, msiParams.ToString());
                // Records context.LastError, so an install that returns without throwing still
                // reports its result code.
                Session.Controller.ClosePkgEvent(parentEvt, context.LastError);
            }
            catch (ComponentInstallException e)
            {
                // e is reassigned to the analysed-log exception, whose reason goes to analytics.
                // throw; still rethrows the original exception, which carries the generic reason
                // set here.
                e.ComponentFailureReason = this.FailureReason(e.ErrorCode);
                e = CoreUtilities.AnalyzeMsiLog(e.ComponentLog);
                Session.Controller.ClosePkgEvent(parentEvt, context.LastError, e.ComponentFailureReason);
                throw;
            }

            // Reached only when the package installed without throwing.
            base.Install(context);

            // Use the current product installation to populate the version repository for this product
            // and stores it in the registry if not already done
            try
            {
                // Static, so the repository is initialised at most once per process across all
                // components. InitializeVersionRepository sets the flag first, so a failure inside
                // it is not retried.
                if (_versionRepositoryAlreadyInitialized == null)
                {
                    this.InitializeVersionRepository();
                }

                // Version repository bookkeeping applies only to the Vda product. Other products
                // skip it entirely.
                if (ProductName.Vda.ToString() == this.Manager.ProductName.MetaInstallerVersionRepositoryName)
                {
                    hInstall = 0;
                    // Enumerated after the install, so this names the just-installed product.
                    string g_hInstall = Msi.EnumRelatedProducts(this.UpgradeCode, hInstall);
                    string productName = Msi.GetProductInfo(g_hInstall, "ProductName");
                    string installedProductVersion = Msi.GetFullInstalledProductVersion(g_hInstall);
                    string metaInstallerVersionRepository = this.Manager.ProductName.MetaInstallerVersionRepositoryName;

                    // Remove previous entry if this is an upgrade
                    if (this.performingUpgrade == true)
                    {
                        if (componentProductName != null)
                        {
                            Log.TraceMsg("Version Repository Remove Component Version Entry - Component: " + componentProductName);
                            VersionRepositoryManage.RemoveComponentVersionEntry(metaInstallerVersionRepository, componentProductName);
                        }
                        else
                        {
                            Log.TraceErr("MSIComponent::Version repository information for the older installed product was not removed, as the ProductName for the older version could not be retrieved.");
                        }
                    }

                    // Add or update the new version
                    if (installedProductVersion != null)
                    {
                        if (metaInstallerVersionRepository != null)
                        {
                            VersionRepositoryManage.AddUpdateComponentVersionEntry(metaInstallerVersionRepository, productName, installedProductVersion);
                        }

                        // Update the history for the new version
                        if (!this.PerformingUpgrade)
                        {
                            // The history entry records context.InstallFailed, and is written only
                            // when the installed version could be read.
                            if (!context.InstallFailed)
                            {
                                Log.TraceMsg("Add the initial install entry for the version repository...Success");
                                VersionRepositoryManage.UpdateHistoryEntry(metaInstallerVersionRepository, "Initial Install", HistoryEntryResults.SUCCESS);
                            }
                            else
                            {
                                Log.TraceMsg("Add the initial install entry for the version repository...Failed");
                                VersionRepositoryManage.UpdateHistoryEntry(metaInstallerVersionRepository, "Initial Install", HistoryEntryResults.FAILED);
                            }
                        }
                        else
                        {
                            if (!context.InstallFailed)
                            {
                                Log.TraceMsg("Add the Upgrade entry for the version repository...Success");
                                VersionRepositoryManage.UpdateHistoryEntry(metaInstallerVersionRepository, "Upgrade", HistoryEntryResults.SUCCESS);
                            }
                            else
                            {
                                Log.TraceMsg("Add the Upgrade entry for the version repository...Failed");
                                VersionRepositoryManage.UpdateHistoryEntry(metaInstallerVersionRepository, "Upgrade", HistoryEntryResults.FAILED);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Repository errors are logged and swallowed so they never fail an install that
                // already completed.
                Log.TraceErr("Error {0} while Initializing the Version Repository", e.Message);
            }
        }

        /// <summary>
        /// Return a message describing the error code
        /// </summary>
        /// <param name="errorCode"> The error code returned by the MSI </param>
        /// <returns> A descriptive error message </returns>
        public override string FailureReason(int errorCode)
        {
            return string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentMSIDefaultErrorReason, this.Name, errorCode);
        }

        private void InitializeVersionRepository()
        {
            // Set before any work so that a throw below still marks initialisation as done.
            _versionRepositoryAlreadyInitialized = true;

            string processName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            Version version = MetaInstallerComponent.GetMediaVersion(false);
            string major = version.Major.ToString(CultureInfo.CurrentCulture);
            string minor = version.Minor.ToString(CultureInfo.CurrentCulture);
            string build = version.Build.ToString(CultureInfo.CurrentCulture);
            string revision = version.Revision.ToString(CultureInfo.CurrentCulture);

            if (ProductName.Vda.ToString() == this.Manager.ProductName.MetaInstallerVersionRepositoryName)
            {
                // Create the version repository
                Log.TraceMsg("Create Version Repository");
                VersionRepositoryManage.CreateVersionRepository();

                // Add the default VDA version and VDA first history entry 
                string productVersionKeyName = this.Manager.ProductName.MetaInstallerVersionRepositoryName;
                DateTime entryTimestamp = DateTime.Now;
                string[] componentList = new string[] { "Installed VDA" };

                if (productVersionKeyName != null)
                {
                    VersionRepositoryManage.AddUpdateProductVersionEntry(productVersionKeyName, major + "." + minor + "." + build + "." + revision);
                    Log.TraceMsg("Add the default version and initial history entry for the version repository");
                    VersionRepositoryManage.InitHistoryEntry(productVersionKeyName, "Initial Install", "Initial VDA Installation", entryTimestamp, componentList, processName);
                }
            }
        }

        /// <summary>
        /// Runs the Unconfigure tool, if one is specified.  The caller is responsible to remove the MSI.
        /// </summary>
        /// <param name="toolKey"> Name or registry key describing the path to the config tool </param>
        protected void Unconfigure(string toolKey)
        {
            // Null means no tool to run. GetConfigToolPath throws instead when a registry path is
            // named but missing.
            string configToolPath = this.GetConfigToolPath(toolKey);

            if (!string.IsNullOrEmpty(configToolPath))
            {
                string strCommandLineParams = "/UNINSTALL";

                var result = CoreUtilities.RunProcessSync(configToolPath, strCommandLineParams);

                // Any nonzero exit code throws, so the caller's MSI removal does not run.
                if (result != 0)
                {
                    throw new MetaInstallerException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Properties.Resources.MsiComponentUninstallToolFail,
                            configToolPath,
                            result),
                        configToolPath,
                        strCommandLineParams,
                        result,
                        "Remove");
                }
            }
        }

        /// <summary>
        /// Removes the MSI associated with this component This method unconfigures the component and removes the MSI.
        /// </summary>
        /// <param name="context">The InstallationContext that we can use for logging, Rebooting, etc</param>
        /// <exception cref="MetaInstallerException">This is thrown if we failed to remove the MSI</exception>
        public override void Remove(InstallationContext context)
        {
            // Unconfigure and then remove
            this.Unconfigure("CONFIGTOOL");
            // Runs only if Unconfigure did not throw, so a failing configuration tool leaves the
            // MSI installed.
            this.RemoveWithoutUnconfigure(context);
        }

        /// <summary>
        /// Removes the MSI associated with this component This method doesn't unconfigure the component (used for
        /// uninstall mode)
        /// </summary>
        /// <param name="context">The InstallationContext that we can use for logging, Rebooting, etc</param>
        /// <exception cref="MetaInstallerException">This is thrown if we can not find the MSI file since we check
        ///before we install</exception>
        protected void RemoveWithoutUnconfigure(InstallationContext context)
        {
            uint hInstall = 0;
            // Read before removal, while the product is still registered under this upgrade code.
            // The name keys the repository entry removed below.
            string componentProductName = Msi.GetProductInfo(Msi.EnumRelatedProducts(this.UpgradeCode, hInstall), "ProductName");

            Log.TraceMsg("Version Repository Processing for Removal - Component: " + componentProductName);

            // We clear both AVersionIsInstall and AlreadyInstalled because removing the component might change the
            // results of these calls, so we need to invalidate their caches
            this.aVersionIsInstalled = null;
            this.alreadyInstalled = null;

            // Actually remove the component
            Msi.RemoveProductsWithUpgradeCode(context, this.UpgradeCode, InstallationEnvironment.IsX64() ? this.MsiPath64 : this.MsiPath32);

            // Remove the component version entry repository
            try
            {
                if (ProductName.Vda.ToString() == this.Manager.ProductName.MetaInstallerVersionRepositoryName)
                {
                    string productVersionKeyName = this.Manager.ProductName.MetaInstallerVersionRepositoryName;

                    if (productVersionKeyName != null)
                    {
                        if (componentProductName != null)
                        {
                            Log.TraceMsg("Version Repository Remove Component Version Entry - Component: " + componentProductName);
                            VersionRepositoryManage.RemoveComponentVersionEntry(productVersionKeyName, componentProductName);
                        }
                        else
                        {
                            Log.TraceErr("MSIComponent::Remove: ProductName is null  ");
                        }
                    }
                    else
                    {
                        Log.TraceErr("MSIComponent::Remove: ProductVersionKeyName is null  ");
                    }
                }
            }
            catch (Exception e)
            {
                // Eat any errors as they should not block uninstalling the VDA
                Log.TraceErr("Error {0} while processing version repository for VDA only", e.Message);
            }
        }

        /// <summary>
        /// Override this in your derived class to pass your own command line arguments to your Configuration tool
        /// </summary>
        /// <returns> The command line parameters to send to the config tool </returns>
        protected virtual string CalculateConfigCommandLineParams()
        {
            // Precedence examples: a fresh install with a firewall change gives
            // "/CONFIGUREFIREWALL" only. Any upgrade gives "/UPGRADE" and drops the firewall
            // switch. A fresh install without it gives "/INSTALL".
            string configCommandLine;

            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                configCommandLine = "/CONFIGUREFIREWALL";
            }
            else
            {
                configCommandLine = string.Empty;
            }

            // If we're performing a regular upgrade, don't configure unless forced to in MyManager
            if (this.PerformingUpgrade || (InstallationEnvironment.Upgrading && this.NeedsUpgrading))
            {
                // Also chosen when the environment is upgrading and NeedsUpgrading is set, even if
                // this Install decided against an upgrade.
                configCommandLine = "/UPGRADE";
            }

            if (!this.PerformingUpgrade && string.IsNullOrEmpty(configCommandLine))
            {
                configCommandLine = "/INSTALL";
            }

            return configCommandLine;
        }

        /// <summary>
        /// Loads the configuration tool path from the registry
        /// </summary>
        /// <param name="toolKey">Name or registry key describing the path to the config tool</param>
        /// <returns>Returns path to the config tool from the registry</returns>
        protected string GetConfigToolPath(string toolKey)
        {
            string configCommandRegistryKey;
            string toolPath = null;
            const string RegistryPrefix = "Software\\Obrotro\\";
            const string RegistryPrefixWOW = "Software\\Wow6432Node\\Obrotro\\";

            // No registry path means the component has no config tool, and null tells callers to
            // skip it.
            if (string.IsNullOrEmpty(this.RegistryConfigurationPath()))
            {
                return null;
            }

            configCommandRegistryKey = RegistryPrefix + this.RegistryConfigurationPath();
            // Tries the native view first, then the Wow6432Node copy on 64-bit machines.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(configCommandRegistryKey);

            // If we're on a 64-bit OS, the configuration firewall path may be in the Wow6432Node
            if (key == null && InstallationEnvironment.IsX64())
            {
                configCommandRegistryKey = RegistryPrefixWOW + this.RegistryConfigurationPath();
                key = Registry.LocalMachine.OpenSubKey(configCommandRegistryKey);
            }

            // A named path found in neither view is an error, unlike having no path at all.
            if (key == null)
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Could not find configuration tool for component {0}", this.Name);
                Log.TraceErr(message);
                throw new MetaInstallerException(message, "MSiComponent", this.RegistryConfigurationPath(), -1, "ConfigToolNotFound");
            }

            // Null when the value is missing or is not a string.
            toolPath = key.GetValue(toolKey) as string;
            key.Close();

            return toolPath;
        }

        /// <summary>
        /// Configures the Component
        /// </summary>
        /// <param name="context">Installation Context variable</param>
        public override void Configure(InstallationContext context)
        {
            this.Configure(context, "CONFIGTOOL");
        }

        /// <summary>
        /// Configures the Component
        /// </summary>
        /// <param name="context">Installation Context variable</param>
        /// <param name="toolKey">Name or registry key describing the path to the config tool</param>
        /// <remarks> This method looks up the registry to find the location of your configuration tool. If found it
        /// will run <see cref="CalculateConfigCommandLineParams"/>to calculate what parameters should be passed to your
        /// installer </remarks>
        public virtual void Configure(InstallationContext context, string toolKey)
        {
            // On an upgrade the tool runs only if CallPipcDuringUpgrade allows it. base.Configure
            // runs exactly once on every path.
            if (!this.performingUpgrade || this.CallPipcDuringUpgrade)
            {
                string configToolPath = this.GetConfigToolPath(toolKey);

                // The key exists but names no tool, so there is nothing to configure.
                if (string.IsNullOrEmpty(configToolPath))
                {
                    base.Configure(context);
                    return;
                }

                // Create an analytics event for running this component's
                // configure tool, or use the parent event.
                PkgEvent parentEvt = context.AnalyticsEvent;
                if (parentEvt == null)
                {
                    parentEvt = Session.Controller.NewPkgEvent("MSICfg", "config", this.GetType().Name);
                }
                else
                {
                    /* Prepare for any downstream call to Install/Configure.
                     * This ensures that only one event will be created during
                     * this component's work. */
                    context.AnalyticsEvent = null;
                }
                // Stays false unless the tool exits with 0.
                parentEvt.Succeeded = false;

                // Method to override
                string strCommandLineParams = this.CalculateConfigCommandLineParams();

                // The exit code is recorded on the event before it is checked.
                int result = parentEvt.ReturnCode = CoreUtilities.RunProcessSync(configToolPath, strCommandLineParams, true, null, ProcessWindowStyle.Normal);

                if (result != 0)
                {
                    string err = string.Format(CultureInfo.CurrentCulture, Properties.Resources.MsiComponentConfigToolFail, configToolPath, result);
                    // The user-visible message names only the tool's file name. The full path goes
                    // into the exception text.
                    string uservisiblemessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.MsiComponentConfigToolFail, Path.GetFileName(configToolPath), result);
                    Session.Controller.ClosePkgEvent(parentEvt, result, uservisiblemessage, false);
                    throw new MetaInstallerException(err, configToolPath, strCommandLineParams, result, "Configure");
                }
                else
                {
                    parentEvt.Succeeded = true;
                    Session.Controller.ClosePkgEvent(parentEvt, result, "success", true);
                }
            }

            base.Configure(context);
        }
        
        /// <summary>
        /// Overrides default Location
        /// </summary>
        /// <param name="alternatePath">Alternate Path</param>
        public override void ChangeDefaultPath(string alternatePath)
        {
            // A null argument throws at Trim. Empty or whitespace-only input keeps the current
            // path. The value is stored untrimmed.
            if (!string.IsNullOrEmpty(alternatePath.Trim()))
            {
                this.AlternatePath = alternatePath;
            }
        }
    }
}
