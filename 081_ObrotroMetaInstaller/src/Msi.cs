using System;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Windows;
using System.Globalization;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Class for installing & querying constant Obrotro installer components.
    /// </summary>
    public static class Msi
    {
        public static String ProductCodeId
        {
            get
            {
                return "ProductCode";
            }
        }

        public static String ProductVersionId
        {
            get
            {
                return "ProductVersion";
            }
        }
        
        public static String UpgradeCodeId
        {
            get
            {
                return "UpgradeCode";
            }
        }

        public static String ProductNameId
        {
            get
            {
                return "ProductName";
            }
        }
        private static Object packageProductLock = new object();

        #region Querying product/package properties
        /// <summary>
        /// Queries information about an installed package
        /// </summary>
        /// <param name="product">productCode to query</param>
        /// <param name="property">property to query for</param>
        /// <returns>property value, or null if no such property</returns>
        public static string GetInstalledProductProperty(string productCode, string property)
        {
            string value = null;

            // The UI level set through MsiSetInternalUI applies to the whole process. The lock
            // keeps concurrent queries from overwriting each other's saved level between the set
            // and the restore.
            lock (packageProductLock)
            {
                using (MsiHandle msiHandle = new MsiHandle())
                {
                    // Keeps Windows Installer from showing any UI while the product is opened. The
                    // previous level is put back after the read.
                    NativeMethods.InstallUILevel current = SetInternalUI(NativeMethods.InstallUILevel.None, IntPtr.Zero);

                    // If the product cannot be opened, value stays null. An opened product whose
                    // property is missing or unreadable gives "" instead, through
                    // GetProductProperty.
                    if (OpenProduct(productCode, msiHandle) == (int)ErrorCode.Success)
                    {
                        value = GetProductProperty(msiHandle, property);
                    }

                    SetInternalUI(current, IntPtr.Zero);
                }

            }

            return value;

        }

        /// <summary>
        /// Queries information about a package on the disk
        /// </summary>
        /// <param name="package">Path to the package to query</param>
        /// <param name="property">property to query for</param>
        /// <returns>property value, or null if no such property</returns>
        public static string GetPackageProperty(string packagePath, string property)
        {

            string value = null;

            lock (packageProductLock)
            {
                using (MsiHandle msiHandle = new MsiHandle())
                {
                    // Same UI suppression and restore as for installed products, under the same
                    // lock.
                    var current = SetInternalUI(NativeMethods.InstallUILevel.None, IntPtr.Zero);

                    // ignoreMachineState is passed as true, so the package is opened without
                    // evaluating it against what is installed on this machine.
                    uint status = OpenPackage(packagePath, true, msiHandle);

                    if (status == (int)ErrorCode.Success)
                    {
                        value = GetProductProperty(msiHandle, property);
                    }

                    // The UI level is restored before the exception below is thrown, so a failed
                    // open does not leave the process in silent mode.
                    SetInternalUI(current, IntPtr.Zero);
                    // A package that cannot be opened is an error here, unlike an installed
                    // product, which yields null. Callers such as GetPackageVersion rely on the
                    // ArgumentException.
                    if (status != (int)ErrorCode.Success)
                    {
                        throw new ArgumentException(string.Format(
                            CultureInfo.CurrentCulture, 
                            Properties.Resources.ErrorOpeningMSIPackage, 
                            status.ToString(CultureInfo.CurrentCulture),
                            packagePath));
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// get the installed version of the specified MSI product.
        /// </summary>
        /// <param name="productCode">ID of the MSI product</param>
        /// <param name="version">out variable for the version</param>
        public static bool GetInstalledProductVersion(string productCode, out MsiVersion version)
        {
            // A missing or unparseable version returns false with version set to MsiVersion.Min,
            // so callers comparing ranges treat it as the lowest version.
            string productVersion = GetInstalledProductProperty(productCode, ProductVersionId);
            try
            {
                version = MsiVersion.FromString(productVersion);
                return true;
            }
            catch (ArgumentException ae)
            {
                Log.TraceErr("Error getting product version: {0}", ae.Message);
                version = MsiVersion.Min;
                return false;
            }
        }

        public static string GetFullInstalledProductVersion(string productCode)
        {
            string productVersion = GetInstalledProductProperty(productCode, ProductVersionId);

            return productVersion;
        }

        /// <summary>
        /// Gets the MSI package version
        /// </summary>
        /// <param name="packageName">File path of the package</param>
        /// <returns>MsiVersion of the package</returns>
        public static MsiVersion GetPackageVersion(string packagePath)
        {
            MsiVersion packageVersion;

            if (!String.IsNullOrEmpty(packagePath))
            {
                try
                {
                    // A package that cannot be opened is reported as missing media, and the method
                    // continues with version 0.0.0.0.
                    packageVersion = MsiVersion.FromString(GetPackageProperty(packagePath, ProductVersionId));
                }
                catch (ArgumentException ae)
                {
                    CoreUtilities.ReportMissingMediaFile(packagePath, ae.Message);
                    packageVersion = MsiVersion.FromString("0.0.0.0");
                }
            }
            else  // Catch errors
            {
                Log.TraceErr("Empty package name passed to MSI::GetPackageVersion");
                
                CoreUtilities.ReportError(Properties.Resources.MSIMissing);

                // Exits the process after reporting, so the return below is only there to satisfy
                // the compiler's need for a return value.
                CoreUtilities.Exit(InstallResult.Exit);

                // Code should NEVER get here
                return MsiVersion.FromString("0.0.0.0");
            }
            return packageVersion;
        }

        public static string GetPackageUpgradeCode(string packagePath)
        {
            return GetPackageProperty(packagePath, UpgradeCodeId);
        }

        public static string GetPackageProductCode(string packagePath)
        {
            return GetPackageProperty(packagePath, ProductCodeId);
        }

        public static string GetPackageProductName(string packagePath)
        {
            return GetPackageProperty(packagePath, ProductNameId);
        }

        #endregion

        #region querying checking if installed
        /// <summary>
        /// Checks if the requested MSI PRODUCT is installed
        /// </summary>
        /// <param name="upgradeCode">OBROTRO Upgrade Code </param>
        /// <param name="productCode">PRoduct Code to check</param>
        /// <param name="minVersion">minimum acceptable version</param>
        /// <param name="installedVer">true if installed</param>
        /// <returns>true if installed, false otherwise</returns>
        private static bool IsProductInstalled(string upgradeCode, string productCode, MsiVersion minVersion, MsiVersion maxVersion, out MsiVersion installedVer)
        {
            // Only products in the Default state, meaning fully installed for this context, are
            // considered. Any other state returns false with installedVer at Min.
            NativeMethods.PackageInstallState state = QueryProductState(productCode);
            installedVer = MsiVersion.Min;
            if (state == NativeMethods.PackageInstallState.Default)
            {
                if (Msi.GetInstalledProductVersion(productCode, out installedVer))
                {
                    // Both bounds are inclusive. A version equal to minVersion or maxVersion is
                    // accepted.
                    bool result = (installedVer >= minVersion) && (installedVer <= maxVersion);
                    if (result)
                    {
                        Log.TraceMsg("Found installed MSI product upgrade code'{0}', product code {2}, version '{1}'", upgradeCode, installedVer, productCode);
                        return true;
                    }
                    else
                    {
                        Log.TraceMsg("Found installed MSI product upgrade code'{0}', product code {2}, OLD VERSION '{1}'", upgradeCode, installedVer, productCode);
                        return false;
                    }
                }
                else
                {
                    Log.TraceMsg("Unable to get ProductVersion for upgrade code {1}, product code '{0}'", productCode, upgradeCode);
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if a product is installed by enumerating related product codes 
        /// </summary>
        /// <param name="upgradeCode">obrotro upgrade code to use</param>
        /// <param name="minVersion">minimum acceptable version</param>
        /// <param name="maxVersion">maximum acceptable version</param>
        /// <returns>true if product is installed</returns>
        public static bool IsUpgradeCodeInstalled(string upgradeCode, MsiVersion minVersion, MsiVersion maxVersion)
        {
            MsiVersion ver;
            return Msi.IsUpgradeCodeInstalled(upgradeCode, minVersion, maxVersion, out ver);
        }

        /// <summary>
        /// Checks if a product is installed by enumerating related product codes 
        /// </summary>
        /// <param name="upgradeCode">obrotro upgrade code to use</param>
        /// <param name="minVersion">minimum acceptable version</param>
        /// <param name="maxVersion">maximum acceptable version</param>
        /// <returns>true if product is installed</returns>
        public static bool IsUpgradeCodeInstalled(string upgradeCode, MsiVersion minVersion, MsiVersion maxVersion, out MsiVersion installedVer)
        {
            // Products are checked in enumeration order. The first installed one inside the
            // version range wins, and its version is reported. If none qualifies, installedVer
            // holds whatever the last checked product left, starting at MsiVersion.Min.
            installedVer = MsiVersion.Min;
            uint index = 0;
            string productCode;

            // Loop through related products, with the upgrade code specified
            do
            {
                // Get the next product
                productCode = EnumRelatedProducts(upgradeCode, index);
                if (productCode != null)
                {
                    // index advances only while products are returned. A null ends both the loop
                    // and the enumeration.
                    index++; // Increment the index

                    // Check if the product code is installed
                    if (IsProductInstalled(upgradeCode, productCode, minVersion, maxVersion, out installedVer))
                    {
                        return true;
                    }
                }
            }
            while (productCode != null);

            Log.TraceMsg("Product with upgrade code {0} is not installed.", upgradeCode);

            return false;
        }

        /// <summary>
        /// Checks if a product is installed
        /// </summary>
        /// <param name="upgradeCode">obrotro upgrade code to use</param>
        /// <param name="productCode">product code to check for</param>
        /// <returns>true if product code is installed, false otherwise</returns>
        public static bool IsProductCodeInstalled(string upgradeCode, string productCode)
        {
            // Matches only against product codes registered under this upgrade code,
            // case-insensitively. The install state is not queried here.
            uint index = 0;
            string _productCode;

            // Loop through related products, with the upgrade code specified
            do
            {
                // Get the next product
                _productCode = EnumRelatedProducts(upgradeCode, index);
                if (_productCode != null)
                {
                    index++; // Increment the index

                    // Check if the product code is installed
                    if (!string.IsNullOrEmpty(productCode) && !string.IsNullOrEmpty(_productCode)
                        && String.Compare(productCode, _productCode, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        Log.TraceMsg("Found installed MSI product upgrade code'{0}', product code {1}", upgradeCode, productCode);
                        return true;
                    }
                }
            }
            while (_productCode != null);

            Log.TraceMsg("Product with upgrade code {0} is not installed.", upgradeCode);

            return false;
        }



        public static bool IsUpgradeCodeInstalled(Guid upgradeCode, MsiVersion minVersion, MsiVersion maxVersion)
        {
            // Guid.ToString() yields the hyphenated form without braces. The braces are added
            // because upgrade codes are passed to Windows Installer in the braced form.
            return Msi.IsUpgradeCodeInstalled("{" + upgradeCode.ToString().ToUpperInvariant() + "}", minVersion, maxVersion);
        }

        /// <summary>
        /// Returns a property value for an installed product selected by upgrade code
        /// </summary>
        /// <param name="upgradeCode">obrotro upgrade code to use</param>
        /// <param name="property">property to retrieve</param>
        /// <returns>property value, or an empty string if no installed product was found</returns>
        public static String GetUpgradeCodeProperty(string upgradeCode, string property)
        {
            uint index = 0;
            string productCode;

            // Loop through related products, with the upgrade code specified
            do
            {
                // Get the next product
                productCode = EnumRelatedProducts(upgradeCode, index);
                if (productCode != null)
                {
                    index++; // Increment the index

                    // Check if the product code is installed
                    if (QueryProductState(productCode) == NativeMethods.PackageInstallState.Default)
                    {
                        return GetInstalledProductProperty(productCode, property);
                    }
                }
            }
            while (productCode != null);

            // No installed related product yields "". A found product whose open fails can still
            // yield null from GetInstalledProductProperty.
            return "";
        }

        /// <summary>
        /// Wrapper for  IsUpgradeCodeInstalled
        /// Used to avoid code changes in the legacy installers.
        /// </summary>
        public static bool IsPackageInstalled(string packagePath)
        {
            string upgradeCode = GetPackageUpgradeCode(packagePath);
            Log.TraceMsg("Upgrade code = '{0}'", upgradeCode);
            // An unopenable package throws from GetPackageUpgradeCode. A package without an
            // upgrade code yields "" and is treated as not installed.
            if (upgradeCode.Length > 0)
            {
                MsiVersion packageVersion;
                packageVersion = GetPackageVersion(packagePath);
                // The package's own version is the minimum, with no upper bound. An older
                // installed version does not count, while the same or a newer one does.
                return IsUpgradeCodeInstalled(upgradeCode, packageVersion, MsiVersion.Max);
            }
            else
            {
                Log.TraceEntryExit("Package is not installed", upgradeCode);
                return false;
            }
        }
        #endregion

        #region install/uninstall/upgrade

        /// <summary>
        /// installs an MSI package
        /// </summary>
        /// <param name="context">context to use</param>
        /// <param name="msiPath">path to the MSI file</param>
        /// <param name="parameters">additional parameters</param>
        public static void InstallProduct(InstallationContext context, string msiPath, string parameters)
        {
            string guid;
            string fileName;
            string msiLogName;
            string strPassive = "";
            string param;

            // Try to find a random string. logname must not exist already.
            do
            {
                int rnd = (new Random()).Next();
                guid = rnd.ToString(CultureInfo.InvariantCulture);
                fileName = System.IO.Path.GetFileNameWithoutExtension(msiPath);
                msiLogName = fileName + guid + ".txt";
            }
            while (File.Exists(Path.Combine(Log.DefaultMsiLogPath, msiLogName)));

            Directory.CreateDirectory(Log.DefaultMsiLogPath);
            string msiLogPath = Path.Combine(Log.DefaultMsiLogPath, msiLogName);
            Log.TraceMsg("About to install MSI File '{0}' using params '{1}' log file is '{2}'", msiPath, parameters, msiLogPath);

            // The CLOUD property is appended after the caller's parameters. If the caller also set
            // it, msiexec sees both values.
            if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.RalveVan)
            {
                // Technically the CLOUD setting should be false when this is called on production anyway.  But our tests do call this directly with wix switches
                parameters += " CLOUD=False";
            }
            else if (MetaInstallerApplication.ApplicationType == MetaInstallerApplication.MetainstallerApplicationType.RalveVanCloud)
            {
                parameters += " CLOUD=True";
            }

            // Set the visual mode (Passive or "Silent"):
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                strPassive = " /passive";
            }
            else
            {
                strPassive = " /quiet";
            }

            // Form the launch string. i.e. "msiexec /passive /i <MSIPackage> /MSILog=C:\MSInstall.log"
            string strParam = "/i \"" + msiPath + "\" /lv \"" + msiLogPath + "\"" + strPassive;
            strParam = strParam + " " + parameters;

            // Always supress reboot from an MSI
            strParam = strParam + " REBOOT=ReallySuppress";

            // Open the process and, wait for exit...
            int exitCode = CoreUtilities.RunProcessSync("msiexec",
                strParam,
                true);

            // LastError keeps the raw msiexec exit code whether or not the install succeeded.
            context.LastError = exitCode;

            // Reboot-required and reboot-initiated codes count as success, and they also record a
            // lazy reboot below.
            bool result = ((ErrorCode)exitCode == ErrorCode.Success)
                || (((ErrorCode)exitCode == ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED))
                || ((ErrorCode)exitCode == ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED);

            if ((exitCode == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (exitCode == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED))
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, msiPath);
            }
 
            if (result)
            {
                Log.TraceMsg("Installation of MSI File '{0}' succeeded", msiPath);
            }
            else
            {
                // Get the exit code from the MSI file, if it's one from Microsoft
                ErrorCode? MsiError = null;

                try
                {
                    MsiError = (ErrorCode?)exitCode;
                }
                catch (Exception)
                {
                    // not a defined error code. That's probably a Obrotro package exit code. Just ignore this here.
                }
                string fileToInstall =  System.IO.Path.GetFileName(msiPath);
                string errorMessage = string.Format(
                    CultureInfo.CurrentCulture, 
                    Properties.Resources.MsiInstallFailed,
                    fileToInstall,
                    MsiError,
                    exitCode);
                Log.TraceErr(errorMessage);

                // The failure carries the verbose log path so that it can be shown or analysed by
                // whoever catches the exception.
                throw new ComponentInstallException(errorMessage, fileToInstall, parameters, exitCode, "InstallProduct")
                {
                    ComponentLog = msiLogPath
                };
            }
        }

        /// <summary>
        /// installs an MSI package
        /// </summary>
        /// <param name="context">context to use</param>
        /// <param name="msiPath">path to the MSI file</param>
        public static void InstallProduct(InstallationContext context, string msiPath)
        {
            InstallProduct(context, msiPath, "");
        }

        /// <summary>
        /// Apply an MSI patch to the machine
        /// </summary>
        /// <param name="context">context to use</param>
        /// <param name="patchPath">path to the patch file</param>
        /// <param name="parameters">additional parameters</param>
        /// <returns>success</returns>
        public static bool InstallPatch(InstallationContext context, string patchPath, string parameters)
        {
            // Log patch

            Log.TraceMsg("About to apply MSI patch '{0}' using params '{1}'", patchPath, parameters);

            IntPtr phWindow = IntPtr.Zero;

            // Display properly
            NativeMethods.InstallUILevel old;
            // For patches, Windows Installer runs in-process, so the UI level is set here rather
            // than through msiexec switches. It is restored after the patch is applied.
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                old = SetInternalUI(NativeMethods.InstallUILevel.Full, phWindow);
            }
            else
            {
                old = SetInternalUI(NativeMethods.InstallUILevel.None, phWindow);
            }

            // Log file for the patch
            Directory.CreateDirectory(Log.DefaultMsiLogPath);
            string logFilePath = Path.Combine(Log.DefaultMsiLogPath, "MSP_" + Path.GetRandomFileName() + ".txt");
            // Logging is enabled before ApplyPatch so that the verbose log covers the whole patch.
            // Each line is flushed, so the file stays readable if the process stops.
            EnableLog(NativeMethods.InstallLogMode.Verbose, logFilePath, NativeMethods.InstallLogAttributes.FlushEachLine);

            // Suppresses both the reboot and the reboot prompt. A needed reboot is recorded on the
            // context instead.
            string newParams = parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";

            uint status = ApplyPatch(patchPath, null, NativeMethods.InstallType.Default, newParams);

            // LastError is stored before the UI level is restored, and holds the raw status.
            context.LastError = (int)status;
            SetInternalUI(old, IntPtr.Zero);

            bool result = (status == (int)ErrorCode.Success)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED);
            if ((status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED))
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, patchPath);
            }

            // Unlike InstallProduct, a failed patch returns false instead of throwing.
            if (result)
            {
                Log.TraceMsg("Installation of MSP File '{0}' succeeded", patchPath);
                return true;
            }
            else
            {
                Log.TraceErr("Installation of MSP File '{0}' failed with code '{1}'", patchPath, status);
                return false;
            }
        }

        /// <summary>
        /// Apply an MSI patch to the machine
        /// </summary>
        /// <param name="patchPath">path to the patch file</param>
        /// <returns>success</returns>
        public static bool InstallPatch(InstallationContext context, string patchPath)
        {
            return InstallPatch(context, patchPath, "");
        }

        /// <summary>
        /// Apply one or more MSI patches to the machine
        /// </summary>
        /// <param name="context">context to use</param>
        /// <param name="patchPath">path to the patch file</param>
        /// <returns>success</returns>
        public static bool InstallMultiplePatches(InstallationContext context, string patchPaths, string parameters)
        {
            // Log patch

            Log.TraceMsg("About to apply multiple MSI patches '{0}' using params '{1}'", patchPaths, parameters);

            IntPtr phWindow = IntPtr.Zero;

            // Display properly
            NativeMethods.InstallUILevel old;
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                old = SetInternalUI(NativeMethods.InstallUILevel.Full, phWindow);
            }
            else
            {
                old = SetInternalUI(NativeMethods.InstallUILevel.None, phWindow);
            }

            // Log file for the patch
            Directory.CreateDirectory(Log.DefaultMsiLogPath);
            // A random file name is used for each patch run, so earlier patch logs are not
            // overwritten.
            string logFilePath = Path.Combine(Log.DefaultMsiLogPath, "MSP_" + Path.GetRandomFileName() + ".txt");
            EnableLog(NativeMethods.InstallLogMode.Verbose, logFilePath, NativeMethods.InstallLogAttributes.FlushEachLine);

            string newParams = parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";
            
            // patchPaths is passed unchanged as the single patch list string, and a null product
            // code applies the patches to every product they target.
            uint status = ApplyMultiplePatches(patchPaths, null, newParams);
            SetInternalUI(old, IntPtr.Zero);

            bool result = (status == (int)ErrorCode.Success)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED);
            // Reboot handling matches the single-patch path. The event is recorded against the
            // whole patch list string.
            if ((status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (status == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED))
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, patchPaths);
            }

            if (result)
            {
                Log.TraceMsg("Installation of MSP File '{0}' succeeded", patchPaths);
                return true;
            }
            else
            {
                Log.TraceErr("Installation of MSP File '{0}' failed with code '{1}'", patchPaths, status);
                return false;
            }
        }

        /// <summary>
        /// Apply an MSI patch to the machine
        /// </summary>
        /// <param name="patchPath">path to the patch file</param>
        /// <returns>success</returns>
        public static bool InstallMultiplePatches(InstallationContext context, string patchPaths)
        {
            return InstallMultiplePatches(context, patchPaths, "");
        }

        /// <summary>
        /// Removes an MSI package
        /// </summary>
        /// <param name="productCode">product code of the package to remove</param>
        /// <param name="msiName">MSI Name OR path to MSI</param>
        /// <param name="msiParams">parameters to pass in to MSI</param>
        public static void RemoveProduct(InstallationContext context, string productCode, string parameters, string msiPath)
        {
            string fileName = System.IO.Path.GetFileNameWithoutExtension(msiPath);

            Log.TraceMsg("About to remove MSI with product code '{0}' ({2}) using parameters '{1}'", productCode, parameters, fileName);

            //Analytisc: start logging remove operation
            Analytics.PkgEvent pkgEvent = Analytics.Session.Controller.NewPkgEvent("MSIcom", "remove", msiPath);

            // Create log for file
            Directory.CreateDirectory(Log.DefaultMsiLogPath);

            string guid;
            string msiUninstallLogName;

            // Try to find a random string. logname must not exist already.
            do
            {
                int rnd = (new Random()).Next();
                guid = rnd.ToString(CultureInfo.InvariantCulture);
                msiUninstallLogName = fileName + "_uninstall" + guid + ".txt";
            }
            while (File.Exists(Path.Combine(Log.DefaultMsiLogPath, msiUninstallLogName)));

            string msiLogPath = Path.Combine(Log.DefaultMsiLogPath, msiUninstallLogName);

            // Set the visual mode (Passive or "Silent"):
            string strPassive;
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                strPassive = " /passive";
            }
            else
            {
                strPassive = " /quiet";
            }

            // Form the launch string. i.e. "msiexec /x *product code* /passive"
            string strParam = "/x \"" + productCode + "\" /lv \"" + msiLogPath + "\"" + strPassive;
            strParam = strParam + " " + parameters + " REBOOT=ReallySuppress REBOOTPROMPT=Suppress";

            // Start the process and wait for exit... 
            int exitCode = CoreUtilities.RunProcessSync("msiexec",
                strParam,
                true);

            bool result = ((ErrorCode)exitCode == ErrorCode.Success)
                || (((ErrorCode)exitCode == ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED))
                || ((ErrorCode)exitCode == ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED);


            if ((exitCode == (int)ErrorCode.ERROR_SUCCESS_REBOOT_REQUIRED)
                || (exitCode == (int)ErrorCode.ERROR_SUCCESS_REBOOT_INITIATED))
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, productCode);
            }

            if (result)
            {
                Log.TraceMsg("Removal of MSI Product '{0}' succeeded", productCode);

                // Analytics: Log the event
                Analytics.Session.Controller.ClosePkgEvent(pkgEvent, exitCode, productCode);
                Analytics.PkgEventsList.Add(pkgEvent);
            }
            else
            {
                // Get the exit code from the MSI file, if it's one from Microsoft
                ErrorCode? MsiError = null;

                try
                {
                    MsiError = (ErrorCode?)exitCode;
                }
                catch (Exception)
                {
                    // not a defined error code. That's probably a Obrotro package exit code. Just ignore this here.
                }
                string fileToInstall = System.IO.Path.GetFileName(msiPath);
                string errorMessage = 
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Properties.Resources.MsiRemoveFailed,
                        fileToInstall,
                        productCode,
                        MsiError,
                        exitCode);
                Log.TraceErr(errorMessage);
                
                // Analytics: Log the event
                Analytics.Session.Controller.ClosePkgEvent(pkgEvent, exitCode, errorMessage);
                Analytics.PkgEventsList.Add(pkgEvent);

                // If the uninstall log matches a known failure with an article link, that specific
                // exception is thrown instead of the generic one.
                ComponentInstallException ex = CoreUtilities.AnalyzeMsiLog(msiLogPath);
                if (ex != null && !string.IsNullOrEmpty(ex.ComponentFailureArticleLink))
                {
                    // if we identified the issue using the msi log, then we'll show only this.
                    throw ex;
                }
                else
                {
                    throw new MetaInstallerException(errorMessage, fileToInstall, parameters, exitCode, "RemoveProduct");
                }
            }
        }

        /// <summary>
        /// Removes an MSI package
        /// </summary>
        /// <param name="productCode">product code of the package to remove</param>
        /// <param name="msiName">MSI Name OR path to MSI</param>
        public static void RemoveProduct(InstallationContext context, string productCode, string msiPath)
        {
            RemoveProduct(context, productCode, "", msiPath);
        }

        /// <summary>
        /// Removes an MSI package
        /// </summary>
        /// <param name="productCode">product code of the package to remove</param>
        /// <param name="msiName">MSI Name OR path to MSI</param>
        /// <param name="msiParams">parameters to pass in to MSI</param>
        public static void RemoveProductsWithUpgradeCode(InstallationContext context, string upgradeCode, string parameters, string msiPath)
        {
            uint index = 0;
            string productCode;

            // Loop through each item returned by MSI and remove it
            do
            {
                productCode = Msi.EnumRelatedProducts(upgradeCode, index);
                if (productCode != null)
                {
                    RemoveProduct(context, productCode, parameters, msiPath);
                    index++;
                    break; // here we only handle the first item since we're inside the "do"  (caller should have called this more than once if need be) 
                }
            }
            while (productCode != null);

            // index is still 0 only when no related product was found. That case is logged, not
            // thrown.
            if (index == 0)
            {
                Log.TraceErr("Component not removed because it could not be found! (Upgrade code: {0}, File: {1}", upgradeCode, msiPath);
            }
        }

        /// <summary>
        /// Removes an MSI package
        /// </summary>
        /// <param name="productCode">product code of the package to remove</param>
        /// <param name="msiName">MSI Name OR path to MSI</param>
        public static void RemoveProductsWithUpgradeCode(InstallationContext context, string upgradeCode, string msiPath)
        {
            RemoveProductsWithUpgradeCode(context, upgradeCode, "", msiPath);
        }

        #endregion

        #region P/Invoke methods 

        /// <summary>
        /// Opens an MSI handle for a product that is installed
        /// </summary>
        /// <param name="product">product code of the product</param>
        /// <param name="msiHandle">MSI handle to the product</param>
        /// <returns>MSI error code</returns>
        public static uint OpenProduct(string product, MsiHandle msiHandle)
        {
            IntPtr handle;

            uint result = NativeMethods.MsiOpenProduct(product, out handle);

            // The handle is stored even when opening fails, so the MsiHandle always reflects the
            // native out value.
            msiHandle.Handle = handle;

            return result;
        }

        /// <summary>
        /// Closes the MSI handle
        /// </summary>
        /// <param name="msiHandle">MSI handle to close</param>
        /// <returns>MSI error code</returns>
        public static uint CloseHandle(MsiHandle msiHandle)
        {
            uint result = NativeMethods.MsiCloseHandle(msiHandle.Handle);
            // The stored handle is cleared only after a successful close, so a failed close leaves
            // it in place to retry.
            if (result == (int)ErrorCode.Success)
            {
                msiHandle.Handle = IntPtr.Zero;
            }
            return result;
        }

        /// <summary>
        /// Sets the internal UI for MSI packages
        /// </summary>
        /// <param name="uiLevel">UI level to use</param>
        /// <param name="phWindow">window handle to use</param>
        /// <returns>previously set UI level</returns>
        internal static NativeMethods.InstallUILevel SetInternalUI(NativeMethods.InstallUILevel uiLevel, IntPtr phWindow)
        {
            return (NativeMethods.InstallUILevel)NativeMethods.MsiSetInternalUI((uint)uiLevel, phWindow);
        }

        /// <summary>
        /// Retrieves the property
        /// </summary>
        /// <param name="msiHandle">MSI handle to use</param>
        /// <param name="property">property to retrieve</param>
        /// <returns>value of the property</returns>
        public static string GetProductProperty(MsiHandle msiHandle, string property)
        {
            int characterCount = 0;

            // Get buffer size for the characters
            if (NativeMethods.MsiGetProductProperty(msiHandle.Handle, property, new StringBuilder(characterCount), ref characterCount)
                != (int)ErrorCode.MoreData)
            {
                // always return an empty string to simplify calling code, if MSIs is not behaving
                return "";
            }

            // Retrieve actual product property
            StringBuilder valueString = new StringBuilder(++characterCount);
            if (NativeMethods.MsiGetProductProperty(msiHandle.Handle, property, valueString, ref characterCount)
                != (int)ErrorCode.Success)
            {
                // always return an empty string to simplify calling code, if MSIs is not behaving
                return "";
            }
            return valueString.ToString(0, characterCount);
        }

        /// <summary>
        /// Opens an MSI handle for a package on a disk
        /// </summary>
        /// <param name="packagePath">path to the MSI file</param>
        /// <param name="msiHandle">handle to the MSI session</param>
        /// <returns></returns>
        public static uint OpenPackage(string packagePath, MsiHandle msiHandle)
        {
            IntPtr handle;
            uint result = NativeMethods.MsiOpenPackage(packagePath, out handle);
            msiHandle.Handle = handle;
            return result;
        }

        /// <summary>
        /// Opens an MSI handle for a package on a disk
        /// </summary>
        /// <param name="packagePath">path to the MSI file</param>
        /// <param name="msiHandle">handle to the MSI session</param>
        /// <param name="ignoreMachineState">Don't consider the machine state</param>
        /// <returns></returns>
        public static uint OpenPackage(string packagePath, bool ignoreMachineState, MsiHandle msiHandle)
        {
            IntPtr handle;
            uint result = NativeMethods.MsiOpenPackageEx(packagePath, ignoreMachineState ? 1u : 0u, out handle);
            msiHandle.Handle = handle;
            return result;
        }

        /// <summary>
        /// Queries the state of a product
        /// </summary>
        /// <param name="product">product to query for</param>
        /// <returns>install state of the product</returns>
        internal static NativeMethods.PackageInstallState QueryProductState(string product)
        {
            return (NativeMethods.PackageInstallState)NativeMethods.MsiQueryProductState(product);
        }

        /// <summary>
        /// Enumerates all products associated with an upgrade code
        /// </summary>
        /// <param name="upgradeCode">obrotro upgrade code to use</param>
        /// <param name="index">0-based index of the product to find</param>
        /// <returns>product with the index</returns>
        public static string EnumRelatedProducts(string upgradeCode, uint index)
        {
            // A product code is a GUID in braces, 38 characters, plus the terminating null.
            const int MaximumStringLength = 39;
            StringBuilder productCode = new StringBuilder(MaximumStringLength);

            uint result = NativeMethods.MsiEnumRelatedProducts(upgradeCode, 0, index, productCode);
            if (result == 0)
            {
                return productCode.ToString();
            }
            else
            {
                try
                {
                    ErrorCode errorCode = (ErrorCode)result;
                    // Reaching the end of the list is the normal way out of the enumeration, so it
                    // is not logged as an error.
                    if (errorCode != ErrorCode.NoMoreItems)
                    {
                        Log.TraceErr("Error whilst enumerating products. Error code: {0} ({1})", errorCode, result);
                    }
                }
                catch (Exception)
                {
                    Log.TraceErr("Error whilst enumerating products. Error code: {0}", result);
                }

                return null;
            }
        }

        public static string GetProductInfo(string productCode, string productProperty)
        {
            // Fixed 512-character buffer. A longer value, or any other failure, returns null
            // instead of growing the buffer.
            int maxbufferLen = 512;
            StringBuilder value = new StringBuilder(maxbufferLen);
            uint ret = NativeMethods.MsiGetProductInfo(productCode, productProperty, value, ref maxbufferLen);
            if (ret == (uint)ErrorCode.Success)
                return value.ToString();
            else
                return null;
        }



        /// <summary>
        /// Apply a selected patch (MSP file) based on properties passed in patch command line
        /// </summary>
        /// <param name="patchPackage">Name of the patch file (.msp)</param>
        /// <param name="installPackage">Name of installer, if NULL picks first matching instance</param>
        /// <param name="type">Type of installation driving the selected patch</param>
        /// <param name="commandLine">Command line with properties to drive patch selection</param>
        /// <returns>MsiErrorCode</returns>
        internal static uint ApplyPatch(string patchPackage, string installPackage, NativeMethods.InstallType type, string commandLine)
        {
            // For the default install type no specific install package applies, so a null package
            // is passed to MsiApplyPatch.
            if (type == 0)
            {
                return NativeMethods.MsiApplyPatch(patchPackage, 0, (int)type, commandLine);
            }
            return NativeMethods.MsiApplyPatch(patchPackage, installPackage, (int)type, commandLine);
        }

        internal static uint ApplyMultiplePatches(string patchPackages, string productCode, string propertiesList)
        {
            // A null product code is passed as a null pointer, which lets the patches apply to all
            // products they target.
            if (productCode == null)
            {
                return NativeMethods.MsiApplyMultiplePatches(patchPackages, IntPtr.Zero, propertiesList);
            }
            return NativeMethods.MsiApplyMultiplePatches(patchPackages, productCode, propertiesList);
        }

        /// <summary>
        /// Configures the state of an MSI package
        /// </summary>
        /// <param name="product">product to configure (in the form of product code ID)</param>
        /// <param name="installLevel">This determines which features are installed when the product state is set to "local"</param>
        /// <param name="state">State of the installation</param>
        /// <returns>MSI error code</returns>
        internal static uint ConfigureProduct(string product, NativeMethods.InstallLevel installLevel, NativeMethods.PackageInstallState state)
        {
            return NativeMethods.MsiConfigureProduct(product, (int)installLevel, (int)state);
        }

        /// <summary>
        /// Configures the state of an MSI package with properties
        /// </summary>
        /// <param name="product">product to configure</param>
        /// <param name="installLevel">This determines which features are installed when the product state is set to "local"</param>
        /// <param name="state">State of the installation</param>
        /// <param name="commandLine">Command line properties that the server installs</param>
        /// <returns>MSI error code</returns>
        internal static uint ConfigureProduct(string product, NativeMethods.InstallLevel installLevel, NativeMethods.PackageInstallState state, string commandLine)
        {
            return NativeMethods.MsiConfigureProductEx(product, (int)installLevel, (int)state, commandLine);
        }

        /// <summary>
        /// Installs an MSI package
        /// </summary>
        /// <param name="packagePath">path to the MSI package</param>
        /// <param name="commandLine">command line to use</param>
        /// <returns>error code (or 0 for success)</returns>
        /// This method not currently used internally but its kept so that its available to all
        /// those old tests.
        internal static ErrorCode InstallProduct(string packagePath, string commandLine)
        {
            return (ErrorCode)NativeMethods.MsiInstallProduct(packagePath, commandLine);
        }

        /// <summary>
        /// Enables the log mode
        /// </summary>
        /// <param name="logMode">log mode</param>
        /// <param name="fileName">file name of the log</param>
        /// <param name="logAttributes">log attributes</param>
        /// <returns>MSI error code</returns>
        internal static uint EnableLog(NativeMethods.InstallLogMode logMode, string fileName, NativeMethods.InstallLogAttributes logAttributes)
        {
            return NativeMethods.MsiEnableLog((int)logMode, fileName, (int)logAttributes);
        }
        #endregion
    }
}
