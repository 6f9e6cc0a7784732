using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Class to represent the Monitoring Service SDK component installer.
    /// </summary>
    internal sealed class MonitoringServiceSDKComponent : MsiComponent
    {
        /// <summary>
        /// Fixed upgrade code for the 32-bit snap-in package, used to find installed versions.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{2C61AD42-E90E-80A9-B72E-E649935EF839}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{2E33523E-386E-9065-08E8-AD2511965944}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Monitor_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Monitor_PowerShellSnapIn_x64.msi"; }
        }

        /// <summary>
        /// Constructor for the class representing the Monitoring Service SDK component installer.
        /// </summary>
        /// <param name="manager">Reference to an instance of the Component Manager class that
        ///                       handles installer animation control changes in response to changes in
        ///                       component installation status.</param>
        public MonitoringServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// Small install and configure weights, since this package only registers a PowerShell
        /// snap-in.
        /// </summary>
        public override double InstallCost
        {
            get { return 1.06676666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.00133333333333333D; }
        }

        public override double UninstallCost
        {
            get { return 0.59016; }
        }

        /// <summary>
        /// Gets the name of the component.
        /// </summary>
        public override string Name
        {
            get
            {
                return Properties.Resources.ComponentMonitoringServiceSDK;
            }
        }

        /// <summary>
        /// Initialize the dependency list.
        /// </summary>
        protected override void InitializeDependencies()
        {
            //No chaining as CPS changed it's code to not install a machine wide SDK.
        }

        /// <summary>
        /// Returning false skips the incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the service, the SDK may also go onto a supported workstation OS, as well as
        /// passing the base checks.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() &&
                (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
