using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.ServerComponents;
using Obrotro.MetaInstaller.UI;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installable .NET RalveVanCloud (Broker) SDK
    /// </summary>
    internal sealed class StormSdkComponent : MsiComponent
    {
        #region Constants and Consts

        protected override string UpgradeCode32
        {
            get { return @"{3536FF66-D52D-431F-8316-E08B6375292E}"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{690FBE46-E738-4426-9505-93A1A6783D67}"; }
        }

        /// <summary>
        /// Only one code is returned, the one for the running architecture, so an upgrade only
        /// looks for the matching earlier package.
        /// </summary>
        protected override Collection<string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Note that this is really a component with only a msi (i.e. a component whose name strip
                // off the word "component" is equal to the one of its msi, such as WebSite) but it has been
                // introduced into XD3.0 with 2 different upgradecodes (whether x86 or x64), hence
                // we need to check this value here in order to ensure Upgrade from XD3.0RC Msi to XD3.0
                // Msi will run smoothly.
                // On top of that, inside one given installatino, only one upgradecode is possible (its value
                // being the one of the architecture it runs on), so just use this technique to return one
                // value or the other whether we're on x86 or x64 respectively.
                // Otherwise an XD MI upgrade from RC to FP fails.
                if (!InstallationEnvironment.IsX64())
                {
                    return new Collection<string> {"{0F227A0A-0563-4A29-8A48-B20B07AD9AE3}"};
                }
                return new Collection<string> {"{9BC03FAE-C16B-40E9-B1E8-2657F26B09E3}"};
            }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_PowerShellSnapIn_x64.msi"; }
        }

        #endregion

        #region ctor

        public StormSdkComponent(InstallationManager manager) : base(manager) {}

        #endregion
        #region Properties

        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost
        {
            get { return 1.0762125d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0.001225d; }
        }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost
        {
            get { return 0.67748d; }
        }

        public override string Name
        {
            get { return Properties.Resources.ComponentStormSDK; }
        }

        /// <summary>
        /// The incompatible product check is turned off for this snap-in.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Determines whether the current machine is eligible to install a given component.
        /// </summary>
        /// <returns>True if the component can install on the current machine</returns>
        public override bool CanInstallOnThisMachine()
        {
            // The snap-in needs a server OS or a supported workstation OS on top of the base
            // checks.
            return base.CanInstallOnThisMachine() &&
                   (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }

        #region Component initialization and finalization

        /// <summary>
        /// Nothing is added here, so the snap-in can be installed on its own.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // No Dependecy for this component
        }

        #endregion
    }
}
