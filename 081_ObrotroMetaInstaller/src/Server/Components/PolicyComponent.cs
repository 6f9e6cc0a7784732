using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// MSI component for the group policy management tools, with separate x86 and x64 packages and
    /// upgrade codes.
    /// </summary>
    internal sealed class PolicyComponent : MsiComponent
    {
        #region Fields

        protected override string UpgradeCode32
        {
            get { return "{53EDCB46-21C2-4BE7-9BDF-13F32F6B5733}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{1002B48B-F333-4665-8659-332BD84F5864}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Policy\ObrotroGroupPolicyManagement_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Policy\ObrotroGroupPolicyManagement_x64.msi"; }
        }


        public PolicyComponent(InstallationManager manager)
            : base(manager)
        { 

        }
        #endregion

        #region Cost

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to install
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 78.8963333333333;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to configure
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 0.001;
            }
        }

        /// <summary>
        /// According to historical usage statistics, the component takes about this long to uninstall
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 0;
            }
        }
        #endregion

        #region General

        /// <summary>
        /// Name of component (used for UI)
        /// </summary>
        public override string Name
        {
            get { return Resources.ComponentPoliciesSDK; }
        }

        /// <summary>
        /// Log dependencies - only a dependency if an upgrade is required
        /// </summary>
        protected override void InitializeDependencies()
        {
            // The 64-bit VC runtime is always required; on x64 the 32-bit runtime is also added,
            // presumably for the x86 parts.
            Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent)));
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VC2017RuntimeComponent32)));
            }
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Can this component be installed on this machine?
        /// </summary>
        /// <returns>True if SDK is installable on OS SKUs, False if not installable on OS SKUs</returns>
        public override bool CanInstallOnThisMachine()
        {
            // Unlike StoreFront, this component is also allowed on supported workstation SKUs.
            return base.CanInstallOnThisMachine() &&
                (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }

        /// <summary>
        /// Indicates that the component should be installed and
        /// an INSTALLDIR parameter should be included
        /// </summary>
        protected override bool UseInstallDir
        {
            get
            {
                return true;
            }
        }
        #endregion
    }
}
