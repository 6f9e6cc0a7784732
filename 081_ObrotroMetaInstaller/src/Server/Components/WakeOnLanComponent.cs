namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installable Wake on Lan Component
    /// </summary>
    internal sealed class WakeOnLanComponent : ServerMsiComponent
    {
        #region Constants and Consts

        /// <summary>
        /// Upgrade codes tie this plugin to its earlier packages; changing one stops upgrades from
        /// finding the installed plugin.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return @"{7305675C-6A0C-4000-FFFF-FFFF03008B1C}"; }
        }

        protected override string UpgradeCode64
        {
            get { return @"{13A19B27-9D74-4619-FFFF-FFFFCB486012}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigMgr_WOL_Plugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigMgr_WOL_Plugin_x64.msi"; }
        }

        #endregion

        #region ctor

        public WakeOnLanComponent(InstallationManager manager) : base(manager) {}

        #endregion

        #region Properties
        /// <summary>
        /// Cost (fraction of 30min) to install an instance of this component
        /// </summary>
        public override double InstallCost => 0.537033333333333d;

        /// <summary>
        /// Cost (fraction of 30min) to configure an instance of this component
        /// </summary>
        public override double ConfigureCost => 0.00166666666666667d;

        /// <summary>
        /// Cost (fraction of 30min) to uninstall an instance of this component
        /// </summary>
        public override double UninstallCost => 0.22498d;

        public override string Name =>  Properties.Resources.ComponentWakeOnLan;

        #endregion

        #region Component initialization and finalization

        /// <summary>
        /// The plugin only depends on the .NET prerequisite.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(Prerequisites.DotNet471Component)));
        }

        #endregion
    }
}
