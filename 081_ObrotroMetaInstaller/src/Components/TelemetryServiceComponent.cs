/*
 * Installs a shared telemetry service MSI that several products may rely on. Each product's
 * reliance is kept as a DWORD value named after the product under the Install registry key.
 * Install runs the MSI only when it is absent, but always records the current product. Remove
 * deletes that record, and uninstalls the MSI and clears the registry keys only when no other
 * product's record remains. Configure starts the service and PrepareUpgrade stops it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Components
{
    public class TelemetryServiceComponent : MsiComponent
    {
        /// <summary>
        /// Opened under HKLM. Each value name is a product name, and the value 1 marks that product
        /// as depending on the service.
        /// </summary>
        private const string RegKeyTelemetryServiceRegistryKey = @"Software\Obrotro\Telemetry\Install";

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Removing EUEM capacity services component 
                return new Collection<string> { "{9B64E8FE-1A35-4E1C-A977-0F9F9D6F1119}" };
            }
        }

        public static string ServiceName
        {
            get { return "ObrotroTelemetryService"; }
        }

        public static string CeipServiceName
        {
            get { return "ObrotroVDACeipService"; }
        }

        protected override string UpgradeCode32
        {
            get { return "{2E6E1E01-4A66-4630-8133-48F3AE59E9B7}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{76A0BDF3-8A8E-47D2-8E42-B2BF255CFCC8}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Virtual Desktop Components\TelemetryServiceInstaller_x86.msi"; }
        }
        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\TelemetryServiceInstaller_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentTelemetryService; }
        }

        public override double InstallCost
        {
            get { return 16.21625; }
        }

        public override double ConfigureCost
        {
            get { return 0.0113833333333333; }
        }

        public override double UninstallCost
        {
            get { return 2.53986666666666; }
        }

        public override bool IsOptionalComponent
        {
            get { return true; }
        }

        public override bool IsShared
        {
            get { return true; }
        }

        /// <summary>
        /// Requires both the MSI and this product's record. On a machine where another product
        /// installed the MSI, this returns false, so Install still runs; it skips the MSI and only
        /// writes the record.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                return base.AlreadyInstalled && RegistryUtilities.CheckRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1);
            }
        }

        public override bool AVersionIsInstalled
        {
            get
            {
                return base.AVersionIsInstalled && RegistryUtilities.CheckRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1);
            }
        }

        /// <summary>
        /// Reports whether the MSI itself is present, whichever products have registered.
        /// </summary>
        public bool BaseAVersionIsInstalled
        {
            get
            {
                return base.AVersionIsInstalled;
            }
        }

        public TelemetryServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override void Install(InstallationContext context)
        {
            if (!base.AlreadyInstalled)
            {
                base.Install(context);
            }

            SetInstallDependency();
        }

        /// <summary>
        /// The product's record is deleted first, so any value names left belong to other products
        /// still depending on the service. If the key cannot be opened, valueNames is null and
        /// removal is skipped, the same as when others remain.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            RegistryUtilities.DeleteRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString());

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegKeyTelemetryServiceRegistryKey))
            {
                String[] valueNames = key?.GetValueNames();
                if (valueNames != null && !(valueNames.Any()))
                {
                    Log.TraceMsg("Removing '{0}' ...", Name);
                    base.Remove(context);
                }
                else
                {
                    Log.TraceMsg("Skipping removing Telemetry Service Component. Other installer still has dependency on it. '" + ListUtilities.ValuesAsString(valueNames) + "'");
                    return;
                }
            }
            // After the MSI is removed, the Install key is deleted with any subkeys. A failure is
            // logged and stops the rest of the cleanup.
            try
            {
                if (RegistryUtilities.CheckRegKeyExists(RegKeyTelemetryServiceRegistryKey))
                {
                    Log.TraceMsg("Removing all registry keys under '{0}'", RegKeyTelemetryServiceRegistryKey);
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(RegKeyTelemetryServiceRegistryKey);
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to remove registry key: '{0}'", RegKeyTelemetryServiceRegistryKey);
                Log.TraceException(ex);
                return;
            }

            try
            {
                bool deleteTelemetryServicKey = false;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Telemetry", true))
                {
                    if (key == null)
                    {
                        Log.TraceMsg("Telemetry registry key: 'SOFTWARE\\Obrotro\\Telemetry' does not exist.");
                        return;
                    }

                    Log.TraceMsg("Removing all telemetry registry keys in 'SOFTWARE\\Obrotro\\Telemetry'");

                    String[] valueNames = key?.GetValueNames();
                    String[] names = key?.GetSubKeyNames();

                    // The parent key is deleted only when it has no values and no subkeys left.
                    deleteTelemetryServicKey = (names == null || !(names.Any())) && (valueNames == null || !(valueNames.Any()));
                }

                if (deleteTelemetryServicKey)
                {
                    Log.TraceMsg("Removing all telemetry registry keys in 'SOFTWARE\\Obrotro\\Telemetry'");
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Obrotro\Telemetry");
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to remove registry subtree: 'SOFTWARE\\Obrotro\\Telemetry'");
                Log.TraceException(ex);
                return;
            }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet471Component)));
        }

        /// <summary>
        /// Adds VDA_INSTALL=1 when running as the VDA meta-installer, DDC_INSTALL=1 for the Server
        /// product, and neither flag for any other product. These are added before the base
        /// parameters.
        /// </summary>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                msiParams.Append("VDA_INSTALL", "1");
            }
            else if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
            {
                msiParams.Append("DDC_INSTALL", "1");
            }
            base.CalculateMsiParameters(msiParams);
        }

        protected override bool UseInstallDir { get { return true; } }

        /// <summary>
        /// CreateSubKey makes sure the Install key exists, and its handle is disposed before
        /// SetRegValue writes this product's DWORD 1.
        /// </summary>
        public static void SetInstallDependency()
        {
            using (Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegKeyTelemetryServiceRegistryKey))
            {
                RegistryUtilities.SetRegValue(RegKeyTelemetryServiceRegistryKey, InstallationEnvironment.Manager.ProductName.ToString(), 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// The CEIP service starts only for the VDA meta-installer. Both services start before the
        /// base configuration runs.
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            CoreUtilities.StartService(ServiceName);
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                CoreUtilities.StartService(CeipServiceName);
            }

            base.Configure(context);
        }

        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService(ServiceName);
        }
    }
}
