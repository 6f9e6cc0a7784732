using System;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installs the PVS PowerShell SDK package from the DesktopStudio folder of the media.
    /// </summary>
    internal sealed class PvsPowerShellSdkComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{5991593C-E503-494F-B6DB-DFAD87A4C96D}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{DDAFC316-D278-4C41-9C79-569994F6E233}"; }
        }

        protected override string MsiPath32
        {
            // String.Format has no arguments here, so the literal path is returned unchanged.
            get { return String.Format(@"DesktopStudio\PVS PowerShell SDK.msi"); }
        }

        protected override string MsiPath64
        {
            get { return String.Format(@"DesktopStudio\PVS PowerShell SDK x64.msi"); }
        }

        /// <summary>
        /// Constructor for the class representing the PVS PowerShell SDK (for enterprise product) installer.
        /// </summary>
        /// <param name="manager">Reference to an instance of the Component Manager class that
        ///                       handles installer animation control changes in response to changes in
        ///                       component installation status.</param>
        public PvsPowerShellSdkComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.691733333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.002; }
        }

        public override double UninstallCost
        {
            get { return 0.44006; }
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
            //No chaining as CPS changed it's code to not install a machine wide SDK.
        }

        /// <summary>
        /// The incompatible-product check is skipped for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Allowed on server operating systems and on supported workstation systems.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() &&
                (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentPVSPowerShellSDK;
            }
        }

        /// <summary>
        /// True makes the package install into the chosen installation directory.
        /// </summary>
        protected override bool UseInstallDir
        {
            get { return true; }
        }
    }
}
