/*
 * Describes the PowerShell snap-in package that the configuration logging service depends on. It
 * supplies per-bitness upgrade codes and MSI paths, constant costs and a display name to the
 * MsiComponent base. It declares no dependencies of its own and opts out of the
 * incompatible-product check. Installation is limited to server or supported workstation operating
 * systems. On each read it also names one older snap-in upgrade code, picked by the machine's
 * bitness.
 */
using System.Collections.ObjectModel;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ConfigurationLoggingServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get
            {
                return "{3C52E0A9-1C1C-89B3-2842-7B7CE1BCE761}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{E4D3D739-C915-83C7-E526-C1A548D5269D}";
            }
        }

        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // When IsX64 is false the 32-bit code is returned; any other result falls through
                // to the 64-bit one. A new collection is built on every read, so changes a caller
                // makes to it are not seen by later reads.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string> { "{C2B93376-C6C3-404B-282F-E8B42E86FC37}" }; // Computer Tools Snapin 32 bit
                }
                return new Collection<string> { "{308012F4-CCFE-CD3B-553C-B1735639D141}" }; // Computer Tools Snapin 64 bit
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_PowerShellSnapIn_x64.msi";
            }
        }
        
        public ConfigurationLoggingServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 1.5353666666666667;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.001;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.61138;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentConfigurationLoggingServiceSDK;
            }
        }

        /// <summary>
        /// Empty body: this snap-in adds nothing to Dependencies, so it has no prerequisites of its
        /// own.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false tells the base to skip its incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        /// <summary>
        /// Both parts must hold. Because &amp;&amp; short-circuits, the OS checks run only when the
        /// base already allows installation.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
