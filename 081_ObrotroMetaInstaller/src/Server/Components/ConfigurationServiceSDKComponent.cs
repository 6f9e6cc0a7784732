/*
 * Describes the PowerShell snap-in package that the configuration service depends on and that the
 * management console also lists. It supplies per-bitness upgrade codes and MSI paths, constant
 * costs and a display name to the MsiComponent base. On each read it names one older snap-in
 * upgrade code chosen by bitness. It has no dependencies, skips the incompatible-product check and
 * installs only on server or supported workstation operating systems.
 */
using System.Collections.ObjectModel;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class ConfigurationServiceSDKComponent : MsiComponent
    {
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {   
            get
            {
                // When IsX64 is false the 32-bit code is returned; otherwise the 64-bit one. Each
                // read builds a fresh single-entry collection.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string> { "{C2B93376-C6C3-404B-282F-E8B42E86FC37}" }; // Computer Tools Snapin 32 bit
                }
                return new Collection<string> { "{308012F4-CCFE-CD3B-553C-B1735639D141}" }; // Computer Tools Snapin 64 bit
            }
        }
        protected override string UpgradeCode32
        {
            get
            {
                return "{A1840D12-9214-4E49-96AE-EF8343B92F09}";
            }
        }

        protected override string UpgradeCode64
        {
            get
            {
                return "{6F37B91E-1699-45A1-919D-625B857E8C5F}";
            }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Configuration_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Configuration_PowerShellSnapIn_x64.msi";
            }
        }
       
        public ConfigurationServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get
            {
                return 0.8665875;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0.00125;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.51368;
            }
        }

        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentConfigurationServiceSDK;
            }
        }

        /// <summary>
        /// Empty body, so Dependencies stays empty for this snap-in.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false makes the base skip the incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        /// <summary>
        /// The base check must pass first; only then, through &amp;&amp; short-circuiting, are the
        /// server and workstation flags consulted.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // cannot be installed on LTSR OS
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
