using Obrotro.MetaInstaller.ServerComponents;
using Obrotro.MetaInstaller.UI;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installable .NET UPM (UserProfileManager) SDK 
    /// </summary>
    internal sealed class UPMSDKComponent : MsiComponent
    {
        #region Constants and Consts
        protected override string UpgradeCode32
        {
            get { return @"{D5082475-F840-AA30-BC69-1164384EF360}"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{F989A9ED-539C-5B90-AD80-673141D9F56A}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\UserProfileManager_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\UserProfileManager_PowerShellSnapIn_x64.msi"; }
        }
        #endregion
        
        #region ctor

        public UPMSDKComponent(InstallationManager manager) : base(manager) {}

        #endregion

        #region Properties
        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost { get { return 3.11476666666667d; } }

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost { get { return 0.00166666666666667d; } }

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost { get { return 1.72562d; } }

        public override string Name { get { return Properties.Resources.ComponentUPMSDK; } }
        #endregion

        protected override void InitializeDependencies()
        {
            // No Dependecy for this component
        }

        /// <summary>
        /// The incompatible product check is turned off for this snap-in.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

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
    }
}
