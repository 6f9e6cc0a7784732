using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Storefront Windows service component
    /// </summary>
    internal sealed class StorefrontServiceComponent : ServerMsiComponent
    {
        #region Fields
        protected override string UpgradeCode32
        {
            get { return "{C0180C12-2F74-CCA6-8F68-4D613EE74287}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{B2665BB5-1685-1527-E8B9-B2E47260CB99}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Storefront_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Storefront_Service_x64.msi"; }
        }

        public StorefrontServiceComponent(InstallationManager manager) : base(manager) { }

        #endregion

        #region Cost

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 3.08376666666667;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 1.97906666666667;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 1.23924;
            }
        }

        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentStorefrontService; }
        }

        /// <summary>
        /// Log dependencies
        /// </summary>
        /// <override>InstallableComponent.InitializeDependencies</override>
        protected override void InitializeDependencies()
        {
            // The service needs .NET 4.7.1 and the SDK snap-in first, and on x64 also the
            // privileged service.
            Dependencies.Add(Manager.GetComponent<DotNet471Component>());
            Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(ObrotroPrivilegedServiceComponent)));
            }
        }
        #endregion

        #region OverridesFromMsiComponent

        /// <summary>
        /// Store details of component registry settings
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return @"Storefront\Service";
        }

        public override void PrepareUpgrade()
        {
            // The service is stopped before upgrading so that the MSI can replace its files
            // without a reboot.
            CoreUtilities.StopService("ObrotroStorefront");
        }
        #endregion
    }

    /// <summary>
    /// The Storefront SDK implementation
    /// </summary>
    internal sealed class StorefrontServiceSDKComponent : MsiComponent
    {
        #region Fields
        /// <summary>
        /// 32-bit UpgradeCode
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{6329ED91-2FC7-BCCC-5A94-4E92A730C0E2}"; }
        }

        /// <summary>
        /// 64-bit UpgradeCode
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{F118847E-8C35-9D91-50A1-05E7A4B60AAB}"; }
        }

        /// <summary>
        /// Relative path within the Prerequisites\x86 folder to the 32-bit SDK MSI
        /// </summary>
        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Storefront_PowerShellSnapIn_x86.msi"; }
        }

        /// <summary>
        /// Relative path within the Prerequisites\x64 folder to the 64-bit SDK MSI
        /// </summary>
        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Storefront_PowerShellSnapIn_x64.msi"; }
        }

        public StorefrontServiceSDKComponent(InstallationManager manager) : base(manager) { }

        #endregion

        #region Cost

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 1.02376666666667;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 0.00163333333333333;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 0.47465;
            }
        }

        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentStorefrontServiceSDK; }
        }

        /// <summary>
        /// Log dependencies
        /// </summary>
        /// <override>InstallableComponent.InitializeDependencies</override>
        protected override void InitializeDependencies() { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Determine whether we can install on this OS.
        /// Only SDK is supported on OS SKUs. 
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // The SDK is also allowed on supported workstation SKUs, whereas the service itself
            // inherits the server rules.
            return base.CanInstallOnThisMachine() &&
                (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
        #endregion
    }
}
