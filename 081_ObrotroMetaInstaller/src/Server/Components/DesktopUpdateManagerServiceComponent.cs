/*
 * Describes a service package built from the MachineCreation MSI files to the ServerMsiComponent
 * base. Install first runs the base MSI install and then deletes a MachineIdentity folder under
 * Program Files. If access is denied, the deletion is deferred to a delayed removal; other
 * failures are only logged. The component depends on its PowerShell SDK component and the VC 2017
 * runtime, names one older SDK upgrade code chosen by bitness, and stops two services before an
 * upgrade.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class DesktopUpdateManagerServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{46F32C79-F6EE-02CD-A787-A5F56170A6ED}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{1D511CA2-5A4A-EF4C-C176-B72A5B5C205D}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\MachineCreation_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\MachineCreation_Service_x64.msi";
            }
        }

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // When IsX64 is false the 32-bit code is returned, otherwise the 64-bit one. Each
                // read builds a new one-entry collection.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string> { "{B359B8C5-AC66-D672-048A-5BAE12BFDA49}" }; // Destkop UM SDK UC for 32 bit OS
                }
                else
                {
                    return new Collection<string> { "{AA1A75D3-40BD-CD44-33A3-EF90C4DD731D}" }; // Destkop UM SDK UC for 64 bit OS
                }
            }
        }
        
        public DesktopUpdateManagerServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 6.628;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 1.9783999999999999;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.4426600000000002;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentDesktopUpdateManager;
            }
        }

        protected override void InitializeDependencies()
        {
            // The SDK component is added first, then the runtime; both are resolved by type
            // through the Manager.
            Dependencies.Add(Manager.GetComponent(typeof(DesktopUpdateManagerServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return @"MachineCreation\Service";
        }

        private static void DeleteMisFiles()
        {
            // Environment.SpecialFolder.ProgramFiles follows the process bitness, so a 32-bit
            // process on a 64-bit OS gets the x86 Program Files folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\MachineIdentity");
            try
            {
                // A missing folder is not an error: nothing is logged or deleted in that case.
                if (Directory.Exists(dir))
                {
                    Log.TraceMsg("Deleting MachineI Identity Service config files");
                    // The true argument makes the delete recursive, removing every file and
                    // subfolder under the folder.
                    Directory.Delete(dir, true);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // When access is denied, removal is handed to CoreUtilities to happen later
                // instead of failing the install.
                CoreUtilities.RemoveDirectoryRecursiveDelayed(dir);
            }
            catch (Exception ex)
            {
                // Any other exception is logged and swallowed, so Install still returns normally.
                Log.TraceErr("Unable to delete Machine Identity service files, error is {0}", ex.Message);
            }
        }

        public override void Install(InstallationContext context)
        {
            // The base install runs first. If it throws, the folder cleanup below never runs.
            base.Install(context);
            DeleteMisFiles();
        }

        public override void PrepareUpgrade()
        {
            // The two services are stopped one after the other: MachineIdentity first, then
            // MachineCreation.
            CoreUtilities.StopService("ObrotroMachineIdentityService");
            CoreUtilities.StopService("ObrotroMachineCreationService");
        }
    }
}
